namespace MeltaLio.Common.Machine.Enums
{
    /// <summary>
    /// Used to alter the way a sync runs / what its concurrent thread load will be on
    /// a system.
    /// </summary>
    public enum EnumSyncResourceLevel
    {
        /// <summary>
        /// Default setting
        /// </summary>
        Default = 0,
        /// <summary>
        /// 2 Concurrent tasks / stream light ( 50 items ).  If the thread is in
        /// some activity and wants to manage system resources, it will yield to the system
        /// thread scheduler every second so that high CPU usage tasks can free up resources
        /// to other tasks.  This will dramatically reduce the system resource usage / tasks
        /// that can be completed however.
        /// </summary>
        Low = 1,
        /// <summary>
        /// 6 Concurrent tasks / stream light ( 100 items )
        /// </summary>
        Medium = 2,
        /// <summary>
        /// 14 concurrent tasks / stream light ( 150 items )
        /// </summary>
        High = 3
    }
}
