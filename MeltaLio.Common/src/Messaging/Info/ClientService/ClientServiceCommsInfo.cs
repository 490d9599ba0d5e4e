/*
 * Defines the request and reply messages passed between a client and a service. Each class sets
 * its MsgType in its constructor and, where it has fields, overrides the protected serialize and
 * deserialize to write and read those fields on an iStream in one fixed order. The stream holds
 * only values, not field names, so a class's two overrides must list the same fields in the same
 * order and with the same types. Most classes come in Get/Ret or request/progress sets that differ
 * only in MsgType and fields. ClientServiceQuery carries another message's payload as a nested
 * stream, and ClientRetServiceStatus includes fields only when MsgVersion allows them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Machine.DataInterfaces;

namespace MeltaLio.Common.Messaging.Info.ClientService
{
    /// <summary>
    /// Written as a string then an int32, and read back in that same order; swapping the two Add
    /// calls without swapping the reads would misparse the payload.
    /// </summary>
    public class ClientGetDownloadZalrovelLogs : IMessage
    {
        public string Folder;
        public int Pos;
        public ClientGetDownloadZalrovelLogs()
        {
            MsgType = IMsgType.ClientGetDownloadZalrovelLogs;
        }
        protected override void serialize(iStream payload)
        {
            payload.Add(Folder);
            payload.Add(Pos);
        }

        protected override void deserialize(iStream payload)
        {
            Folder = payload.ToString();
            Pos = payload.ToInt32();
        }
    }

    /// <summary>
    /// Totalbytes is set independently of Logs, since nothing here ties it to Logs.Length, so a
    /// receiver cannot assume the two match.
    /// </summary>
    public class ClientRetDownloadZalrovelLogs: IMessage
    {
        public int Totalbytes;
        public Byte[] Logs;

        public ClientRetDownloadZalrovelLogs()
        {
            MsgType = IMsgType.ClientRetDownloadZalrovelLogs;
        }

        /// <summary>
        /// Logs is written before Totalbytes; deserialize reads in the same order.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            payload.Add(Logs);
            payload.Add(Totalbytes);
        }
        

        protected override void deserialize(iStream payload)
        {
            // ToBytes must consume exactly the array that Add(byte[]) wrote, or the following
            // ToInt32 reads from the wrong position.
            Logs = payload.ToBytes();
            Totalbytes = payload.ToInt32();
        }
    }

    /// <summary>
    /// Has no fields, so both overrides are empty and the message is told apart only by its
    /// MsgType.
    /// </summary>
    public class ClientGetCompressZalrovelLogs: IMessage
    {
        public ClientGetCompressZalrovelLogs()
        {
            MsgType = IMsgType.ClientGetCompressZalrovelLogs;
        }
        protected override void serialize(iStream payload)
        {
            
        }

        protected override void deserialize(iStream payload)
        {
            
        }
    }

    /// <summary>
    /// Carries a single Folder string, written and read as the whole payload.
    /// </summary>
    public class ClientRetCompressZalrovelLogs: IMessage
    {
        public string Folder;

        public ClientRetCompressZalrovelLogs()
        {
            MsgType = IMsgType.ClientRetCompressZalrovelLogs;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Folder);
        }

        protected override void deserialize(iStream payload)
        {
            Folder = payload.ToString();
        }
    }

    /// <summary>
    /// Same one-string layout as ClientRetCompressZalrovelLogs; only MsgType tells the two apart on
    /// the wire.
    /// </summary>
    public class ClientGetProgressZalrovelLogs : IMessage
    {
        public string Folder;

        public ClientGetProgressZalrovelLogs()
        {
            MsgType = IMsgType.ClientGetProgressZalrovelLogs;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Folder);
        }

        protected override void deserialize(iStream payload)
        {
            Folder = payload.ToString();
        }
    }

    /// <summary>
    /// The payload is just one int32.
    /// </summary>
    public class ClientRetProgressZalrovelLogs: IMessage
    {
        public int Totalbytes;

        public ClientRetProgressZalrovelLogs()
        {
            MsgType = IMsgType.ClientRetProgressZalrovelLogs;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Totalbytes);
        }

        protected override void deserialize(iStream payload)
        {
            Totalbytes = payload.ToInt32();
        }
    }

    /// <summary>
    /// Does not override serialize or deserialize, so its payload handling is left entirely to
    /// IMessage.
    /// </summary>
    public class ClientGetAccount : IMessage
    {
        public ClientGetAccount()
        {
            MsgType = IMsgType.ClientGetAccount; //610
        }
    }
    /// <summary>
    /// Wire order is MachineId (int64), AesKey (bytes), AutoRetry (bool), MachineName (string),
    /// used by both overrides.
    /// </summary>
    public class ClientRetAccount : IMessage
    {
        public long MachineId;
        public byte[] AesKey;
        public bool AutoRetry;
        public string MachineName;

        public ClientRetAccount()
        {
            // Neither override checks MsgVersion, so the layout is the same whatever version a
            // peer reports.
            MsgVersion = 1;
            MsgType = IMsgType.ClientRetAccount; //611
        }

        /// <summary>
        /// MsgType and MsgVersion are not set here, so the stream alone decides what is read.
        /// </summary>
        public ClientRetAccount(IMsgTransport m)
        {
            this.Deserialize(m.Payload);
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(MachineId);
            payload.Add(AesKey);
            payload.Add(AutoRetry);
            payload.Add(MachineName);
        }
        protected override void deserialize(iStream payload)
        {
            // Reads the four fields in serialize's order; a change to either list must be mirrored
            // in the other.
            MachineId = payload.ToInt64();
            AesKey = payload.ToBytes();
            AutoRetry = payload.ToBool();
            MachineName = payload.ToString();
        }
    }

    /// <summary>
    /// Index and Limit go out as int32 values after LogName, and the shown code does not
    /// range-check either of them.
    /// </summary>
    public class ClientGetEventLogs : IMessage
    {
        public string LogName;
        public int Index;
        public int Limit;
        public ClientGetEventLogs()
        {
            MsgType = IMsgType.ClientGetEventLogs;
        }
        protected override void serialize(iStream payload)
        {
            payload.Add(LogName);
            payload.Add(Index);
            payload.Add(Limit);
        }
        protected override void deserialize(iStream payload)
        {
            LogName = payload.ToString();
            Index = payload.ToInt32();
            Limit = payload.ToInt32();
        }
    }
    public class ClientRetEventLogs : IMessage
    {
        /// <summary>
        /// TotalCount is written separately from Logs.Count, so it can be larger than the number of
        /// items actually carried, as when a page of a longer log is sent.
        /// </summary>
        public int TotalCount;
        public List<MachineEventLogs.EventLogItem> Logs;
        public ClientRetEventLogs()
        {
            MsgType = IMsgType.ClientRetEventLogs;
        }
        protected override void serialize(iStream payload)
        {
            payload.Add(TotalCount);
            // -1 marks a null list, distinct from an empty one.
            if (Logs == null)
            {
                payload.Add(-1);
                return;
            }
            // The count comes before the items so the reader knows how many records to parse. For
            // example, two items write 2 followed by each item's own fields.
            payload.Add(Logs.Count);
            foreach (MachineEventLogs.EventLogItem e in Logs)
            {
                // Each item writes into the same stream, so EventLogItem's Serialize and
                // Deserialize must agree, or every later item is misread.
                e.Serialize(payload);
            }
        }
        protected override void deserialize(iStream payload)
        {
            TotalCount = payload.ToInt32();
            int count = payload.ToInt32();
            // Only -1 maps to null; other negative counts leave an empty list.
            if (count == -1)
            {
                Logs = null;
                return;
            }
            // A count of 0 gives an empty list rather than null, so a null list and an empty list
            // stay distinct after a round trip.
            Logs = new List<MachineEventLogs.EventLogItem>();
            for (int i=0; i < count; i++)
            {
                MachineEventLogs.EventLogItem eli = new MachineEventLogs.EventLogItem();
                // The item reads its own fields from the shared stream, which leaves the stream
                // positioned at the next item.
                eli.Deserialize(payload);
                Logs.Add(eli);
            }
        }
    }

    /// <summary>
    /// Carries one path string for which folders are requested.
    /// </summary>
    public class ClientGetFolders : IMessage
    {
        public string Path;
        public ClientGetFolders()
        {
            MsgType = IMsgType.ClientGetFolders;
        }
        protected override void serialize(iStream payload)
        {
            payload.Add(Path);
        }
        protected override void deserialize(iStream payload)
        {
            Path = payload.ToString();
        }
    }
    /// <summary>
    /// Folders is written as a string array ahead of Error, and both fields are always sent,
    /// whether or not Error is set.
    /// </summary>
    public class ClientRetFolders: IMessage
    {
        public string[] Folders;
        public string Error;
        public ClientRetFolders()
        {
            MsgType = IMsgType.ClientRetFolders;
        }
        protected override void serialize(iStream payload)
        {
            payload.Add(Folders);
            payload.Add(Error);
        }
        protected override void deserialize(iStream payload)
        {
            Folders = payload.ToStringArray();
            Error = payload.ToString();
        }
    }
    
    /// <summary>
    /// Wraps another message's payload with the id of the machine it is meant for.
    /// </summary>
    public class ClientServiceQuery : IMessage
    {
        /// <summary>
        /// Wire order is MachineId first, then the nested payload stream.
        /// </summary>
        public long MachineId;
        public Stream MsgPayload;
        public ClientServiceQuery()
        {
            MsgType = IMsgType.ClientServiceQuery;
        }
        /// <summary>
        /// Stores the caller's stream reference itself, so changes made to that stream before
        /// serialization are what get sent.
        /// </summary>
        public ClientServiceQuery(long machineId, System.IO.Stream payload)
        {
            MsgType = IMsgType.ClientServiceQuery;
            MachineId = machineId;
            MsgPayload = payload;
        }
        protected override void serialize(iStream payload)
        {
            payload.Add(MachineId);
            // The inner payload is carried as an opaque stream and is not parsed here.
            payload.Add(MsgPayload);
        }
        protected override void deserialize(iStream payload)
        {
            MachineId = payload.ToInt64();
            // The nested stream comes back unparsed; the receiver must decode it as whichever
            // message it holds.
            MsgPayload = payload.ToStream();
        }
    }

    public class ClientGetServiceStatus : IMessage
    {
        public ClientGetServiceStatus() //601
        {
            MsgType = IMsgType.ClientGetServiceStatus;
        }
    }
    /// <summary>
    /// Which of these fields are sent depends on MsgVersion, as the gates in serialize show.
    /// </summary>
    public class ClientRetServiceStatus : IMessage
    {
        public bool Online;
        public bool AccountExists;
        public bool IsEncryptedLink;
        public Version ApiVersion;
        public string ServiceName;
        public string LoginMessage;
        public string Domain;

        /// <summary>
        /// Version 2 adds Domain on top of the version 1 fields.
        /// </summary>
        public ClientRetServiceStatus() //602
        {
            // A new instance therefore writes all seven fields, Domain included.
            MsgVersion = 2;
            MsgType = IMsgType.ClientRetServiceStatus;
        }
        /// <summary>
        /// Reads from the transport without setting MsgType or MsgVersion in this constructor.
        /// </summary>
        public ClientRetServiceStatus(IMsgTransport t)
        {
            Deserialize(t.Payload);
        }

        protected override void serialize(iStream payload)
        {
            // For example, with MsgVersion 1 the payload holds Online, AccountExists,
            // IsEncryptedLink, ApiVersion, ServiceName and LoginMessage, and omits Domain. With
            // MsgVersion 0 it holds only the first two.
            payload.Add(Online);
            payload.Add(AccountExists);
            // Fields are added in version order; a version 0 peer reads only Online and
            // AccountExists.
            if (MsgVersion > 0)
            {
                payload.Add(IsEncryptedLink);
            }
            if (MsgVersion > 0)
            {
                payload.Add(ApiVersion);
            }
            if (MsgVersion > 0)
            {
                payload.Add(ServiceName);
            }
            if (MsgVersion > 0)
            {
                payload.Add(LoginMessage);
            }
            // Domain is present only from version 2, so it must stay last to keep older layouts
            // valid.
            if (MsgVersion > 1)
            {
                payload.Add(Domain);
            }
        }
        protected override void deserialize(iStream payload)
        {
            // Uses the MsgVersion already on this instance, which must match the sender's version
            // before reading. Skipped fields keep their defaults, so Domain stays null when
            // version 1 is read.
            Online = payload.ToBool();
            AccountExists = payload.ToBool();
            // Reading must follow the same version gates as serialize, or later fields shift.
            if (MsgVersion > 0)
            {
                IsEncryptedLink = payload.ToBool();
            }
            if (MsgVersion > 0)
            {
                ApiVersion = payload.ToVersion();
            }
            if (MsgVersion > 0)
            {
                ServiceName = payload.ToString();
            }
            if (MsgVersion > 0)
            {
                LoginMessage = payload.ToString();
            }
            if (MsgVersion > 1)
            {
                Domain = payload.ToString();
            }
        }
    }

    /// <summary>
    /// Three strings in the order NetworkDrive, Username, Password, read back in the same order.
    /// </summary>
    public class ClientTestSMBStorageSettings: IMessage
    {
        public string NetworkDrive;
        public string Username;
        public string Password;

        public ClientTestSMBStorageSettings()
        {
            MsgType = IMsgType.ClientTestSMBStorageSettings;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(NetworkDrive);
            payload.Add(Username);
            payload.Add(Password);
        }

        protected override void deserialize(iStream payload)
        {
            NetworkDrive = payload.ToString();
            Username = payload.ToString();
            Password = payload.ToString();
        }
    }
    /// <summary>
    /// Carries one Error string; the shown code gives no separate meaning to null versus empty.
    /// </summary>
    public class ClientRetTestResultSMBStorageSettings : IMessage
    {
        public string Error;

        public ClientRetTestResultSMBStorageSettings()
        {
            MsgType = IMsgType.ClientRetTestResultSMBStorageSettings;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Error);
        }

        protected override void deserialize(iStream payload)
        {
            Error = payload.ToString();
        }
    }
    /// <summary>
    /// Start and Drive come before ProfileIds, which goes out as an int64 array and is read back
    /// with ToInt64Array.
    /// </summary>
    public class ClientDiskTransferStart : IMessage
    {
        public bool Start;
        public string Drive;
        public long[] ProfileIds;

        public ClientDiskTransferStart()
        {
            MsgType = IMsgType.ClientDiskTransferStart; //670
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Start);
            payload.Add(Drive);
            payload.Add(ProfileIds);
        }

        protected override void deserialize(iStream payload)
        {
            Start = payload.ToBool();
            Drive = payload.ToString();
            ProfileIds = payload.ToInt64Array();
        }
    }
    /// <summary>
    /// Two int32 counters followed by the folder name; nothing here checks that CurrentFolder stays
    /// within TotalFolders.
    /// </summary>
    public class ClientDiskTransferTotalProgress : IMessage
    {
        public int TotalFolders;
        public int CurrentFolder;
        public string Folder;

        public ClientDiskTransferTotalProgress()
        {
            MsgType = IMsgType.ClientDiskTransferTotalProgress; //674
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(TotalFolders);
            payload.Add(CurrentFolder);
            payload.Add(Folder);
        }

        protected override void deserialize(iStream payload)
        {
            TotalFolders = payload.ToInt32();
            CurrentFolder = payload.ToInt32();
            Folder = payload.ToString();
        }
    }
    /// <summary>
    /// ProgressState is a plain int32 with no enum attached in this code, so its values are fixed
    /// only by convention between sender and receiver.
    /// </summary>
    public class ClientDiskTransferFolderProgress : IMessage
    {
        public string Message;
        public int ProgressState;

        public ClientDiskTransferFolderProgress()
        {
            MsgType = IMsgType.ClientDiskTransferFolderProgress; //671
        }
        protected override void serialize(iStream payload)
        {
            payload.Add(Message);
            payload.Add(ProgressState);
        }
        protected override void deserialize(iStream payload)
        {
            Message = payload.ToString();
            ProgressState = payload.ToInt32();
        }
    }
    /// <summary>
    /// Uses the same two-int64 layout as ClientDiskTransferFilesTotals, so only MsgType tells a
    /// progress update apart from a totals message.
    /// </summary>
    public class ClientDiskTransferFilesProgress : IMessage
    {
        public long NumFiles;
        public long TotalBytes;

        public ClientDiskTransferFilesProgress()
        {
            MsgType = IMsgType.ClientDiskTransferFilesProgress; //673
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(NumFiles);
            payload.Add(TotalBytes);
        }

        protected override void deserialize(iStream payload)
        {
            NumFiles = payload.ToInt64();
            TotalBytes = payload.ToInt64();
        }
    }
    /// <summary>
    /// Same NumFiles then TotalBytes order as the progress message, both as int64.
    /// </summary>
    public class ClientDiskTransferFilesTotals: IMessage
    {
        public long NumFiles;
        public long TotalBytes;

        public ClientDiskTransferFilesTotals()
        {
            MsgType = IMsgType.ClientDiskTransferFilesTotals; //672
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(NumFiles);
            payload.Add(TotalBytes);
        }

        protected override void deserialize(iStream payload)
        {
            NumFiles = payload.ToInt64();
            TotalBytes = payload.ToInt64();
        }
    }
    
    /// <summary>
    /// Path then Message, both strings.
    /// </summary>
    public class ClientDiskTransferError: IMessage
    {
        public string Path;
        public string Message;

        public ClientDiskTransferError()
        {
            MsgType = IMsgType.ClientDiskTransferError; //675
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Path);
            payload.Add(Message);
        }

        protected override void deserialize(iStream payload)
        {
            Path = payload.ToString();
            Message = payload.ToString();
        }
    }
    /// <summary>
    /// Carries only the int64 id of the profile whose status is asked for.
    /// </summary>
    public class ClientGetProfileSyncStatus : IMessage
    {
        public long ProfileId;

        public ClientGetProfileSyncStatus()
        {
            MsgType = IMsgType.ClientGetProfileSyncStatus;
        }
        protected override void serialize(iStream payload)
        {
            payload.Add(ProfileId);
        }
        protected override void deserialize(iStream payload)
        {
            ProfileId = payload.ToInt64();
        }
    }
    public class ClientProfileSyncStatus : IMessage
    {
        /// <summary>
        /// The reply's ProfileId lets a receiver match this status to the profile it asked about.
        /// </summary>
        public long ProfileId;
        /// <summary>
        /// Defaults mean an unsent status reads as idle with zero totals.
        /// </summary>
        public bool Syncing = false;
        public string BasePath;
        public long TotalData = 0;
        public long ProcessedData = 0;
        public long TotalFiles = 0;
        public EnumLogType MessageType;
        public string Message;

        public ClientProfileSyncStatus()
        {
            MsgType = IMsgType.ClientProfileSyncStatus;
        }
        protected override void serialize(iStream payload)
        {
            payload.Add(ProfileId);
            payload.Add(Syncing);
            payload.Add(BasePath);
            payload.Add(TotalData);
            payload.Add(ProcessedData);
            payload.Add(TotalFiles);
            // The enum is sent as its int value, so renumbering EnumLogType changes the wire
            // meaning.
            payload.Add((int)MessageType);
            payload.Add(Message);
        }
        protected override void deserialize(iStream payload)
        {
            ProfileId = payload.ToInt64();
            Syncing = payload.ToBool();
            BasePath = payload.ToString();
            TotalData = payload.ToInt64();
            ProcessedData = payload.ToInt64();
            TotalFiles = payload.ToInt64();
            // Casting the int back does not check that it names a defined EnumLogType member, so
            // an unknown number gives an unnamed enum value instead of failing.
            MessageType = (EnumLogType)payload.ToInt32();
            Message = payload.ToString();
        }
    }

    /// <summary>
    /// Empty overrides mean this request carries no payload at all.
    /// </summary>
    public class ClientGetServiceInfo: IMessage
    {
        public ClientGetServiceInfo()
        {
            MsgType = IMsgType.ClientGetServiceInfo; //680
        }
        protected override void serialize(iStream payload)
        {
            
        }

        protected override void deserialize(iStream payload)
        {
            
        }
    }
    /// <summary>
    /// Wire order is LocalSystemUser, UserName, Password, DoRestart, DoDisable, mixing bools and
    /// strings, so the two overrides must keep the same types in the same positions.
    /// </summary>
    public class ClientRetServiceInfo : IMessage
    {
        public bool LocalSystemUser;
        public string UserName;
        public string Password;
        public bool DoRestart;
        public bool DoDisable;

        public ClientRetServiceInfo()
        {
            MsgType = IMsgType.ClientRetServiceInfo; //681
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(LocalSystemUser);
            payload.Add(UserName);
            payload.Add(Password);
            payload.Add(DoRestart);
            payload.Add(DoDisable);
        }

        protected override void deserialize(iStream payload)
        {
            LocalSystemUser = payload.ToBool();
            UserName = payload.ToString();
            Password = payload.ToString();
            DoRestart = payload.ToBool();
            DoDisable = payload.ToBool();
        }
    }
    /// <summary>
    /// Sends only the int64 id of the profile whose sync button was clicked.
    /// </summary>
    public class ClientSyncButtonClicked : IMessage
    {
        public long ProfileId;

        public ClientSyncButtonClicked()
        {
            MsgType = IMsgType.ClientSyncButtonClicked;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(ProfileId);
        }

        protected override void deserialize(iStream payload)
        {
            ProfileId = payload.ToInt64();
        }
    }
}
