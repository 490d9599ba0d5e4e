/*
 * Defines the request and reply messages for fetching cluster logs. ClusterGetLogs carries paging
 * values, a UTC offset, a start and end time and a set of log types, and ClusterRetLogs returns a
 * total count plus the LogMessage entries sent back. Each class writes its fields in a fixed order
 * in serialize and reads them in the same order in deserialize, so the two methods must always
 * change together.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;

namespace MeltaLio.Common.Messaging.Info.Cluster
{
  public class ClusterGetLogs : IMessage
  {
    public int PageNumber;
    public int ItemsPerPage;
    public int UtcOffset;
    public DateTime FetchStart;
    public DateTime FetchEnd;
    public EnumLogType[] MessageTypes;

    public ClusterGetLogs()
    {
      MsgType = EnumMsgType.msgClusterGetLogs;
    }

    public ClusterGetLogs(int pageNumber, int itemsPerPage, int utcOffset, EnumLogType[] msgTypes, DateTime start, DateTime end)
    {
      MsgType = EnumMsgType.msgClusterGetLogs;
      PageNumber = pageNumber;
      ItemsPerPage = itemsPerPage;
      UtcOffset = utcOffset;
      MessageTypes = msgTypes;
      FetchStart = start;
      FetchEnd = end;
    }

    protected override void serialize(iStream payload)
    {
      payload.Add(PageNumber);
      payload.Add(ItemsPerPage);
      payload.Add(UtcOffset);
      payload.Add(FetchStart);
      payload.Add(FetchEnd);
      int typeCount = 0;
      // A null MessageTypes is sent as a count of zero, so the receiver gets an empty array rather
      // than null.
      if (MessageTypes != null)
        typeCount = MessageTypes.Length;
      // After the two dates the layout is the type count followed by one Int32 per type; for
      // example, two types give the value 2 followed by two enum ints.
      payload.Add(typeCount);
      for (int i = 0; i < typeCount; ++i)
        payload.Add((int)MessageTypes[i]);
    }

    protected override void deserialize(iStream payload)
    {
      PageNumber = payload.ToInt32();
      ItemsPerPage = payload.ToInt32();
      UtcOffset = payload.ToInt32();
      FetchStart = payload.ToDateTime();
      FetchEnd = payload.ToDateTime();
      // Reads the count that serialize wrote, then exactly that many Int32 values, each cast back
      // to EnumLogType.
      int typeCount = payload.ToInt32();
      List<EnumLogType> types = new List<EnumLogType>();
      for (int i = 0; i < typeCount; ++i)
        types.Add((EnumLogType)payload.ToInt32());
      MessageTypes = types.ToArray();
    }
  }

  public class ClusterRetLogs : IMessage
  {
    public int TotalCount;
    public LogMessage[] Logs;

    public ClusterRetLogs()
    {
      MsgType = EnumMsgType.msgClusterRetLogs;
    }

    protected override void serialize(iStream payload)
    {
      payload.Add(TotalCount);
      // A null Logs array is written as count 0, so deserialize yields an empty array and not
      // null.
      if (Logs == null)
      {
        payload.Add(0);
        return;
      }
      payload.Add(Logs.Length);
      // Each LogMessage writes its own fields inline after the count, and deserialize builds and
      // fills them in the same order.
      for (int i = 0; i < Logs.Length; ++i)
        Logs[i].Serialize(payload);
    }

    protected override void deserialize(iStream payload)
    {
      TotalCount = payload.ToInt32();
      int logCount = payload.ToInt32();
      List<LogMessage> logs = new List<LogMessage>();
      for (int i = 0; i < logCount; ++i)
      { 
        LogMessage log = new LogMessage();
        log.Deserialize(payload);
        logs.Add(log);
      }
      Logs = logs.ToArray();
    }
  }
}
