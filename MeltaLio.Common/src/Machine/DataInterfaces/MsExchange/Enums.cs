using System;

namespace MeltaLio.Common.Machine.DataInterfaces.MsExchange
{
    /// <summary>
    /// Type of node stored in the cache file.
    /// </summary>
    public enum EnumCacheItemType : byte
    {
        /// <summary>
        /// Exchange Server.
        /// </summary>
        Server = 0x01,
        /// <summary>
        /// Exchange User
        /// </summary>
        User = 0x02,
        /// <summary>
        /// Exchange information store.
        /// </summary>
        Store = 0x03,
        /// <summary>
        /// Groups exchange items into a folder, outlook folder does not exist at this level.
        /// The internal folder classification is how we group messages for sync jobs.
        /// </summary>
        Folder = 0x04,
        /// <summary>
        /// Single message / exchange object
        /// </summary>
        Item = 0x05
    }


    /// <summary>
    /// Cache process operational completion.  On exit, this will determine how
    /// a user interprets the success / errors in their UI / log.
    /// </summary>
    public enum EnumExSyncStatus : byte
    {
        /// <summary>
        /// Currently scanning, this is the default value.  If this is never set,
        /// Then we have terminated early.
        /// </summary>
        Scanning = 0,
        /// <summary>
        /// Scan has completed, Everything went well.
        /// </summary>
        ScanDone,
        /// <summary>
        /// Scan has completed, with check errors
        /// </summary>
        CheckOk,
        /// <summary>
        /// Failed, but atleast we tried
        /// </summary>
        CheckFail,
    }

    /// <summary>
    /// Quick bitwise flags for figuring out the state a action is in (IE File has been selected for this
    /// Change).
    /// </summary>
    [Flags]
    public enum EnumQueueAction : ushort
    {
        /// <summary>
        /// Flag bits can be combined. 0x0004 is not defined, so Delete is 0x0008.
        /// </summary>
        None = 0x0000,
        New /* add   */ = 0x0001,
        Modify /* modify   */ = 0x0002,
        Delete /* delete */ = 0x0008
    }
}
