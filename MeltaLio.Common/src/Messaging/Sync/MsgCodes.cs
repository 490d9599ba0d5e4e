namespace MeltaLio.Common.Messaging.Sync {
    /// <summary>
    /// Stream (SMessage) codes under the names the file backup controller uses.
    /// </summary>
    public static class MsgTypes {
        public const ushort MasterQueryFolderStructure = EnumMsgType.SyncGo;
        public const ushort MasterFileSend = EnumMsgType.SyncSendFile;
        public const ushort MasterSendChecksumHeader = EnumMsgType.SyncChecksumHeader;
        public const ushort MasterSendChecksums = EnumMsgType.SyncChecksumsSet;
        public const ushort MasterFileSendS3 = EnumMsgType.SyncS3UploadFileByClient;
        public const ushort MasterFolderSendS3 = EnumMsgType.SyncS3UploadFilePackageByClient;
        public const ushort MasterFileSendS3InChunks = EnumMsgType.SyncS3UploadFileInChunks;
        public const ushort MasterFolderSendS3InChunks = EnumMsgType.SyncS3UploadFilePackageInChunks;
        public const ushort MasterS3UploadChunksModified = EnumMsgType.SyncS3UploadChunksModified;
        public const ushort MasterFileSendS3DeleteFile = EnumMsgType.SyncS3DeleteFileByClient;
    }

    /// <summary>
    /// Stream codes under the names the backup file worker uses.
    /// </summary>
    public static class MsgType {
        public const ushort SendFile = EnumMsgType.SyncSendFile;
        public const ushort ChecksumHeader = EnumMsgType.SyncChecksumHeader;
        public const ushort ChecksumSet = EnumMsgType.SyncChecksumsSet;
        public const ushort SkipFile = EnumMsgType.SyncSkipFile;
        public const ushort S3UploadFileByClient = EnumMsgType.SyncS3UploadFileByClient;
        public const ushort S3UploadFilePackageByClient = EnumMsgType.SyncS3UploadFilePackageByClient;
        public const ushort S3UploadFileInChunks = EnumMsgType.SyncS3UploadFileInChunks;
        public const ushort S3UploadFilePackageInChunks = EnumMsgType.SyncS3UploadFilePackageInChunks;
        public const ushort S3UploadChunksModified = EnumMsgType.SyncS3UploadChunksModified;
        public const ushort S3DeleteFileByClient = EnumMsgType.SyncS3DeleteFileByClient;
    }

    /// <summary>
    /// Stream codes under the names the restore file worker uses.
    /// </summary>
    public static class SyncMsgConst {
        public const ushort RestoreFileInit = EnumMsgType.RestoreFileInit;
        public const ushort SyncFilePackage = EnumMsgType.SyncFilePackage;
        public const ushort SyncPatchPackage = EnumMsgType.SyncPatchPackage;
        public const ushort SyncFileMD5 = EnumMsgType.SyncFileMD5;
        public const ushort SkipFile = EnumMsgType.SyncSkipFile;
        public const ushort RestoreFromS3ByClient = EnumMsgType.RestoreFromS3ByClient;
        public const ushort RestoreFromS3InChunks = EnumMsgType.RestoreFromS3InChunks;
    }

    /// <summary>
    /// Codes under the names the Exchange side uses: the helper's pipe messages (IMsg family)
    /// and the stream codes of an Exchange sync.
    /// </summary>
    public static class MsgDefines {
        public const ushort TypeClientMsExchangeStatus = IMsgType.ClientExLog;
        public const ushort TypeClientMsExchangeQueueChanged = IMsgType.ClientExChangeNotify;
        public const ushort TypeClientMsExchangeScannedFirst = IMsgType.ClientExScanDone;
        public const ushort TypeMeltaLioSync = EnumMsgType.SyncGo;
        public const ushort TypeXsdGetExchangeObjHeader = EnumMsgType.GetExchangeObjHeader;
        public const ushort TypeXsdExchangeMasterCheck = EnumMsgType.ExchangeMasterCheck;
        public const ushort TypeXsdRetExchangeCheck = EnumMsgType.RetExchangeChecks;
    }
}
