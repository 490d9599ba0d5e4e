/*
 * Describes one sync process on a machine, writing its seven fields to the stream in a fixed order
 * that Deserialize reads back exactly, with both enums sent as Int32.
 */
using System;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine;

namespace MeltaLio.Common.Messaging.Info.Cluster
{
	public class ClusterSyncProcess
	{
		public long MachineId;
		public String BasePath;
		public bool Running;
		public long ProfileId;
		public DateTime StartTime;
		public EnumSyncType SyncType;
		public EnumSyncAction SyncAction;

		public void Serialize(iStream payload)
		{
			payload.Add(MachineId);
			payload.Add(BasePath);
			payload.Add(Running);
			payload.Add(ProfileId);
			payload.Add(StartTime);
			// Both enums travel as Int32 here, so Deserialize must read them with ToInt32 before
			// casting back.
			payload.Add((int)SyncType);
			payload.Add((int)SyncAction);
		}

		public void Deserialize(iStream payload)
		{
			MachineId = payload.ToInt64();
			BasePath = payload.ToString();
			Running = payload.ToBool();
			ProfileId = payload.ToInt64();
			StartTime = payload.ToDateTime();
			SyncType = (EnumSyncType)payload.ToInt32();
			SyncAction = (EnumSyncAction)payload.ToInt32();
		}
	}
}
