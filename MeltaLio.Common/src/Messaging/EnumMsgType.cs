/*
 * Gathers the ushort message codes under one set of names. The first group only renames IMsgType
 * constants, so its values follow IMsgType. The second and third groups fix stream codes as
 * literal numbers. Because every value is const, it is copied into calling code at compile time,
 * so a change here reaches other assemblies only once they are rebuilt.
 */
namespace MeltaLio.Common.Messaging {
    /// <summary>
    /// Message codes under the names the message classes use. IMsg-family names point at their
    /// IMsgType code; stream (SMessage) codes are the ones the sync message classes carry. The
    /// stream codes that no message class carries (SyncStart ... SyncInitFail) are set here, once.
    /// </summary>
    public static class EnumMsgType {
        // IMsg family
        public const ushort WebPing = IMsgType.GeneralWebPing;
        /// <summary>
        /// These codes become IMessage.MsgType. IMessage.Serialize packs it as
        /// MsgVersion*1000+MsgType in one ushort, and Deserialize splits that by dividing by 1000.
        /// For example, version 1 and type 412 travel as 1412 and come back as 1 and 412, so a code
        /// of 1000 or more would be read back as a higher version and a smaller type.
        /// </summary>
        public const ushort SessionCode = IMsgType.GeneralSessionCode;
        public const ushort SystemError = IMsgType.GeneralSystemError;
        public const ushort ClientLog = IMsgType.GeneralLogItem;
        /// <summary>
        /// Several names here differ from the IMsgType name they point at, such as RunClusterTest
        /// for ClusterRunTest, so trace a code by the constant it refers to, not by its name.
        /// </summary>
        public const ushort RunClusterTest = IMsgType.ClusterRunTest;
        public const ushort ClusterTestResults = IMsgType.ClusterTestResult;
        public const ushort ClusterRunMigrate = IMsgType.ClusterRunMigration;
        public const ushort ClusterStoreSummary = IMsgType.ClusterStoreSummary;
        public const ushort ClusterSyncSummary = IMsgType.ClusterSyncSummary;
        /// <summary>
        /// The msg-prefixed names stand as they are; renaming any of them changes every caller that
        /// uses it.
        /// </summary>
        public const ushort msgClusterGetLogs = IMsgType.ClusterGetLogs;
        public const ushort msgClusterRetLogs = IMsgType.ClusterRetLogs;
        public const ushort ClusterGetStore = IMsgType.ClusterGetStore;
        public const ushort ClusterRetStore = IMsgType.ClusterRetStore;
        public const ushort ClusterGetPerfCounters = IMsgType.ClusterGetPerfCounters;
        public const ushort ClusterRetPerfCounters = IMsgType.ClusterRetPerfCounters;
        /// <summary>
        /// ClusterPerfCounters points at ClusterPerfData, which is a different code from
        /// ClusterRetPerfCounters just above it.
        /// </summary>
        public const ushort ClusterPerfCounters = IMsgType.ClusterPerfData;
        public const ushort ClusterSendDirectSql = IMsgType.ClusterSendDirectSql;
        public const ushort ClusterRetnDirectSql = IMsgType.ClusterRetnDirectSql;
        public const ushort msgClusterGetDnsRecords = IMsgType.ClusterGetDnsRecords;
        public const ushort msgClusterRetDnsRecords = IMsgType.ClusterRetDnsRecords;
        public const ushort msgClusterGetDnsRecord = IMsgType.ClusterGetDnsRecord;
        public const ushort msgClusterRetDnsRecord = IMsgType.ClusterRetDnsRecord;
        public const ushort msgClusterDelDnsRecord = IMsgType.ClusterDelDnsRecord;
        public const ushort msgClusterSeedGetMachines = IMsgType.ClusterSeedGetMachines;
        public const ushort msgClusterSeedRetMachines = IMsgType.ClusterSeedRetMachines;
        public const ushort msgClusterSeedSetAction = IMsgType.ClusterSeedSetAction;
        public const ushort msgClusterSeedRetAction = IMsgType.ClusterSeedRetAction;
        public const ushort msgClusterSeedProgress = IMsgType.ClusterSeedProgress;
        public const ushort msgClusterSeedAllProgress = IMsgType.ClusterSeedAllProgress;
        public const ushort msgMachineSetNew = IMsgType.MachineSetNew;
        public const ushort msgMachineRetNew = IMsgType.MachineRetNew;
        public const ushort msgMachineGetProfile = IMsgType.MachineGetProfile;
        public const ushort msgMachineGetConfig = IMsgType.MachineGetConfig;
        public const ushort msgMachineRetConfig = IMsgType.MachineRetConfig;
        public const ushort msgMachineGetProfileTimelines = IMsgType.MachineGetProfileTimelines;
        public const ushort msgMachineRetProfileTimelines = IMsgType.MachineRetProfileTimelines;
        public const ushort msgMachineGetSyncSpans = IMsgType.MachineGetSyncSpans;
        public const ushort msgMachineRetSyncSpans = IMsgType.MachineRetSyncSpans;
        public const ushort msgMachineGetProfileWebSummarys = IMsgType.MachineGetProfileWebSummarys;
        public const ushort msgMachineRetProfileWebSummarys = IMsgType.MachineRetProfileWebSummarys;
        public const ushort msgMachineGetServiceConfig = IMsgType.MachineGetServiceConfig;
        public const ushort msgMachineRetServiceConfig = IMsgType.MachineRetServiceConfig;
        /// <summary>
        /// The client org codes map onto the User entries of IMsgType.
        /// </summary>
        public const ushort ClientGetOrgs = IMsgType.UserGetOrgs;
        public const ushort ClientRetOrgs = IMsgType.UserRetOrgs;
        public const ushort msgMachineGetExchangeUtil = IMsgType.MachineGetExchangeUtil;
        public const ushort msgMachineRetExchangeUtil = IMsgType.MachineRetExchangeUtil;

        // Stream family (SMessage), carried by the classes in Messaging/Sync
        public const ushort SyncGo = 100;
        /// <summary>
        /// The values fall in blocks 100 to 129, 201 to 233 and 412 to 418, with gaps. A new code
        /// must not take a number already used in this group or in the group below.
        /// </summary>
        public const ushort SyncFolderStructure = 102;
        public const ushort SyncSendFile = 103;
        public const ushort RestoreFileInit = 106;
        public const ushort SyncChecksumHeader = 110;
        public const ushort SyncChecksumsSet = 111;
        public const ushort SyncFileMD5 = 113;
        public const ushort SyncS3UploadFileByClient = 116;
        public const ushort SyncS3UploadDone = 117;
        public const ushort SyncS3UploadFilePackageByClient = 118;
        /// <summary>
        /// The chunked variants use 121, 123 and 125, so 122 and 124 are not assigned in this
        /// class.
        /// </summary>
        public const ushort SyncS3UploadFileInChunks = 121;
        public const ushort SyncS3UploadFilePackageInChunks = 123;
        public const ushort SyncS3UploadChunksModified = 125;
        public const ushort SyncS3DeleteFileByClient = 129;
        public const ushort SyncSkipFile = 201;
        public const ushort SyncFolderStructureDone = 210;
        public const ushort SyncDone = 211;
        public const ushort RestoreScan = 215;
        public const ushort SyncFailed = 216;
        public const ushort RestoreFromS3ByClient = 231;
        public const ushort RestoreFromS3Done = 232;
        public const ushort RestoreFromS3InChunks = 233;
        public const ushort GetExchangeObjHeader = 412;
        public const ushort ExchangeMasterCheck = 416;
        public const ushort RetExchangeChecks = 418;

        // Stream codes no message class gives
        public const ushort SyncFilePackage = 104;
        /// <summary>
        /// These codes fill gaps in the 1xx and 2xx blocks above, so both lists share one number
        /// space; for example, 104 and 105 sit between SyncSendFile at 103 and RestoreFileInit at
        /// 106.
        /// </summary>
        public const ushort SyncPatchPackage = 105;
        public const ushort SyncMatchFinish = 107;
        public const ushort SyncExtendedInfo = 108;
        public const ushort SyncProcessedBytes = 109;
        /// <summary>
        /// Codes 202 to 207 lie between SyncSkipFile at 201 and SyncFolderStructureDone at 210.
        /// </summary>
        public const ushort SyncStart = 202;
        public const ushort SyncStartFail = 203;
        public const ushort SyncAbort = 204;
        public const ushort SyncLog = 205;
        public const ushort SyncContinue = 206;
        public const ushort SyncInitFail = 207;
    }
}
