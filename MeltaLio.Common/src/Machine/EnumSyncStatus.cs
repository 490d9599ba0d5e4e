namespace MeltaLio.Common.Machine
{
    /// <summary>
    /// The current status of the item being returned.  This will be based on the
    /// last result of the job ran.
    /// </summary>
    public enum EnumSyncStatus
    {
        /// <summary>
        /// There is no sync status, this is default.
        /// </summary>
        Nothing = 0x00,
        /// <summary>
        /// Last sync, was a success.
        /// </summary>
        Success = 0x01,
        /// <summary>
        /// There is a sync in progress.
        /// </summary>
        Syncing = 0x02,
        /// <summary>
        /// Last sync had warnings, cloud users may not have received these messages.
        /// </summary>
        Warning = 0x03,
        /// <summary>
        /// Last sync was exhausted.
        /// </summary>
        TrafficLimit = 0x04,
        /// <summary>
        /// Last sync failed to connect
        /// </summary>
        ConnectionError = 0x05,
        /// <summary>
        /// Last sync terminated because of a error.
        /// </summary>
        Error = 0x06,
        /// <summary>
        /// The sync has not ran yet.
        /// </summary>
        NotRun = 0x07,

        /// <summary>
        /// Internal to mark that the item is locked in the UI.
        /// </summary>
        ToDo = 0x64,
        ToDoPlusSuccess = 0x65,
        ToDoPlusWarning = 0x67,
        ToDoPlusTrafficLimit = 0x68,
        ToDoPlusConnError = 0x69,
        ToDoPlusError = 0x6A,

        /// <summary>
        /// 0x3E8 is 1000, which keeps schedule states apart from the sync results.
        /// </summary>
        ScheduleEnable = 0x3E8,
        ScheduleDisable = 0x3E9,
    }
}
