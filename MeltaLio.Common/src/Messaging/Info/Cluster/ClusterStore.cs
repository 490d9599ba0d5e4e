/*
 * Defines the cluster administration messages: a storage summary, test requests and results, a
 * request and reply pair that returns the cluster's node tree, a migration command, direct SQL in
 * both directions, performance-counter exchanges and a sync summary. Each message sets its MsgType
 * in the constructor and overrides the protected serialize and deserialize pair. Every deserialize
 * must read fields in exactly the order and widths its serialize wrote them. Collections are
 * written as an Int32 count followed by each element, then read back into a List and turned into
 * an array. ClusterRetStore carries a three-level tree, ClusterNode to NodeDrive to StoreLocation,
 * where each level writes its own fields and then calls its children's Serialize or Deserialize.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Info.Cluster
{
    /// <summary>
    /// Snapshot of cluster-wide store counts, disk space and cached key count, sent as one flat
    /// message with no collections.
    /// </summary>
    public class ClusterStoreSummary : IMessage
    {
        public DateTime LastUpdated;

        //stats for key store
        public int KeyStores;
        public int DnsStores;

        //stats for cluster
        public int ClusterStores;
        public int MachineStores;
        public int StoresActive;

        //space
        public bool RaidOk = true;
        public long TotalSpace;
        public long AvailableSpace;

        //cache
        public int CachedKeys;

        public ClusterStoreSummary()
        {
            MsgType = EnumMsgType.ClusterStoreSummary;
        }

        /// <summary>
        /// Wire order is the date, the five store counts, the two space totals, CachedKeys, then
        /// RaidOk; deserialize mirrors this, so a new field must be added at the same position in
        /// both methods.
        /// </summary>
        protected override void serialize(iStream stream)
        {
            stream.Add(LastUpdated);
            stream.Add(KeyStores);
            stream.Add(DnsStores);
            stream.Add(ClusterStores);
            stream.Add(MachineStores);
            stream.Add(StoresActive);
            stream.Add(TotalSpace);
            stream.Add(AvailableSpace);
            stream.Add(CachedKeys);
            stream.Add(RaidOk);
        }

        protected override void deserialize(iStream stream)
        {
            LastUpdated = stream.ToDateTime();
            KeyStores = stream.ToInt32();
            DnsStores = stream.ToInt32();
            ClusterStores = stream.ToInt32();
            MachineStores = stream.ToInt32();
            StoresActive = stream.ToInt32();
            TotalSpace = stream.ToInt64();
            AvailableSpace = stream.ToInt64();
            CachedKeys = stream.ToInt32();
            RaidOk = stream.ToBool();
        }
    }

    /// <summary>
    /// Notification that about to perform a test to dump results to UIProcessLog
    /// </summary>
    public class RunTest : IMessage
    {
        public int TestType;
        /// <summary>
        /// Holds 0xFFFF unless the sender sets it, and that value is sent as is.
        /// </summary>
        public ushort NodeID = 0xFFFF;

        public RunTest()
        {
            MsgType = EnumMsgType.RunClusterTest;
        }

        /// <summary>
        /// NodeID (UInt16) is written before TestType (Int32), the reverse of the declaration
        /// order, and deserialize reads them the same way.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            payload.Add(NodeID);
            payload.Add(TestType);
        }

        protected override void deserialize(iStream payload)
        {
            NodeID = payload.ToUInt16();
            TestType = payload.ToInt32();
        }
    }

    public class TestResults : IMessage
    {
        public Logging.LogMessage LogEntry;

        public TestResults()
        {
            MsgType = EnumMsgType.ClusterTestResults;
        }

        /// <summary>
        /// A null LogEntry is replaced with an empty LogMessage before writing, so the sender's
        /// field is non-null afterwards and the receiver always has an entry to read.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            if (LogEntry == null)
            {
                LogEntry = new Logging.LogMessage();
            }
            LogEntry.Serialize(payload);
        }

        /// <summary>
        /// Always allocates a fresh LogMessage, discarding any entry the instance already held.
        /// </summary>
        protected override void deserialize(iStream payload)
        {
            LogEntry = new Logging.LogMessage();
            LogEntry.Deserialize(payload);
        }
    }

    /// <summary>
    /// Has no payload in either direction; the MsgType alone makes up the request.
    /// </summary>
    public class ClusterGetStore : IMessage
    {
        public ClusterGetStore()
        {
            MsgType = EnumMsgType.ClusterGetStore;
        }

        protected override void serialize(iStream payload)
        {
        }

        protected override void deserialize(iStream payload)
        {
        }
    }

    public class ClusterRetStore : IMessage
    {
        /// <summary>
        /// Root of the node tree: each ClusterNode holds drives, and each drive holds store
        /// locations.
        /// </summary>
        public ClusterNode[] Nodes;

        public ClusterRetStore()
        {
            MsgType = EnumMsgType.ClusterRetStore;
        }

        /// <summary>
        /// Nodes must be non-null, since its Length is read without a check; each node then writes
        /// its drives, and each drive its stores, into one continuous stream.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            int count = Nodes.Length;
            payload.Add(count);
            for (int i = 0; i < count; i++)
            {
                Nodes[i].Serialize(payload);
            }
        }

        /// <summary>
        /// Rebuilds the tree depth-first in the order it was written; a count of 0 gives an empty
        /// array rather than null.
        /// </summary>
        protected override void deserialize(iStream payload)
        {
            int count = payload.ToInt32();
            List<ClusterNode> nodes = new List<ClusterNode>();
            for (int i = 0; i < count; i++)
            {
                ClusterNode node = new ClusterNode();
                node.Deserialize(payload);
                nodes.Add(node);
            }
            Nodes = nodes.ToArray();
        }
    }

    
    /// <summary>
    /// Per-store record nested under a NodeDrive; it is not a message and has no MsgType of its
    /// own.
    /// </summary>
    public class StoreLocation
    {
        public long StoreID;
        public string StoreName;
        public bool Online;
        public bool Locked;
        public long Crc;
        public UInt64 DbSize;
        public UInt64 TotalRows;
        public int DbPort;

        public long CacheSize;

        /// <summary>
        /// Writes nine fields in fixed order; DbSize and TotalRows go as unsigned 64-bit values and
        /// must be read back with ToUInt64.
        /// </summary>
        public void Serialize(iStream stream)
        {
            stream.Add(StoreID);
            stream.Add(StoreName);
            stream.Add(Online);
            stream.Add(Locked);
            stream.Add(Crc);
            stream.Add(DbSize);
            stream.Add(TotalRows);
            stream.Add(DbPort);
            stream.Add(CacheSize);
        }

        public void Deserialize(iStream stream)
        {
            StoreID = stream.ToInt64();
            StoreName = stream.ToString();
            Online = stream.ToBool();
            Locked = stream.ToBool();
            Crc = stream.ToInt64();
            DbSize = stream.ToUInt64();
            TotalRows = stream.ToUInt64();
            DbPort = stream.ToInt32();
            CacheSize = stream.ToInt64();
        }
    }

   
    public class NodeDrive
    {
        public long Id;
        public bool Online;
        public Int64 FreeSpace;
        public Int64 TotalSpace;
        public string DriveMount;

        /// <summary>
        /// Must be non-null when serializing, because Serialize reads its Length directly; it is
        /// sent as a count followed by each StoreLocation.
        /// </summary>
        public StoreLocation[] Stores;

        public void Serialize(iStream stream)
        {
            stream.Add(Id);
            stream.Add(Online);
            stream.Add(FreeSpace);
            stream.Add(TotalSpace);
            stream.Add(DriveMount);

            int count = Stores.Length;
            stream.Add(count);
            for (int i = 0; i < count; i++)
            {
                Stores[i].Serialize(stream);
            }
        }

        public void Deserialize(iStream stream)
        {
            Id = stream.ToInt64();
            Online = stream.ToBool();
            FreeSpace = stream.ToInt64();
            TotalSpace = stream.ToInt64();
            DriveMount = stream.ToString();

            // Each store is read through its own Deserialize, which consumes exactly the nine
            // fields its Serialize wrote, so the next drive starts right after the last store.
            int count = stream.ToInt32();
            List<StoreLocation> stores = new List<StoreLocation>();
            for (int i = 0; i < count; i++)
            {
                StoreLocation store = new StoreLocation();
                store.Deserialize(stream);
                stores.Add(store);
            }
            Stores = stores.ToArray();
        }
    }

 
    /// <summary>
    /// Top level of each node entry: the address and rack number, then a counted list of drives.
    /// </summary>
    public class ClusterNode
    {
        public string IPAddress;
        public int RackNumber;
        
        public NodeDrive[] Drives;

        public void Serialize(iStream stream)
        {
            stream.Add(IPAddress);
            stream.Add(RackNumber);
            // Drives must be non-null here, since its Length is read directly.
            int count = Drives.Length;
            stream.Add(count);
            for (int i = 0; i < count; i++)
            {
                Drives[i].Serialize(stream);
            }
        }

        public void Deserialize(iStream stream)
        {
            IPAddress = stream.ToString();
            RackNumber = stream.ToInt32();
            int count = stream.ToInt32();
            List<NodeDrive> drives = new List<NodeDrive>();
            for (int i = 0; i < count; i++)
            {
                NodeDrive drive = new NodeDrive();
                drive.Deserialize(stream);
                drives.Add(drive);
            }
            Drives = drives.ToArray();
        }
    }

    public class RunMigration : IMessage
    {
        public string MsSqlConn;
        public string MigrateType;

        public RunMigration()
        {
            MsgType = EnumMsgType.ClusterRunMigrate;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(MsSqlConn);
            payload.Add(MigrateType);
        }

        protected override void deserialize(iStream payload)
        {
            MsSqlConn = payload.ToString();
            MigrateType = payload.ToString();
        }
    }

    /// <summary>
    /// cluster perf data
    /// </summary>
    public class ClusterPerfData : IMessage
    {
        public double Interval;
        /// <summary>
        /// Written and read through the stream's float-array methods, with no separate count
        /// written here.
        /// </summary>
        public float[] Values;

        public ClusterPerfData()
        {
            MsgType = EnumMsgType.ClusterPerfCounters;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Interval);
            payload.Add(Values);
        }

        protected override void deserialize(iStream payload)
        {
            Interval = payload.ToDouble();
            Values = payload.ToFloatArray();
        }
    }
    
    /// <summary>
    /// ask for cluster perf counters
    /// </summary>
    public class ClusterGetPerfCounters : IMessage
    {
        public ClusterGetPerfCounters()
        {
            MsgType = EnumMsgType.ClusterGetPerfCounters;
        }

        /// <summary>
        /// No body; the MsgType alone asks for the counters.
        /// </summary>
        protected override void serialize(iStream payload)
        {
        }

        protected override void deserialize(iStream payload)
        {
        }
    }
       
    /// <summary>
    /// returned cluster perf counters
    /// </summary>
    public class ClusterRetPerfCounters : IMessage
    {
        public PerfCounter[] Counters;

        public ClusterRetPerfCounters()
        {
            MsgType = EnumMsgType.ClusterRetPerfCounters;
        }

        /// <summary>
        /// A null Counters array is sent as a count of 0, so the receiver ends up with an empty
        /// array rather than null.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            if (Counters == null)
            {
                payload.Add(0);
                return;
            }

            int length = Counters.Length;
            payload.Add(length);
            for (int i = 0; i < length; i++)
            {
                Counters[i].Serialize(payload);
            }
        }

        protected override void deserialize(iStream payload)
        {
           int length = payload.ToInt32();
           List<PerfCounter> counters = new List<PerfCounter>();
           for (int i = 0; i < length; i++)
           {
               PerfCounter counter = new PerfCounter();
               counter.Deserialize(payload);
               counters.Add(counter);
           }
           Counters = counters.ToArray();
        }
    }

    /// <summary>
    /// Four strings describing one counter, nested inside ClusterRetPerfCounters and written in
    /// declaration order.
    /// </summary>
    public class PerfCounter
    {
        public string CategoryName;
        public string InstanceName;
        public string CounterName;
        public string Unit;

        public void Serialize(iStream stream)
        {
            stream.Add(CategoryName);
            stream.Add(InstanceName);
            stream.Add(CounterName);
            stream.Add(Unit);
        }

        public void Deserialize(iStream stream)
        {
            CategoryName = stream.ToString();
            InstanceName = stream.ToString();
            CounterName = stream.ToString();
            Unit = stream.ToString();
        }
    }

    /// <summary>
    /// Send Sql directly to store
    /// </summary>
    public class ClusterSendDirectSql : IMessage
    {
        public Int64 StoreId;
        public string Sql;
        public bool Write;

        public ClusterSendDirectSql()
        {
            MsgType = EnumMsgType.ClusterSendDirectSql;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(StoreId);
            payload.Add(Sql);
            payload.Add(Write);
        }

        protected override void deserialize(iStream payload)
        {
            StoreId = payload.ToInt64();
            Sql = payload.ToString();
            Write = payload.ToBool();
        }

    }

    /// <summary>
    /// Response rows from direct Sql
    /// </summary>
    public class ClusterRetnDirectSql : IMessage
    {
        public string[,] Rows;

        public ClusterRetnDirectSql()
        {
            MsgType = EnumMsgType.ClusterRetnDirectSql;
        }

        /// <summary>
        /// Sends the row count, the column count, then every cell in row-major order; a 2x3 table
        /// writes 2, 3, then r0c0, r0c1, r0c2, r1c0, r1c1, r1c2.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            // A null table goes as 0 rows by 0 columns and deserializes to an empty 0x0 array.
            if (Rows == null)
            {
                payload.Add(0);
                payload.Add(0);
                return;
            }

            int rc = Rows.GetLength(0);
            int cc = Rows.GetLength(1);
            payload.Add(rc);
            payload.Add(cc);
            for (int r = 0; r < rc; r++)
            {
                for (int c = 0; c < cc; c++)
                {
                    payload.Add(Rows[r, c]);
                }
            }
        }

        protected override void deserialize(iStream payload)
        {
            int rc = payload.ToInt32();
            int cc = payload.ToInt32();
            // All rc*cc strings are first read into a flat list in stream order, then copied into
            // the 2-D array by a running index over the same row-major order, so cell [1,0] of a
            // 2x3 table comes from index 3.
            List<string> values = new List<string>();
            for (int r = 0; r < rc; r++)
            {
                for (int c = 0; c < cc; c++)
                {
                    values.Add(payload.ToString());
                }
            }
            Rows = new string[rc, cc];
            int index = 0;
            for (int r = 0; r < rc; r++)
            {
                for (int c = 0; c < cc; c++)
                {
                    Rows[r, c] = values[index++];
                }
            }
        }
    }

    /// <summary>
    /// Summary of the cluster sync processes
    /// </summary>
    public class ClusterSyncSummary : IMessage
    {
        public ClusterSyncProcess[] Syncs;

        public ClusterSyncSummary()
        {
            MsgType = EnumMsgType.ClusterSyncSummary;
        }

        /// <summary>
        /// A null Syncs array is written as a count of 0; otherwise each ClusterSyncProcess writes
        /// itself after the count.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            if (Syncs != null)
            {
                payload.Add(Syncs.Length);
                foreach (ClusterSyncProcess sync in Syncs)
                {
                    sync.Serialize(payload);
                }
            }
            else
            {
                payload.Add(0);
            }
        }

        /// <summary>
        /// Always produces a non-null array, so a null on the sender arrives as an empty array.
        /// </summary>
        protected override void deserialize(iStream payload)
        {
            int len = payload.ToInt32();
            List<ClusterSyncProcess> syncs = new List<ClusterSyncProcess>();
            for (int i = 0; i < len; i++)
            {
                ClusterSyncProcess sync = new ClusterSyncProcess();
                sync.Deserialize(payload);
                syncs.Add(sync);
            }
            Syncs = syncs.ToArray();
        }
    }

}
