namespace MeltaLio.Common.Machine
{
    /// <summary>
    /// Why the sync aborted / stopped.
    /// </summary>
    public enum ESyncAborted
    {
        /// <summary>
        /// NotAborted is 0, so a default value means the sync was not aborted.
        /// </summary>
        NotAborted,
        TimeOut,
        Aborted,
        ByException,
        Offline,
        SyncNotExists,
        SyncInProgreessAtThatLocation
    }
}
