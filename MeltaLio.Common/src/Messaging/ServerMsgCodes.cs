namespace MeltaLio.Common.Messaging {
    /// <summary>
    /// Codes of the server link that the client API switches on, under the names it uses.
    /// </summary>
    public static class TypeOfMessage {
        public const ushort MachineUpdateNotification = IMsgType.MachineNotification;
        public const ushort MachineRetServiceConfig = IMsgType.MachineRetServiceConfig;
        public const ushort MachineRetSummary = IMsgType.MachineRetSummary;
        public const ushort MachineRetMachineLicence = IMsgType.MachineRetLicence;
        // The server's orders that the service itself handles (WindowsService.xdsIMsgCallback).
        public const ushort OnDemandBackup = IMsgType.MachineSyncStart;
        public const ushort ServiceStatus = IMsgType.MachineRestoreStart;
        public const ushort GetServiceStatus = IMsgType.ClientGetServiceInfo;
        public const ushort GetServiceConfiguration = IMsgType.ClientRetServiceInfo;
        public const ushort ClientGetEventLogs = IMsgType.ClientGetEventLogs;
        public const ushort ClientGetFolders = IMsgType.ClientGetFolders;
        public const ushort ClientTestSMBStorageSettings = IMsgType.ClientTestSMBStorageSettings;
        public const ushort ClientGetDownloadZalrovelLogs = IMsgType.ClientGetDownloadZalrovelLogs;
        public const ushort ClientGetCompressZalrovelLogs = IMsgType.ClientGetCompressZalrovelLogs;
        public const ushort ClientGetProgressZalrovelLogs = IMsgType.ClientGetProgressZalrovelLogs;
        // MachineNotification.NotifyType values: the licence or the service config has changed.
        public const ushort MachineUpdateLicence = IMsgType.MachineRetLicence;
        public const ushort MachineUpdateServiceConfig = IMsgType.MachineRetServiceConfig;
    }

    /// <summary>
    /// Messages the connection handles before anyone else sees them.
    /// </summary>
    public enum ServerMsgType {
        MTPasscode = IMsgType.GeneralSessionCode,
        MTAuthenticateAck = IMsgType.MachineAthenticateAck,
        MTMachineLoginToAnotherNode = IMsgType.MachineLoginToAnotherNode,
        /// <summary>
        /// The server leaves the connection; the client drops the message.
        /// </summary>
        MTServerLeaveReq = 470,
    }
}
