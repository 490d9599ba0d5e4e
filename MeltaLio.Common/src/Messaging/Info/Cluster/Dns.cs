/*
 * Defines the cluster messages for listing, fetching and deleting DNS records. Requests carry
 * either a flag for excluding machine MX records or a record Id. Replies carry one DnsRecord, or a
 * domain with a list of records. Every record is written by DnsRecord's own Serialize, so these
 * classes only add the counts and the fields around them, and each serialize must match its
 * deserialize field for field.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;

namespace MeltaLio.Common.Messaging.Info.Cluster
{
  public class ClusterGetDnsRecords : IMessage
  {
    public bool ExcludeMachineMx;

    public ClusterGetDnsRecords()
    {
      MsgType = EnumMsgType.msgClusterGetDnsRecords;
      // Parameterless construction defaults to excluding machine MX records, and deserialize then
      // overwrites this with the flag that was sent.
      ExcludeMachineMx=true;
    }

    public ClusterGetDnsRecords(bool excludeMachineMx)
    {
      MsgType = EnumMsgType.msgClusterGetDnsRecords;
      ExcludeMachineMx = excludeMachineMx;
    }

    protected override void serialize(iStream payload)
    {
      payload.Add(ExcludeMachineMx);
    }

    protected override void deserialize(iStream payload)
    {
      ExcludeMachineMx = payload.ToBool();
    }
  }

  public class ClusterRetDnsRecords : IMessage
  {
    public string Domain;
    public List<DnsRecord> Records;

    public ClusterRetDnsRecords()
    {
      MsgType = EnumMsgType.msgClusterRetDnsRecords;
    }

    protected override void serialize(iStream payload)
    {
      payload.Add(Domain);
      // A null Records list is written as -1 rather than 0, so deserialize can restore null and
      // keep it distinct from an empty list.
      if (Records == null)
      {
        payload.Add(-1);
        return;
      }
      payload.Add(Records.Count);
      foreach (DnsRecord r in Records)
        r.Serialize(payload);
    }

    protected override void deserialize(iStream payload)
    {
      Domain = payload.ToString();
      int recCount = payload.ToInt32();
      // -1 is the null marker from serialize; any other count, including 0, produces a new list.
      if (recCount == -1)
      {
        Records = null;
        return;
      }
      Records = new List<DnsRecord>();
      for (int i = 0; i < recCount; ++i)
      {
        DnsRecord rec = new DnsRecord();
        rec.Deserialize(payload);
        Records.Add(rec);
      }
    }
  }

  public class ClusterRetDnsRecord : IMessage
  {
    public DnsRecord Record;

    public ClusterRetDnsRecord()
    {
      MsgType = EnumMsgType.msgClusterRetDnsRecord;
    }

    protected override void serialize(iStream payload)
    {
      // Record has no null marker in this message, so it must be set before the message is
      // serialized.
      Record.Serialize(payload);
    }

    protected override void deserialize(iStream payload)
    {
      Record = new DnsRecord();
      Record.Deserialize(payload);
    }
  }

  public class ClusterGetDnsRecord : IMessage
  {
    public int Id;

    public ClusterGetDnsRecord()
    {
      MsgType = EnumMsgType.msgClusterGetDnsRecord;
    }

    protected override void serialize(iStream payload)
    {
      payload.Add(Id);
    }

    protected override void deserialize(iStream payload)
    {
      Id = payload.ToInt32();
    }
  }

  public class ClusterDelDnsRecord : IMessage
  {
    public int Id;

    public ClusterDelDnsRecord()
    {
      MsgType = EnumMsgType.msgClusterDelDnsRecord;
    }

    protected override void serialize(iStream payload)
    {
      payload.Add(Id);
    }

    protected override void deserialize(iStream payload)
    {
      Id = payload.ToInt32();
    }
  }
}
