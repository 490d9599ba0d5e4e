/*
 * Defines obsolete machine messages for fetching a machine's configuration, its profile web
 * summaries and a single profile. Requests carry ids. Replies carry either profile ids with a
 * KeyValueList of settings, or a list of ProfileWebSummary entries, each written in a fixed field
 * layout. MachineGetProfile uses MsgVersion to decide whether the machine id is on the wire, so
 * sender and receiver must agree on the version before serialize or deserialize runs.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Logging;

namespace MeltaLio.Common.Messaging.Info.Machine
{
  [Obsolete]
  public class MachineGetConfig : IMessage
  {
    public Int64 Id;

    public MachineGetConfig()
    {
      MsgType = EnumMsgType.msgMachineGetConfig;
    }

    protected override void serialize(iStream payload)
    {
      payload.Add(Id);
    }

    protected override void deserialize(iStream payload)
    {
      Id = payload.ToInt64();
    }
  }

  [Obsolete]
  public class MachineRetConfig : IMessage
  {
    public Int64[] ProfileIds;
    public KeyValueList Config;

    public MachineRetConfig()
    {
      MsgType = EnumMsgType.msgMachineRetConfig;
      // Config is created here because deserialize fills the existing instance and does not assign
      // a new one.
      Config = new KeyValueList();
    }

    protected override void serialize(iStream payload)
    {
      // The whole Int64 array is written in one call and read back with ToInt64Array, so how its
      // length is encoded is left to the stream class.
      payload.Add(ProfileIds);
      Config.Serialize(payload);
    }

    protected override void deserialize(iStream payload)
    {
      ProfileIds = payload.ToInt64Array();
      Config.Deserialize(payload);
    }
  }

  //Win web summary
  [Obsolete]
  public class MachineGetProfileWebSummarys : IMessage
  {
    public Int64 MachineId;

    public MachineGetProfileWebSummarys()
    {
      MsgType = EnumMsgType.msgMachineGetProfileWebSummarys;
    }

    protected override void serialize(iStream payload)
    {
      payload.Add(MachineId);
    }

    protected override void deserialize(iStream payload)
    {
      MachineId = payload.ToInt64();
    }
  }

  [Obsolete]
  public class MachineRetProfileWebSummarys : IMessage
  {
    public Int64 MachineId;
    public List<ProfileWebSummary> Profiles;

    public MachineRetProfileWebSummarys()
    {
      MsgType = EnumMsgType.msgMachineRetProfileWebSummarys;
      Profiles = new List<ProfileWebSummary>();
    }

    protected override void serialize(iStream payload)
    {
      payload.Add(MachineId);
      // Profiles is created in the constructor, so Count needs no null check, and deserialize
      // appends to that same list.
      payload.Add(Profiles.Count);
      foreach (ProfileWebSummary p in Profiles)
        p.Serialize(payload);
    }

    protected override void deserialize(iStream payload)
    {
      MachineId = payload.ToInt64();
      int profileCount = payload.ToInt32();
      for (int i = 0; i < profileCount; ++i)
      {
        ProfileWebSummary p = new ProfileWebSummary();
        p.Deserialize(payload);
        Profiles.Add(p);
      }
    }
  }

  [Obsolete]
  public class ProfileWebSummary
  {
    public Int64 ProfileId;
    public string ProfileName;
    public bool Enabled;
    public EnumSyncStatus SyncStatus;
    public DateTime NextSync;
    public ArchivePeriod ArchivePeriod;

    public ProfileWebSummary()
    {
      // ArchivePeriod must exist before Deserialize, because Deserialize assigns only its Days
      // value.
      ArchivePeriod = new ArchivePeriod();
    }

    public void Serialize(iStream payload)
    {
      payload.Add(ProfileId);
      payload.Add(ProfileName);
      payload.Add(Enabled);
      payload.Add((int)SyncStatus);
      payload.Add(NextSync);
      // Only ArchivePeriod.Days goes on the wire, so no other state of ArchivePeriod survives a
      // round trip.
      payload.Add(ArchivePeriod.Days);
    }

    public void Deserialize(iStream payload)
    {
      ProfileId = payload.ToInt64();
      ProfileName = payload.ToString();
      Enabled = payload.ToBool();
      SyncStatus = (EnumSyncStatus)payload.ToInt32();
      NextSync = payload.ToDateTime();
      ArchivePeriod.Days = payload.ToInt32();
    }

  }
  //~Win web summary

	/// <summary>
  /// Msg send by server to get a profile
  /// </summary>
  [Obsolete]
  public class MachineGetProfile : IMessage
  {
    public Int64 MachineId;
    public Int64 ProfileId;

    public MachineGetProfile()
    {
      MsgType = EnumMsgType.msgMachineGetProfile;
      // New messages default to version 1, so MachineId is sent unless MsgVersion is set to 0.
      MsgVersion = 1;
    }

    protected override void serialize(iStream payload)
    {
      // MachineId is written only when MsgVersion is above 0; for example, version 0 sends only
      // ProfileId, while version 1 sends MachineId and then ProfileId.
      if (MsgVersion > 0)
        payload.Add(MachineId);
      payload.Add(ProfileId);
    }

    protected override void deserialize(iStream payload)
    {
      // This must test the same version as serialize, or ProfileId would be read from the position
      // where MachineId sits.
      if (MsgVersion > 0)
        MachineId = payload.ToInt64();
      ProfileId = payload.ToInt64();
    }
  }

}
