/*
 * Defines the cluster messages for seeding: listing machines, setting a seed action on a machine's
 * base path, reporting the result of that action, and reporting upload progress.
 * ClusterSeedAllProgress nests ClusterSeedProgress records, writing a count and then each record's
 * fields through the public wrappers on ClusterSeedProgress. The list-carrying messages create
 * their lists in the constructor and deserialize appends to them, so deserializing the same
 * instance twice adds the items again.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Messaging.Info.Machine;

namespace MeltaLio.Common.Messaging.Info.Cluster
{
	public class ClusterSeedGetMachines : IMessage
	{
		public ClusterSeedGetMachines()
		{
			MsgType = EnumMsgType.msgClusterSeedGetMachines;
		}

		/// <summary>
		/// This request carries no fields of its own, so both methods are empty.
		/// </summary>
		protected override void serialize(iStream payload)
		{
		}

		protected override void deserialize(iStream payload)
		{
		}
	}

	public class ClusterSeedRetMachines : IMessage
	{
		public List<MachineBasic> Machines;

		public ClusterSeedRetMachines()
		{
			MsgType = EnumMsgType.msgClusterSeedRetMachines;
			Machines = new List<MachineBasic>();
		}
		
		protected override void serialize(iStream payload)
		{
			// Machines is created in the constructor, so Count is read without a null check, and
			// each MachineBasic writes its own fields after the count.
			payload.Add(Machines.Count);
			foreach (MachineBasic m in Machines)
			{
				m.Serialize(payload);
			}
		}

		protected override void deserialize(iStream payload)
		{
			int macCount = payload.ToInt32();
			// Items are appended to the list created in the constructor, and nothing clears that
			// list first.
			for (int i = 0; i < macCount; ++i)
			{
				MachineBasic m = new MachineBasic();
				m.Deserialize(payload);
				Machines.Add(m);
			}
		}
	}

	public class ClusterSeedSetAction : IMessage
	{
		public Int64 MachineId;
		public String BasePath;
		public EnumSeedAction Action;

		public ClusterSeedSetAction()
		{
			MsgType = EnumMsgType.msgClusterSeedSetAction;
		}

		public ClusterSeedSetAction(Int64 macId, String basePath, EnumSeedAction action)
		{
			MachineId = macId;
			BasePath = basePath;
			Action = action;
			MsgType = EnumMsgType.msgClusterSeedSetAction;
		}

		protected override void serialize(iStream payload)
		{
			payload.Add(MachineId);
			payload.Add(BasePath);
			// Action is sent as a single byte and read back with ToByte, so only enum values from
			// 0 to 255 round-trip.
			payload.Add((byte)Action);
		}

		protected override void deserialize(iStream payload)
		{
			MachineId = payload.ToInt64();
			BasePath = payload.ToString();
			Action = (EnumSeedAction)payload.ToByte();
		}
	}

	public class ClusterSeedRetAction : IMessage
	{
		public Int64 MachineId;
		public String BasePath;
		public EnumSeedAction Action;
		public Boolean Ok;
		public String Message;

		public ClusterSeedRetAction()
		{
			MsgType = EnumMsgType.msgClusterSeedRetAction;
		}

		protected override void serialize(iStream payload)
		{
			payload.Add(MachineId);
			payload.Add(BasePath);
			// Uses the same leading layout as ClusterSeedSetAction (MachineId, BasePath,
			// byte-sized Action), with Ok and Message appended after it.
			payload.Add((byte)Action);
			payload.Add(Ok);
			payload.Add(Message);
		}

		protected override void deserialize(iStream payload)
		{
			MachineId = payload.ToInt64();
			BasePath = payload.ToString();
			Action = (EnumSeedAction)payload.ToByte();
			Ok = payload.ToBool();
			Message = payload.ToString();
		}
	}
	
	public class ClusterSeedAllProgress : IMessage
	{
		public List<ClusterSeedProgress> Uploads;

		public ClusterSeedAllProgress()
		{
			MsgType = EnumMsgType.msgClusterSeedAllProgress;
			Uploads = new List<ClusterSeedProgress>();
		}

		protected override void serialize(iStream payload)
		{
			payload.Add(Uploads.Count);
			foreach (ClusterSeedProgress csp in Uploads)
			{
				csp.Serialize(payload);
			}
		}

		protected override void deserialize(iStream payload)
		{
			// Reads the count, then builds each ClusterSeedProgress through its public Deserialize
			// and appends it to the list from the constructor.
			int count = payload.ToInt32();
			for(int i=0;i<count;++i)
			{
				ClusterSeedProgress csp = new ClusterSeedProgress();
				csp.Deserialize(payload);
				Uploads.Add(csp);
			}
		}
	}

	public class ClusterSeedProgress : IMessage
	{
		public Int64 MachineId;
		public String MachineName;
		public String BasePath;
		public String Info;
		public Int64 TotalData;
		public Int64 TotalFiles;
		public float Progress;

		public ClusterSeedProgress()
		{
			MsgType = EnumMsgType.msgClusterSeedProgress;
		}

		protected override void serialize(iStream payload)
		{
			payload.Add(MachineId);
			payload.Add(MachineName);
			payload.Add(BasePath);
			payload.Add(Info);
			payload.Add(TotalData);
			payload.Add(TotalFiles);
			payload.Add(Progress);
		}

		protected override void deserialize(iStream payload)
		{
			MachineId = payload.ToInt64();
			MachineName = payload.ToString();
			BasePath = payload.ToString();
			Info = payload.ToString();
			TotalData = payload.ToInt64();
			TotalFiles = payload.ToInt64();
			Progress = payload.ToFloat();
		}

		/// <summary>
		/// These public wrappers let ClusterSeedAllProgress write and read this record's seven
		/// fields inline inside its own payload.
		/// </summary>
		public void Serialize(iStream payload)
		{
			serialize(payload);
		}

		public void Deserialize(iStream payload)
		{
			deserialize(payload);
		}
	}
}
