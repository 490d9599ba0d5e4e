/*
 * Carries a restore start request made of a start flag, a sync type and a query string, written
 * and read in that fixed order.
 */
using System;
using System.IO;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Machine;

namespace MeltaLio.Common.Messaging.Info.Machine
{
	public class RestoreStart : IMessage
	{
		public Boolean Start;
		public EnumSyncType SyncType;
		public String Query;

		public RestoreStart()
		{
			MsgType = IMsgType.MachineRestoreStart;
		}

		public RestoreStart(MemoryStream payload)
		{
			Deserialize(payload);
		}

		protected override void serialize(iStream payload)
		{
			payload.Add(Start);
			// SyncType travels as Int16 here, unlike the Int32 used by Profile and
			// ClusterSyncProcess, so deserialize must read it with ToInt16.
			payload.Add((Int16)SyncType);
			payload.Add(Query);
		}

		protected override void deserialize(iStream payload)
		{
			Start = payload.ToBool();
			SyncType = (EnumSyncType)payload.ToInt16();
			Query = payload.ToString();
		}
	}
}
