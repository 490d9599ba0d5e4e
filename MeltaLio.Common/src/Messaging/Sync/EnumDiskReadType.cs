using System;

namespace MeltaLio.Common.Messaging.Sync
{
    /// <summary>
    /// Read mode.  See the normal, and ShadowCopy class for more information.
    /// </summary>
    [Serializable]
    public enum EnumDiskReadType
    {
        /// <summary>
        /// Just do a read / read write operation against the file we were given.
        /// </summary>
        Normal,

        /// <summary>
        /// Make a copy of the item being copied with out reference, and open the file then.
        /// This will only work against a system file, and not a log file or some file
        /// being deliberately locked open.  This WILL copy any remaining open file handles
        /// OF THE ORIGINAL file.
        /// </summary>
        ExternalCopy,

        /// <summary>
        /// Figure out the volume this file is located on and take a vss copy of the file in question.
        /// This will copy db files and remaining file handles open.
        /// This method is experimental at best
        /// </summary>
        ShaddowCopy
    }
}
