/*
 * Defines machine messages for registering a new machine, for fetching per-profile sync timelines,
 * and for fetching sync spans together with connection events, plus the record types nested inside
 * those replies. Each nested record writes its fields through its own Serialize, and a reply
 * writes a count before each collection so deserialize knows how many records to build. Null
 * arrays and lists are sent as a count of zero, so after a round trip the receiver gets empty
 * collections instead of null. The Serialize and Deserialize of each type must keep the same field
 * order.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Logging;

namespace MeltaLio.Common.Messaging.Info.Machine
{
	/// <summary>
	/// A timestamped connected or disconnected state, sent as a DateTime followed by a bool.
	/// </summary>
	public class MachineConnection
	{
		public DateTime TimeStamp;
		public Boolean Connected;

		public void Serialize(iStream stream)
		{
			stream.Add(TimeStamp);
			stream.Add(Connected);
		}

		public void Deserialize(iStream stream)
		{
			TimeStamp = stream.ToDateTime();
			Connected = stream.ToBool();
		}
	}

  /// <summary>
  /// Register new machine
  /// </summary>
  public class MachineSetNew : IMessage
  {
    public Int64 OrgId;
    public String Name;
    public String Country;
    public String TimeZone;

    public MachineSetNew()
    {
      MsgType = EnumMsgType.msgMachineSetNew;
    }

    protected override void serialize(iStream payload)
    {
      payload.Add(OrgId);
      payload.Add(Name);
      payload.Add(Country);
      payload.Add(TimeZone);
    }

    protected override void deserialize(iStream payload)
    {
      OrgId = payload.ToInt64();
      Name = payload.ToString();
      Country = payload.ToString();
      TimeZone = payload.ToString();
    }
  }


  public class MachineRetNew : IMessage
  {
    public Int64 MachineId;
    public Boolean Success;

    public MachineRetNew()
    {
      MsgType = EnumMsgType.msgMachineRetNew;
    }

    protected override void serialize(iStream payload)
    {
      payload.Add(MachineId);
      payload.Add(Success);
    }

    protected override void deserialize(iStream payload)
    {
      MachineId = payload.ToInt64();
      Success = payload.ToBool();
    }
  }

	public class MachineGetProfileTimelines : IMessage
	{
		public Int64 MachineId;
		public Int32 UtcOffset;
		public DateTime Start;
		public Int32 Months;

		public MachineGetProfileTimelines()
		{
			MsgType = EnumMsgType.msgMachineGetProfileTimelines;
		}

		protected override void serialize(iStream payload)
		{
			payload.Add(MachineId);
			payload.Add(UtcOffset);
			payload.Add(Start);
			payload.Add(Months);
		}

		protected override void deserialize(iStream payload)
		{
			MachineId = payload.ToInt64();
			UtcOffset = payload.ToInt32();
			Start = payload.ToDateTime();
			Months = payload.ToInt32();
		}
	}

	public class MachineRetProfileTimelines : IMessage
	{
		public ProfileTimeline[] Timelines;

		public MachineRetProfileTimelines()
		{
			MsgType = EnumMsgType.msgMachineRetProfileTimelines;
		}

		protected override void serialize(iStream payload)
		{
			// A null array is written as count 0, so deserialize produces an empty array rather
			// than null.
			if (Timelines == null)
			{
				payload.Add(0);
				return;
			}
			payload.Add(Timelines.Length);
			foreach (ProfileTimeline pt in Timelines)
			{
				pt.Serialize(payload);
			}
		}

		protected override void deserialize(iStream payload)
		{
			Int32 plCount = payload.ToInt32();
			List<ProfileTimeline> timelines = new List<ProfileTimeline>();
			for (Int32 i = 0; i < plCount;++i)
			{
				ProfileTimeline pt = new ProfileTimeline();
				pt.Deserialize(payload);
				timelines.Add(pt);
			}
			Timelines = timelines.ToArray();
		}
	}

	public class ProfileTimeline
	{
		public Int64 ProfileId;
		public String ProfileName;
		public Boolean ProfileEnabled;
		public ProfileSchedule Schedule;
		public SyncSuccessHistory[] Syncs;

		public ProfileTimeline()
		{
			// Schedule is created here because Deserialize fills the existing ProfileSchedule and
			// does not replace it.
			Schedule = new ProfileSchedule();
		}

		public void Serialize(iStream stream)
		{
			stream.Add(ProfileId);
			stream.Add(ProfileName);
			stream.Add(ProfileEnabled);
			// The schedule is written inline between ProfileEnabled and the sync count, so any
			// change to ProfileSchedule's layout shifts every field after it.
			Schedule.Serialize(stream);
			// A null Syncs array is sent as count 0; returning early skips nothing, because the
			// sync list is the last field.
			if (Syncs == null)
			{
				stream.Add(0);
				return;
			}
			stream.Add(Syncs.Length);
			foreach (SyncSuccessHistory sh in Syncs)
			{
				sh.Serialize(stream);
			}
		}

		public void Deserialize(iStream stream)
		{
			ProfileId = stream.ToInt64();
			ProfileName = stream.ToString();
			ProfileEnabled = stream.ToBool();
			Schedule.Deserialize(stream);
			// The count comes straight from the stream, and one SyncSuccessHistory is built for
			// each entry before the list becomes the Syncs array.
			Int32 syncCount = stream.ToInt32();
			List<SyncSuccessHistory> syncs = new List<SyncSuccessHistory>();
			for (Int32 i = 0; i < syncCount; ++i)
			{
				SyncSuccessHistory sh = new SyncSuccessHistory();
				sh.Deserialize(stream);
				syncs.Add(sh);
			}
			Syncs = syncs.ToArray();
		}
	}

	public class SyncSuccessHistory
	{
		public DateTime DateLocal;
		public EnumSyncStatus Status;

		public void Serialize(iStream stream)
		{
			stream.Add(DateLocal);
			stream.Add((Int32)Status);
		}

		public void Deserialize(iStream stream)
		{
			DateLocal = stream.ToDateTime();
			Status = (EnumSyncStatus)stream.ToInt32();
		}
	}

	public class MachineGetSyncSpans : IMessage
	{
		public Int64 MachineId;
		public DateTime UtcStart;
		public DateTime UtcEnd;

		public MachineGetSyncSpans()
		{
			MsgType = EnumMsgType.msgMachineGetSyncSpans;
		}

		protected override void serialize(iStream payload)
		{
			payload.Add(MachineId);
			payload.Add(UtcStart);
			payload.Add(UtcEnd);
		}

		protected override void deserialize(iStream payload)
		{
			MachineId = payload.ToInt64();
			UtcStart = payload.ToDateTime();
			UtcEnd = payload.ToDateTime();
		}
	}

	public class MachineRetSyncSpans : IMessage
	{
		public Int64 MachineId;
		public MachineConnection[] Connections;
		public MachineProfileSpans[] Profiles;

		public MachineRetSyncSpans()
		{
			MsgType = EnumMsgType.msgMachineRetSyncSpans;
		}

		protected override void serialize(iStream payload)
		{
			payload.Add(MachineId);
			// Profiles are written before Connections, even though the fields are declared in the
			// opposite order, and deserialize follows this wire order.
			if (Profiles == null)
			{
				payload.Add(0);
			}
			else
			{
				payload.Add(Profiles.Length);
				foreach (MachineProfileSpans pp in Profiles)
				{
					pp.Serialize(payload);
				}
			}
			// Returning early here ends the payload, since the connections are the last block
			// written.
			if (Connections == null)
			{
				payload.Add(0);
				return;
			}
			payload.Add(Connections.Length);
			foreach (MachineConnection mc in Connections)
			{
				mc.Serialize(payload);
			}
		}

		protected override void deserialize(iStream payload)
		{
			MachineId = payload.ToInt64();
			// The same counter is reused for both blocks: first the profile count, then the
			// connection count, which is read after all profiles.
			Int32 cnt = payload.ToInt32();
			List<MachineProfileSpans> profiles = new List<MachineProfileSpans>();
			for (Int32 i = 0; i < cnt; ++i)
			{
				MachineProfileSpans pp = new MachineProfileSpans();
				pp.Deserialize(payload);
				profiles.Add(pp);
			}
			Profiles = profiles.ToArray();
			cnt = payload.ToInt32();
			List<MachineConnection> connections = new List<MachineConnection>();
			for (Int32 i = 0; i < cnt; ++i)
			{
				MachineConnection mc = new MachineConnection();
				mc.Deserialize(payload);
				connections.Add(mc);
			}
			Connections = connections.ToArray();
		}
	}

	public class MachineProfileSpans
	{
		public Int64 ProfileId;
		public List<MachineSyncSpan> Syncs;

		public void Serialize(iStream payload)
		{
			payload.Add(ProfileId);
			// A null Syncs list is sent as count 0, which deserialize turns into an empty list.
			if (Syncs == null)
			{
				payload.Add(0);
				return;
			}
			payload.Add(Syncs.Count);
			foreach (MachineSyncSpan mss in Syncs)
			{
				mss.Serialize(payload);
			}
		}

		public void Deserialize(iStream payload)
		{
			ProfileId = payload.ToInt64();
			Int32 cnt = payload.ToInt32();
			// A new list is created on every Deserialize, so earlier spans are discarded.
			Syncs = new List<MachineSyncSpan>();
			for (Int32 i = 0; i < cnt; ++i)
			{
				MachineSyncSpan mss = new MachineSyncSpan();
				mss.Deserialize(payload);
				Syncs.Add(mss);
			}
		}
	}

	public class MachineSyncSpan
	{
		public DateTime Start;
		public TimeSpan Duration;
		public EnumSyncStatus Status;

		public void Serialize(iStream stream)
		{
			stream.Add(Start);
			// Duration is written as a TimeSpan and read back with ToTimeSpan, and Status follows
			// as an Int32.
			stream.Add(Duration);
			stream.Add((Int32)Status);
		}

		public void Deserialize(iStream stream)
		{
			Start = stream.ToDateTime();
			Duration = stream.ToTimeSpan();
			Status = (EnumSyncStatus)stream.ToInt32();
		}
	}
}
