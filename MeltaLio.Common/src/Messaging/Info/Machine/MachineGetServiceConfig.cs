/*
 * Carries the service configuration exchange between agent and server: an empty request, and a
 * reply holding a name, a KeyValueList of settings and a list of Profile records. Each Profile
 * writes its id, flags, sync type, ProfileSchedule and settings, and appends its name only when
 * the message version is 1 or more, so the reply passes its MsgVersion down to every profile.
 * Profile also offers lookups over its flat settings list, where several entries may share a key
 * and an entry can point to a parent by id.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Machine;

namespace MeltaLio.Common.Messaging.Info.Machine
{
  /// <summary>
  /// Agent requests service configuration from server
  /// </summary>
  public class MachineGetServiceConfig : IMessage
  {
    public MachineGetServiceConfig()
    {
      MsgType = EnumMsgType.msgMachineGetServiceConfig;
      MsgVersion = 1;
    }

    /// <summary>
    /// Builds the request straight from a received transport by deserializing its payload.
    /// </summary>
    public MachineGetServiceConfig(IMsgTransport msg)
    {
			Deserialize(msg.Payload);
    }

    protected override void serialize(iStream payload)
    {
    }

    protected override void deserialize(iStream payload)
    {
    }
  }

  /// <summary>
  /// Server returns service configuration to agent
  /// </summary>
  public class MachineRetServiceConfig : IMessage
  {
    public KeyValueList Config;
    public List<Profile> Profiles;
    /// <summary>
    /// Placeholder text that stays until a reply from the server is deserialized over it.
    /// </summary>
    public String Name = "Have never connected to server";

    public MachineRetServiceConfig()
    {
      MsgType = EnumMsgType.msgMachineRetServiceConfig;
      MsgVersion = 1;
      Profiles = new List<Profile>();
      Config = new KeyValueList();
    }

    public MachineRetServiceConfig(IMsgTransport msg)
    {
      // Config must exist before Deserialize, since deserialize fills the existing KeyValueList
      // and does not create one.
      Config = new KeyValueList();
			Deserialize(msg.Payload);
    }

    protected override void serialize(iStream payload)
    {
      payload.Add(Name);
      Config.Serialize(payload);
      payload.Add(Profiles.Count);
      foreach (Profile p in Profiles)
        p.Serialize(payload, MsgVersion);
    }

    protected override void deserialize(iStream payload)
    {
      Name = payload.ToString();
      Config.Deserialize(payload);
      Int32 profileCount = payload.ToInt32();
      // A fresh list replaces any previous profiles, and a count of zero or below leaves it empty.
      Profiles = new List<Profile>();
      if (profileCount > 0)
      {
        for (Int32 i = 0; i < profileCount; i++)
        {
          Profile p = new Profile();
          p.Deserialize(payload,MsgVersion);
          Profiles.Add(p);
        }
      }
    }
  }

  public class Profile
  {
    public Int64 Id;
    public string Name;
    public bool Enabled;
    public EnumSyncType SyncType;
    public bool IncludeSystemState;
    public ProfileSchedule Schedule;
    public List<KeyValue> Settings;
    public Int32 ArchivePeriod;

    public Profile()
    {
      Schedule = new ProfileSchedule();
      Settings = new List<KeyValue>();
    }

		public void AddSetting(Int64 id, Int64 parent, String key, String value)
		{
			Settings.Add(new KeyValue(id,parent,key,value));
		}

    /// <summary>
    /// Scans in list order and returns the first entry whose key matches exactly (ordinal,
    /// case-sensitive string equality), or null if there is none.
    /// </summary>
    public KeyValue FindFirstSetting(String key)
    {
      foreach (KeyValue kv in Settings)
      {
        if (kv.Key == key)
          return kv;
      }
      return null;
    }

    public String FindFirstSettingValue(String key)
    {
      foreach (KeyValue kv in Settings)
      {
        if (kv.Key == key)
          return kv.Value;
      }
      return null;
    }

    /// <summary>
    /// Returns every entry with the key, in list order; an absent key gives an empty list, never
    /// null.
    /// </summary>
    public List<KeyValue> FindSettings(String key)
    {
      List<KeyValue> ret = new List<KeyValue>();
      foreach (KeyValue kv in Settings)
      {
        if (kv.Key == key)
          ret.Add(kv);
      }
      return ret;
    }

    /// <summary>
    /// Matches on both key and ParentId, so it finds a named child under one parent entry, and
    /// returns null when no such child exists.
    /// </summary>
    public KeyValue FindFirstChild(Int64 parentId, String key)
    {
      foreach (KeyValue kv in Settings)
      {
        if (kv.Key == key && kv.ParentId==parentId)
          return kv;
      }
      return null;
    }

    public void ClearSettings(String key)
    {
      // Matches are collected first and removed afterwards, because removing from Settings while
      // the foreach enumerates it would throw.
      List<KeyValue> remove = new List<KeyValue>();
      foreach (KeyValue kv in Settings)
      {
        if (kv.Key == key)
          remove.Add(kv);
      }
      foreach (KeyValue kv in remove)
        Settings.Remove(kv);
    }

    public void Serialize(iStream payload, byte mVersion)
    {
      payload.Add(Id);
      payload.Add(Enabled);
      payload.Add((int)SyncType);
      payload.Add(IncludeSystemState);
      Schedule.Serialize(payload);
			Int32 settingCount = Settings.Count;
      payload.Add(settingCount);
      foreach (KeyValue kv in Settings)
        kv.Serialize(payload);
      // Name is appended last and only for version 1 or later, so a version-0 reader, which stops
      // after the settings, stays aligned.
      if (mVersion >= 1)
        payload.Add(Name);
    }

    public void Deserialize(iStream payload, byte mVersion)
    {
      Id = payload.ToInt64();
      Enabled = payload.ToBool();
      SyncType = (EnumSyncType)payload.ToInt32();
      IncludeSystemState = payload.ToBool();
      // Schedule and Settings are replaced with new objects, so nothing from an earlier
      // deserialize remains.
      Schedule = new ProfileSchedule();
      Schedule.Deserialize(payload);
      Int32 settingCount = payload.ToInt32();
      Settings = new List<KeyValue>();
      for (Int32 i = 0; i < settingCount; i++)
      {
        KeyValue kv = new KeyValue();
        kv.Deserialize(payload);
        Settings.Add(kv);
      }
      if (mVersion >= 1)
        Name = payload.ToString();
    }
  }

	public class ProfileSchedule : BaseScheduler
	{
		public void Serialize(iStream stream)
		{
			// The order here must match Deserialize exactly: ScheduleType is read back as an Int32
			// and DaysOfWeek as a single byte.
			stream.Add(TimeupPeriod);
			stream.Add((Int32)ScheduleType);
			stream.Add(RecurDays);
			stream.Add(RecurWeeks);
			stream.Add(DaysOfWeek);
			stream.Add(Start);
		}

		public void Deserialize(iStream stream)
		{
			TimeupPeriod = stream.ToInt32();
			ScheduleType = (EnumScheduleType)stream.ToInt32();
			RecurDays = stream.ToInt32();
			RecurWeeks = stream.ToInt32();
			DaysOfWeek = stream.ToByte();
			Start = stream.ToDateTime();
		}
	}
}
