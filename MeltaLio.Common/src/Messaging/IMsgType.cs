/*
 * Lists the numeric message types used with the combined-type header, grouped by hundreds: 1xx
 * general web and session traffic, 2xx cluster operations, 3xx organisations, 4xx machines, 5xx
 * users, 6xx client service traffic and 7xx ClientEx commands, with 8xx and 9xx holding a few
 * others. Most requests and replies sit on consecutive numbers, a Get or Set followed by its Ret
 * or Ack. Every value is below 1000, so a version can be packed above it; IMsgTransport and
 * SMsgTransport split the stored ushort by dividing by 1000.
 */
using System;

namespace MeltaLio.Common.Messaging {
    // Msg type are fruther split into version number stored in first 3 digit, and "real" message type in the last 3 digits.
    // To convert from first message type reference on wire to the type defined here, do following: type % 1000
    public class IMsgType {
        /// <summary>
        /// Zero doubles as the not-yet-parsed marker in the transport classes, whose cacheMembers
        /// re-reads the header whenever the cached type is 0, so a message really typed Null is
        /// parsed again on every access.
        /// </summary>
        public const ushort Null = 0;

        /// <summary>
        /// Being const, each value is copied at build time into every assembly that uses it, so
        /// renumbering an entry takes effect elsewhere only after those assemblies are rebuilt.
        /// </summary>
        public const ushort ClientServiceQuery = 20;

        /// <summary>
        /// Ping takes 99, just below the 100 block that the rest of the General group uses.
        /// </summary>
        public const ushort GeneralWebPing = 99;
        public const ushort GeneralSessionCode = 100;
        public const ushort GeneralWebLogin = 101;
        public const ushort GeneralSystemError = 102;
        /// <summary>
        /// From 112 on, requests and replies come in consecutive pairs; 116 is unused and 117
        /// stands alone.
        /// </summary>
        public const ushort GeneralViewRequest = 110;
        public const ushort GeneralLogItem = 111;
        public const ushort GeneralGetDataPlans = 112;
        public const ushort GeneralRetDataPlans = 113;
        public const ushort GeneralGetAdmins = 114;
        public const ushort GeneralRetWebUsers = 115;
        public const ushort GeneralWebUserDetails = 117;
        public const ushort GeneralGetWebRoles = 118;
        public const ushort GeneralRetWebRoles = 119;
        public const ushort GeneralGetResellerPlans = 120;
        public const ushort GeneralRetResellerPlans = 121;

        /// <summary>
        /// These are cluster operations; a request and its reply usually differ by one, as in
        /// 206/207 and 212/213.
        /// </summary>
        public const ushort ClusterRunTest = 201;
        public const ushort ClusterTestResult = 202;
        public const ushort ClusterRunMigration = 203;
        public const ushort ClusterStoreSummary = 204;
        public const ushort ClusterSyncSummary = 205;
        public const ushort ClusterGetLogs = 206;
        public const ushort ClusterRetLogs = 207;
        public const ushort ClusterGetStore = 210;
        public const ushort ClusterRetStore = 211;
        public const ushort ClusterGetPerfCounters = 212;
        public const ushort ClusterRetPerfCounters = 213;
        public const ushort ClusterPerfData = 214;
        public const ushort ClusterSendDirectSql = 215;
        public const ushort ClusterRetnDirectSql = 216;

        /// <summary>
        /// The 220s hold DNS record requests and the 230s hold seed-machine control and progress.
        /// </summary>
        public const ushort ClusterGetDnsRecords = 220;
        public const ushort ClusterRetDnsRecords = 221;
        public const ushort ClusterGetDnsRecord = 222;
        public const ushort ClusterRetDnsRecord = 223;
        public const ushort ClusterDelDnsRecord = 224;
        public const ushort ClusterSeedGetMachines = 230;
        public const ushort ClusterSeedRetMachines = 231;
        public const ushort ClusterSeedSetAction = 232;
        public const ushort ClusterSeedRetAction = 233;
        public const ushort ClusterSeedProgress = 234;
        public const ushort ClusterSeedAllProgress = 235;

        /// <summary>
        /// Organisation requests and replies occupy 301 to 306, and 305 and 306 have no reply
        /// value.
        /// </summary>
        public const ushort OrgGetSummaryList = 301;
        public const ushort OrgRetSummaryList = 302;
        public const ushort OrgGetDetails = 303;
        public const ushort OrgRetDetails = 304;
        public const ushort OrgDelete = 305;
        public const ushort OrgAssociateMachines = 306;

        /// <summary>
        /// Machine messages fill 401 to 469 almost without gaps; 415 and 416 are unused, so 413/414
        /// is followed directly by 417/418.
        /// </summary>
        public const ushort MachineSetNew = 401;
        public const ushort MachineRetNew = 402;
        public const ushort MachineAthenticate = 403;
        public const ushort MachineAthenticateAck = 404;
        public const ushort MachineSetDetails = 405;
        public const ushort MachineHardware = 406;
        public const ushort MachineHardwareUpdate = 407;
        public const ushort MachineRetUnassignedMachines = 408;
        public const ushort MachineGetSummaryList = 409;
        public const ushort MachineRetSummaryList = 410;
        public const ushort MachineGetSummary = 411;
        public const ushort MachineRetSummary = 412;
        public const ushort MachineGetLogs = 413;
        public const ushort MachineRetLogs = 414;
        public const ushort MachineGetProfile = 417;
        public const ushort MachineRetProfile = 418;
        public const ushort MachineGetProfileStatus = 419;
        public const ushort MachineRetProfileStatus = 420;
        public const ushort MachineDeleteProfile = 421;
        /// <summary>
        /// From 422 to 439, every request is even and its reply is the next odd number.
        /// </summary>
        public const ushort MachineGetOptions = 422;
        public const ushort MachineRetOptions = 423;
        public const ushort MachineCheckClientUpdate = 424;
        public const ushort MachineRetClientUpdate = 425;
        public const ushort MachineGetConfig = 426;
        public const ushort MachineRetConfig = 427;
        public const ushort MachineGetProfileTimelines = 428;
        public const ushort MachineRetProfileTimelines = 429;
        public const ushort MachineGetSyncSpans = 430;
        public const ushort MachineRetSyncSpans = 431;
        public const ushort MachineGetStats = 432;
        public const ushort MachineRetStats = 433;
        public const ushort MachineGetMachineData = 434;
        public const ushort MachineRetMachineData = 435;
        public const ushort MachineGetProfileWebSummarys = 436;
        public const ushort MachineRetProfileWebSummarys = 437;
        public const ushort MachineGetServiceActivity = 438;
        public const ushort MachineRetServiceActivity = 439;
        /// <summary>
        /// 440 and 441 have no reply partner of their own; 442 answers the delete.
        /// </summary>
        public const ushort MachineSetUpdate = 440;
        public const ushort MachineSetDelete = 441;
        public const ushort MachineRetDelete = 442;
        public const ushort MachineGetLicence = 443;
        public const ushort MachineRetLicence = 444;
        public const ushort MachineWatchdogLog = 445;
        public const ushort MachineAthenticateSync = 446;
        public const ushort MachineUninstall = 447;
        public const ushort MachineGetServiceConfig = 448;
        public const ushort MachineRetServiceConfig = 449;
        /// <summary>
        /// 450 to 467 continue as request and acknowledgement pairs, each reply being the request
        /// plus one.
        /// </summary>
        public const ushort MachineGetItemsData = 450;
        public const ushort MachineRetItemsData = 451;
        public const ushort MachineItemDelete = 452;
        public const ushort MachineItemDeleteAck = 453;
        public const ushort MachineItemRename = 454;
        public const ushort MachineItemRenameAck = 455;
        public const ushort MachineItemNew = 456;
        public const ushort MachineItemNewAck = 457;
        public const ushort MachineItemMove = 458;
        public const ushort MachineItemMoveAck = 459;
        public const ushort MachineItemRollbackStart = 460;
        public const ushort MachineItemRollbackStartAck = 461;
        public const ushort MachineItemGetRollbackProgress = 462;
        public const ushort MachineItemRetRollbackProgress = 463;
        public const ushort MachineSyncStart = 464;
        public const ushort MachineSyncStartAck = 465;
        public const ushort MachineSyncStop = 466;
        public const ushort MachineSyncStopAck = 467;
        /// <summary>
        /// 468 and 469 have no paired reply value here.
        /// </summary>
        public const ushort MachineRestoreStart = 468;
        public const ushort MachineLoginToAnotherNode = 469;

        /// <summary>
        /// Keep-alive takes the last slot of the 4xx block, leaving 470 to 498 free.
        /// </summary>
        public const ushort MachineKeepAlive = 499;

        /// <summary>
        /// User messages use 501 to 509; 507 is a delete with no reply value.
        /// </summary>
        public const ushort UserGetWebUser = 501;
        public const ushort UserRetWebUser = 502;
        public const ushort UserGetOrgs = 503;
        public const ushort UserRetOrgs = 504;
        public const ushort UserGetWebUsersList = 505;
        public const ushort UserRetWebUsersList = 506;
        public const ushort UserDelWebUser = 507;
        public const ushort UserGetResellerStats = 508;
        public const ushort UserRetResellerStats = 509;

        /// <summary>
        /// Client service values jump in tens (610, 640, 650, 660, 670, 680) to start subgroups.
        /// </summary>
        public const ushort ClientGetServiceStatus = 601;
        public const ushort ClientRetServiceStatus = 602;
        public const ushort ClientUpdMachineSummary = 603;
        public const ushort ClientGetAccount = 610;
        public const ushort ClientRetAccount = 611;
        public const ushort ClientEventSummaryChanged = 640;
        public const ushort ClientProfileSyncStatus = 650;
        public const ushort ClientGetProfileSyncStatus = 651;
        public const ushort ClientSyncButtonClicked = 660;
        /// <summary>
        /// The disk transfer subgroup, 670 to 675, carries start, progress, totals and error
        /// notices.
        /// </summary>
        public const ushort ClientDiskTransferStart = 670;
        public const ushort ClientDiskTransferFolderProgress = 671;
        public const ushort ClientDiskTransferFilesTotals = 672;
        public const ushort ClientDiskTransferFilesProgress = 673;
        public const ushort ClientDiskTransferTotalProgress = 674;
        public const ushort ClientDiskTransferError = 675;
        public const ushort ClientGetServiceInfo = 680;
        public const ushort ClientRetServiceInfo = 681;
        public const ushort ClientGetEventLogs = 682;
        public const ushort ClientRetEventLogs = 683;
        public const ushort ClientGetFolders = 684;
        public const ushort ClientRetFolders = 685;
        /// <summary>
        /// 686 and 687 test storage settings, and 688 to 693 pair Get and Ret for log download,
        /// compression and progress.
        /// </summary>
        public const ushort ClientTestSMBStorageSettings = 686;
        public const ushort ClientRetTestResultSMBStorageSettings = 687;
        public const ushort ClientGetDownloadZalrovelLogs = 688;
        public const ushort ClientRetDownloadZalrovelLogs = 689;
        public const ushort ClientGetCompressZalrovelLogs = 690;
        public const ushort ClientRetCompressZalrovelLogs = 691;
        public const ushort ClientGetProgressZalrovelLogs = 692;
        public const ushort ClientRetProgressZalrovelLogs = 693;

        /// <summary>
        /// ClientEx values start at 700; the processing queue uses the 720s and the check
        /// operations use the 730s.
        /// </summary>
        public const ushort ClientExShutdown = 700;
        public const ushort ClientExUtilCommand = 701;
        public const ushort ClientExLog = 702;
        public const ushort ClientExScan = 703;
        public const ushort ClientExChangeNotify = 704;
        public const ushort ClientExServiceConfig = 705;
        public const ushort ClientExScanDone = 706;

        public const ushort ClientExProcessing_GetNextQueueItems = 720;
        public const ushort ClientExProcessing_GetFullItem = 721;
        public const ushort ClientExProcessing_RetFullItem = 722;
        public const ushort ClientExProcessing_UpdateItem = 723;
        public const ushort ClientExProcessing_DeleteItem = 724;

        public const ushort ClientExCheck_GetItemCount = 730;
        public const ushort ClientExCheck_GetTotalMd5 = 731;
        public const ushort ClientExCheck_CreateCopy = 732;
        public const ushort ClientExCheck_RemoveUnchecked = 733;
        public const ushort ClientExCheck_ItemMd5 = 734;

        /// <summary>
        /// Obsolete entries still hold their numbers; C# warns at every use, which keeps new code
        /// off them while leaving the values reserved.
        /// </summary>
        [Obsolete]
        public const ushort InvGetOrgsList = 801;
        [Obsolete]
        public const ushort InvRetOrgsList = 802;
        /// <summary>
        /// These two Machine-named types sit in the 8xx block rather than in 4xx.
        /// </summary>
        public const ushort MachineGetExchangeUtil = 803;
        public const ushort MachineRetExchangeUtil = 804;

        /// <summary>
        /// 900 is obsolete, and 901 is the current notification type.
        /// </summary>
        [Obsolete]
        public const ushort MachineUpdateNotification = 900;
        public const ushort MachineNotification = 901;
    }
}
