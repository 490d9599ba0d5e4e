/*
 * Control and status messages for a sync or restore session: start and start failure, abort, log
 * lines, restore scan totals, processed-byte progress and a per-file restore header, plus two
 * messages marked Obsolete. Each sets its MsgType in the constructor and writes flat fields in a
 * fixed order. SyncStart and RestoreFileInit add extra fields only above certain MsgVersion
 * values, so the sender's version must be known before deserialize runs. Each versioned field must
 * stay after every field written unconditionally.
 */
using System;
using System.Collections.Generic;

using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncAbort : SMessage
    {
        public string Message;

        public SyncAbort()
        {
            MsgType = EnumMsgType.SyncAbort;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Message);
        }

        protected override void deserialize(iStream payload)
        {
            Message = payload.ToString();
        }

    }

    /// <summary>
    /// Marked Obsolete; its layout differs from SyncStart's, with NumFiles as Int32 here rather
    /// than Int64 and no controller id.
    /// </summary>
    [Obsolete]
    [Serializable]
    public class SyncContinue : SMessage
    {
        public long ProfileId;
        public string BasePath;
        public EnumDiskReadType ReadType;
        public string AltRootPath;

        public int NumFiles;
        public long TotalFileBytes;

        public bool IsRestore;
        public bool RestoreCanDelete;

        public SyncContinue()
        {
            MsgType = EnumMsgType.SyncContinue;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(ProfileId);
            payload.Add(BasePath);
            // The enum goes as Int32 and is cast back on read; a cast from an unknown number still
            // succeeds without error.
            payload.Add((Int32)ReadType);
            payload.Add(AltRootPath);

            payload.Add(NumFiles);
            payload.Add(TotalFileBytes);

            payload.Add(IsRestore);
            payload.Add(RestoreCanDelete);
        }

        protected override void deserialize(iStream payload)
        {
            ProfileId = payload.ToInt64();
            BasePath = payload.ToString();
            ReadType = (EnumDiskReadType)payload.ToInt32();
            AltRootPath = payload.ToString();

            NumFiles = payload.ToInt32();
            TotalFileBytes = payload.ToInt64();

            IsRestore = payload.ToBool();
            RestoreCanDelete = payload.ToBool();
        }
    }

    [Serializable]
    public class RestoreFileInit : SMessage
    {
        public int SyncOpId;

        public string FullPath;
        public long Offset;
        public DateTime ModifiedDate;
        public long FileSize;

        /// <summary>
        /// Exchanged only from version 3 onward; older senders leave it at 0 on the receiving side.
        /// </summary>
        public System.IO.FileAttributes Attributes;

        public RestoreFileInit()
        {
            MsgType = EnumMsgType.RestoreFileInit;
        }

        protected override void serialize(Functions.iStream payload)
        {
            payload.Add(SyncOpId);
            payload.Add(FullPath);
            payload.Add(Offset);
            payload.Add(ModifiedDate);
            payload.Add(FileSize);

            if (MsgVersion >= 3)
            {
                payload.Add((Int32)(Attributes));
            }
        }

        protected override void deserialize(Functions.iStream payload)
        {
            SyncOpId = payload.ToInt32();
            FullPath = payload.ToString();
            Offset = payload.ToInt64();
            ModifiedDate = payload.ToDateTime();
            FileSize = payload.ToInt64();
            // Below version 3 nothing is read, and Attributes becomes 0, meaning no flags set.
            Attributes = (System.IO.FileAttributes)(MsgVersion >= 3 ? payload.ToInt32() : 0);
        }
    }

    [Serializable]
    [Obsolete]
    public class SyncInitFail : SMessage
    {
        public string Message;

        public SyncInitFail()
        {
            MsgType = EnumMsgType.SyncInitFail;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Message);
        }

        protected override void deserialize(iStream payload)
        {
            Message = payload.ToString();
        }
    }

    /// <summary>
    /// Sends IsService as a bool and LogType as Int32 before the message text.
    /// </summary>
    [Serializable]
    public class SyncLog : SMessage
    {
        public bool IsService;
        public Logging.EnumLogType LogType;
        public string Message;

        public SyncLog()
        {
            MsgType = EnumMsgType.SyncLog;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(IsService);
            payload.Add((int)LogType);
            payload.Add(Message);
        }

        protected override void deserialize(iStream payload)
        {
            IsService = payload.ToBool();
            LogType = (Logging.EnumLogType)payload.ToInt32();
            Message = payload.ToString();
        }
    }

    [Serializable]
    public class SyncStart : SMessage
    {
        public int SyncControllerId;

        public long ProfileId;
        public string BasePath;
        public EnumDiskReadType ReadType;
        public string AltRootPath;

        public Machine.EnumSyncAction SyncAction;
        public string PathFilters;
        public string FileFilters;

        public string[] ScanItems;
        public DateTime RestoreDate;

        public long NumFiles;
        public long TotalFileBytes;

        public long SyncId;
        public Machine.EnumSyncType SyncType;

        public bool BasePathIsFolder;

        public List<string> ExcludeFoldersPathList;
        public string OrgName;

        //version 6
        public long RestoreFromDeviceID;

        public SyncStart()
        {
            MsgType = EnumMsgType.SyncStart;
        }

        /// <summary>
        /// Wire order does not follow the declarations: BasePathIsFolder comes right after
        /// BasePath, ExcludeFoldersPathList comes before ScanItems, and OrgName ends the
        /// unconditional part. Then come SyncId above version 1, SyncType above 3 and
        /// RestoreFromDeviceID above 5, so a version 4 message carries SyncId and SyncType but not
        /// RestoreFromDeviceID.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            payload.Add(SyncControllerId);

            payload.Add(ProfileId);
            payload.Add(BasePath);
            payload.Add(BasePathIsFolder);
            payload.Add((int)ReadType);

            payload.Add(AltRootPath);

            // SyncAction goes as Int32 while SyncType further down goes as UInt16; the reader must
            // use the matching width for each.
            payload.Add((Int32)SyncAction);
            payload.Add(PathFilters);
            payload.Add(FileFilters);

            payload.Add(ExcludeFoldersPathList);

            payload.Add(ScanItems);
            payload.Add(RestoreDate);

            payload.Add(NumFiles);
            payload.Add(TotalFileBytes);

            payload.Add(OrgName);

            if (MsgVersion > 1)
            {
                payload.Add(SyncId);
            }

            if (MsgVersion > 3)
            {
                payload.Add((UInt16)SyncType);
            }

            if (MsgVersion > 5)
            {
                payload.Add(RestoreFromDeviceID);
            }
        }

        /// <summary>
        /// Reads in the same order as serialize and gates the same three tail fields on MsgVersion;
        /// a field skipped because of the version keeps its default.
        /// </summary>
        protected override void deserialize(iStream payload)
        {
            SyncControllerId = payload.ToInt32();

            ProfileId = payload.ToInt64();
            BasePath = payload.ToString();
            BasePathIsFolder = payload.ToBool();
            ReadType = (EnumDiskReadType)payload.ToInt32();
            AltRootPath = payload.ToString();

            SyncAction = (Machine.EnumSyncAction)payload.ToInt32();
            PathFilters = payload.ToString();
            FileFilters = payload.ToString();

            ExcludeFoldersPathList = payload.ToStringList();

            ScanItems = payload.ToStringArray();
            RestoreDate = payload.ToDateTime();

            NumFiles = payload.ToInt64();
            TotalFileBytes = payload.ToInt64();

            OrgName = payload.ToString();

            if (MsgVersion > 1)
            {
                SyncId = payload.ToInt64();
            }

            if (MsgVersion > 3)
            {
                SyncType = (Machine.EnumSyncType)payload.ToUInt16();
            }

            if (MsgVersion > 5)
            {
                RestoreFromDeviceID = payload.ToInt64();
            }
        }
    }

    /// <summary>
    /// Carries the error text and the base path it applies to, written in that order.
    /// </summary>
    [Serializable]
    public class SyncStartFail : SMessage
    {
        public string Message;
        public string BasePath;

        public SyncStartFail()
        {
            MsgType = EnumMsgType.SyncStartFail;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Message);
            payload.Add(BasePath);
        }

        protected override void deserialize(iStream payload)
        {
            Message = payload.ToString();
            BasePath = payload.ToString();
        }
    }

    /// <summary>
    /// Totals for a restore, written as the byte count and then the file count, both Int64.
    /// </summary>
    [Serializable]
    public class RestoreScan : SMessage
    {
        public long TotalBytes;
        public long NumberOfFiles;

        public RestoreScan()
        {
            MsgType = EnumMsgType.RestoreScan;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(TotalBytes);
            payload.Add(NumberOfFiles);
        }

        protected override void deserialize(iStream payload)
        {
            TotalBytes = payload.ToInt64();
            NumberOfFiles = payload.ToInt64();
        }

    }

    /// <summary>
    /// One Int64 progress count, written and read on its own.
    /// </summary>
    [Serializable]
    public class SyncProcessedBytes : SMessage
    {
        public long BytesProcessed;

        public SyncProcessedBytes()
        {
            MsgType = EnumMsgType.SyncProcessedBytes;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(BytesProcessed);
        }

        protected override void deserialize(iStream payload)
        {
            BytesProcessed = payload.ToInt64();
        }

    }
}
