/*
 * Defines request and reply messages about machines: deletion results, licences, item rollbacks,
 * watchdog logs, sync start and machine summaries. Each class fixes its MsgType in a constructor
 * and overrides serialize and deserialize. IMessage.Serialize and Deserialize call these between
 * the type/id header and the CRC trailer, so the field order in each pair is its wire format.
 * ItemRollbackStartAck carries a SyncId that ItemGetRollbackProgress and ItemRetRollbackProgress
 * also hold. MachineRetSummaryList embeds MachineRetSummary bodies through their public wrappers,
 * and SyncStartAck embeds AckPath entries in the same inline way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine;

namespace MeltaLio.Common.Messaging.Info.Machine
{
    /// <summary>
    /// Reply carrying the outcome of deleting a machine, keyed by its id.
    /// </summary>
    public class MachineRetDelete : IMessage
    {
        public long MachineId;
        public bool Success;

        public MachineRetDelete()
        {
            // On a received message this value is only a starting point: IMessage.Deserialize
            // reads MsgVersion and MsgType from the header and overwrites both before deserialize
            // runs.
            MsgType = IMsgType.MachineRetDelete; //442
        }
        /// <summary>
        /// Field order here is the wire format; deserialize must read in exactly this order.
        /// </summary>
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

    /// <summary>
    /// Request whose body is one Int64, the machine id.
    /// </summary>
    public class MachineGetLicence: IMessage
    {
        public long MachineId;

        public MachineGetLicence()
        {
            MsgType = IMsgType.MachineGetLicence; //443
        }
        /// <summary>
        /// Sets MsgType as well, since this overload does not chain to the parameterless
        /// constructor.
        /// </summary>
        public MachineGetLicence(long macId)
        {
            MachineId = macId;
            MsgType = IMsgType.MachineGetLicence;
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

    /// <summary>
    /// Reply whose body is a single string; deserialize reads it with iStream's ToString, which
    /// here takes the next string field from the stream.
    /// </summary>
    public class MachineRetLicence: IMessage
    {
        public string Code;

        public MachineRetLicence()
        {
            MsgType = IMsgType.MachineRetLicence; //444
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Code);
        }
        protected override void deserialize(iStream payload)
        {
            Code = payload.ToString();
        }
    }

    /// <summary>
    /// Asks for an item to be rolled back to the state at RestorePoint.
    /// </summary>
    public class ItemRollbackStart : IMessage
    {
        public long ItemId;
        public string ItemPath;
        public DateTime RestorePoint;

        public ItemRollbackStart()
        {
            MsgType = IMsgType.MachineItemRollbackStart; //460
        }
        protected override void serialize(iStream payload)
        {
            payload.Add(ItemId);
            payload.Add(ItemPath);
            payload.Add(RestorePoint);
        }
        protected override void deserialize(iStream payload)
        {
            ItemId = payload.ToInt64();
            ItemPath = payload.ToString();
            RestorePoint = payload.ToDateTime();
        }
    }

    /// <summary>
    /// SyncId identifies the rollback run and is what ItemGetRollbackProgress later asks about.
    /// </summary>
    public class ItemRollbackStartAck : IMessage
    {
        public long ItemId;
        public long SyncId;
        public bool Ok;
        public string Message;

        public ItemRollbackStartAck()
        {
            MsgType = IMsgType.MachineItemRollbackStartAck; //461
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(ItemId);
            payload.Add(SyncId);
            payload.Add(Ok);
            payload.Add(Message);
        }
        protected override void deserialize(iStream payload)
        {
            ItemId = payload.ToInt64();
            SyncId = payload.ToInt64();
            Ok = payload.ToBool();
            Message = payload.ToString();
        }

    }

    /// <summary>
    /// Request whose only field is the SyncId of a rollback run.
    /// </summary>
    public class ItemGetRollbackProgress: IMessage
    {
        public long SyncId;

        public ItemGetRollbackProgress()
        {
            MsgType = IMsgType.MachineItemGetRollbackProgress; //462
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(SyncId);
        }
        protected override void deserialize(iStream payload)
        {
            SyncId = payload.ToInt64();
        }
    }

    /// <summary>
    /// Progress is sent as a float; Done and Ok are separate, so a finished run can still report
    /// failure.
    /// </summary>
    public class ItemRetRollbackProgress: IMessage
    {
        public long SyncId;
        public bool Ok;
        public bool Done;
        public float Progress;
        public string Message;

        public ItemRetRollbackProgress()
        {
            MsgType = IMsgType.MachineItemRetRollbackProgress; //463
        }

        protected override void serialize(iStream payload)
        {
            // Ok and Done are two adjacent bools on the wire, with Ok first; swapping the two
            // reads in deserialize would silently exchange them, because both are the same size.
            payload.Add(SyncId);
            payload.Add(Ok);
            payload.Add(Done);
            payload.Add(Progress);
            payload.Add(Message);
        }
        protected override void deserialize(iStream payload)
        {
            SyncId = payload.ToInt64();
            Ok = payload.ToBool();
            Done = payload.ToBool();
            Progress = payload.ToFloat();
            Message = payload.ToString();
        }
    }

    /// <summary>
    /// Watchdog report made of an authentication flag, a timestamp and a count of running syncs, in
    /// that wire order.
    /// </summary>
    public class MachineWatchdogLog : IMessage
    {
        public bool WasAuthenticated;
        public DateTime TimeStamp;
        public int SyncsRunning;

        public MachineWatchdogLog()
        {
            MsgType = IMsgType.MachineWatchdogLog; //445
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(WasAuthenticated);
            payload.Add(TimeStamp);
            payload.Add(SyncsRunning);
        }
        protected override void deserialize(iStream payload)
        {
            WasAuthenticated = payload.ToBool();
            TimeStamp = payload.ToDateTime();
            // SyncsRunning is an Int32 on both sides; widening it would mean changing the writer
            // and the reader together.
            SyncsRunning = payload.ToInt32();
        }
    }

    /// <summary>
    /// Carries a machine id, a profile id and the Start flag. It can be built empty for sending or
    /// straight from a received stream.
    /// </summary>
    public class SyncStart : IMessage
    {
        public long MachineId;
        public long ProfileId;
        public bool Start;
        public SyncStart()
        {
            MsgType = IMsgType.MachineSyncStart; //464
        }

        /// <summary>
        /// Builds the message straight from a received stream, so MsgType must be set before
        /// Deserialize runs.
        /// </summary>
        public SyncStart(System.IO.MemoryStream payload)
        {
            MsgType = IMsgType.MachineSyncStart; //464
            // Deserialize reads the header, which replaces MsgType and MsgVersion with the
            // sender's values, and then the body. It throws IOException when the CRC trailer does
            // not match, so this constructor can throw on a damaged payload.
            this.Deserialize(payload);
        }
        protected override void serialize(iStream payload)
        {
            payload.Add(MachineId);
            payload.Add(ProfileId);
            payload.Add(Start);
        }
        protected override void deserialize(iStream payload)
        {
            MachineId = payload.ToInt64();
            ProfileId = payload.ToInt64();
            Start = payload.ToBool();
        }

    }

    /// <summary>
    /// Carries machine and profile ids, a message and an optional list of per-path results.
    /// </summary>
    public class SyncStartAck : IMessage
    {
        public long MachineId;
        public long ProfileId;
        public string Msg;
        /// <summary>
        /// Paths may be null, and that null survives the round trip as a count of -1.
        /// </summary>
        public List<AckPath> Paths;

        public SyncStartAck()
        {
            MsgType = IMsgType.MachineSyncStartAck; //465
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(MachineId);
            payload.Add(ProfileId);
            payload.Add(Msg);
            // A count of -1 marks a null list, so the receiver can tell null from an empty list.
            if (Paths == null)
            {
                payload.Add(-1);
                return;
            }
            // The count goes first, then each AckPath is written inline. For example, two paths
            // give 2 followed by six fields: Path, Msg and Ok for each.
            payload.Add(Paths.Count);
            foreach (AckPath p in Paths)
            {
                p.Serialize(payload);
            }
        }
        protected override void deserialize(iStream payload)
        {
            MachineId = payload.ToInt64();
            ProfileId = payload.ToInt64();
            Msg = payload.ToString();
            // The count is read before the list so that the -1 null marker can be checked; a count
            // of 3, for example, then reads three AckPath bodies.
            int count = payload.ToInt32();
            // Only -1 is treated as null; any other negative count makes the loop run zero times
            // and yields an empty list.
            if (count == -1)
            {
                Paths = null;
                return;
            }
            // A fresh list replaces any earlier Paths, so deserializing into a reused object does
            // not append to it.
            Paths = new List<AckPath>();
            for (int i=0; i<count; i++)
            {
                AckPath p = new AckPath();
                p.Deserialize(payload);
                Paths.Add(p);
            }
        }

        /// <summary>
        /// Path entries are written inline with no type header of their own, so their field order
        /// is part of the parent's format.
        /// </summary>
        public class AckPath
        {
            public string Path;
            public string Msg;
            public bool Ok;

            public void Serialize(iStream payload)
            {
                payload.Add(Path);
                payload.Add(Msg);
                payload.Add(Ok);
            }
            public void Deserialize(iStream payload)
            {
                Path = payload.ToString();
                Msg = payload.ToString();
                Ok = payload.ToBool();
            }
        }
    }

    /// <summary>
    /// Request for one machine's summary, sent with the caller's UtcOffset as an Int32.
    /// </summary>
    public class MachineGetSummary : IMessage
    {
        public long MachineId;
        public int UtcOffset;

        public MachineGetSummary()
        {
            MsgType = IMsgType.MachineGetSummary; //411
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(MachineId);
            payload.Add(UtcOffset);
        }
        protected override void deserialize(iStream payload)
        {
            MachineId = payload.ToInt64();
            UtcOffset = payload.ToInt32();
        }
    }

    /// <summary>
    /// Summary of one machine: org, name, service and sync state, store sizes, client version and
    /// traffic totals. It is sent on its own or embedded in MachineRetSummaryList.
    /// </summary>
    public class MachineRetSummary : IMessage
    {
        public long MachineId;
        public long OrgId;
        public string OrgName;
        public string MachineName;
        public bool Authorised;
        public bool ServiceOnline;
        public int OtherClientsOnline;
        public EnumSyncStatus SyncStatus;
        public long StoreAvailable;
        public long StoreBase;
        public long StoreArchive;
        public int PercentOfDataPlan;
        public Version ClientVersion;
        public long TrafficDay;
        public long TrafficMonth;

        public MachineRetSummary()
        {
            // A newly built summary therefore serializes with ClientVersion. A received standalone
            // one takes whatever version its header carried, because Deserialize overwrites
            // MsgVersion before calling deserialize.
            MsgType = IMsgType.MachineRetSummary; //412
            // Version 1 sends ClientVersion in the slot where version 0 sent PercentOfDataPlan.
            MsgVersion = 1;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(MachineId);
            payload.Add(OrgId);
            payload.Add(OrgName);
            payload.Add(MachineName);
            payload.Add(Authorised);
            payload.Add(ServiceOnline);
            payload.Add(OtherClientsOnline);
            payload.Add((int)SyncStatus);
            payload.Add(StoreAvailable);
            payload.Add(StoreBase);
            payload.Add(StoreArchive);
            // Both ends must agree on MsgVersion, because the two branches put different types in
            // the same position.
            if (MsgVersion == 0)
            {
                payload.Add(PercentOfDataPlan);
            }
            else
            {
                payload.Add(ClientVersion);
            }
            payload.Add(TrafficDay);
            payload.Add(TrafficMonth);
        }
        protected override void deserialize(iStream payload)
        {
            MachineId = payload.ToInt64();
            OrgId = payload.ToInt64();
            OrgName = payload.ToString();
            MachineName = payload.ToString();
            Authorised = payload.ToBool();
            ServiceOnline = payload.ToBool();
            OtherClientsOnline = payload.ToInt32();
            // The cast back accepts any Int32, so a status number that this build's EnumSyncStatus
            // lacks still arrives as that raw value instead of failing.
            SyncStatus = (EnumSyncStatus)payload.ToInt32();
            StoreAvailable = payload.ToInt64();
            StoreBase = payload.ToInt64();
            StoreArchive = payload.ToInt64();
            // Mirrors the serialize branch; a version mismatch would misread every field after
            // this one.
            if (MsgVersion == 0)
            {
                PercentOfDataPlan = payload.ToInt32();
            }
            else
            {
                ClientVersion = payload.ToVersion();
            }
            // Both traffic totals come after the branch, so they are read correctly only when the
            // branch above consumed exactly the bytes the writer produced.
            TrafficDay = payload.ToInt64();
            TrafficMonth = payload.ToInt64();
        }

        /// <summary>
        /// Public wrappers let MachineRetSummaryList embed summaries without each one writing its
        /// own message header.
        /// </summary>
        public void Serialize(iStream stream)
        {
            // Calls serialize directly, so no type/id header and no checksum are written; the
            // caller's stream holds only the body.
            serialize(stream);
        }
        public void Deserialize(iStream stream)
        {
            // Reads the body with whatever MsgVersion this object already has, since no header is
            // read on this path.
            deserialize(stream);
        }
    }

    public class MachineGetSummaryList : IMessage
    {
        /// <summary>
        /// Request for one page of machine summaries, with a filter, a sort key, an org id and a
        /// UTC offset.
        /// </summary>
        public int UtcOffset;
        /// <summary>
        /// PageNumber and ItemsPerPage are sent exactly as given; neither serialize nor deserialize
        /// checks their range.
        /// </summary>
        public int PageNumber;
        public int ItemsPerPage;
        public string Filter;
        public string SortBy;
        public long OrgId;

        public MachineGetSummaryList()
        {
            MsgType = IMsgType.MachineGetSummaryList; //409
        }

        public MachineGetSummaryList(int pageNumber, int itemsPerPage, string filter, string sortBy, int utcOffset, long orgId)
        {
            MsgType = IMsgType.MachineGetSummaryList; //409
            PageNumber = pageNumber;
            ItemsPerPage = itemsPerPage;
            Filter = filter;
            SortBy = sortBy;
            UtcOffset = utcOffset;
            OrgId = orgId;
        }

        protected override void serialize(iStream payload)
        {
            // The wire order starts with UtcOffset, which differs from the constructor's argument
            // order; keep deserialize matched to this method, not to the constructor.
            payload.Add(UtcOffset);
            payload.Add(PageNumber);
            payload.Add(ItemsPerPage);
            payload.Add(Filter);
            payload.Add(SortBy);
            payload.Add(OrgId);
        }
        protected override void deserialize(iStream payload)
        {
            UtcOffset = payload.ToInt32();
            PageNumber = payload.ToInt32();
            ItemsPerPage = payload.ToInt32();
            Filter = payload.ToString();
            SortBy = payload.ToString();
            OrgId = payload.ToInt64();
        }
    }

    /// <summary>
    /// Reply holding one page of summaries: TotalCount, an entry count, then each summary body with
    /// no header of its own.
    /// </summary>
    public class MachineRetSummaryList : IMessage
    {
        /// <summary>
        /// TotalCount is sent separately from the array length, and nothing in this class ties the
        /// two together.
        /// </summary>
        public int TotalCount;
        public MachineRetSummary[] Machines;

        public MachineRetSummaryList()
        {
            MsgType = IMsgType.MachineRetSummaryList; //410
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(TotalCount);

            // A null array is sent as a count of zero, so the receiver gets an empty array, not
            // null.
            int count = 0;
            if (Machines != null) count = Machines.Length;
            payload.Add(count);

            for (int i = 0; i < count; i++)
            {
                // Every element must be non-null; a null entry throws NullReferenceException after
                // part of the list has been written.
                Machines[i].Serialize(payload);
            }
        }
        protected override void deserialize(iStream payload)
        {
            TotalCount = payload.ToInt32();
            int count = payload.ToInt32();
            // A negative count cannot come from serialize and means the stream is corrupt or out
            // of step.
            if (count < 0)
            {
                throw new System.IO.InvalidDataException("Invalid machine count: " + count);
            }
            List<MachineRetSummary> machines = new List<MachineRetSummary>();
            for (int i = 0; i < count; i++)
            {
                // Each entry is a fresh MachineRetSummary, so it is read with the constructor's
                // MsgVersion of 1 and expects ClientVersion in the versioned slot, whatever
                // version the list itself carried.
                MachineRetSummary m = new MachineRetSummary();
                m.Deserialize(payload);
                machines.Add(m);
            }
            // Machines is never null after deserialize, even when the count is zero.
            Machines = machines.ToArray();
        }
    }
}
