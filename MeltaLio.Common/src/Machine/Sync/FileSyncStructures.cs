/*
 * Mutable field holders for sync: a buffer window over a file, one checksum entry per block, and a
 * set of entries with its block geometry.
 */
namespace MeltaLio.Common.Machine.Sync
{
    public class FileSyncStructures
    {
        public class MapStruct
        {
            public long file_size = 0;
            public long p_offset = 0;
            public long p_fd_offset = 0;
            public byte[] p;
            public int p_size = 0;
            public int p_len = 0;
            public int def_window_size;
            public int fd;
            /// <summary>
            /// Starts at zero, like the offsets and lengths above.
            /// </summary>
            public int status = 0;
        }

        public class SumBuf
        {
            public long offset;
            public int len;
            /// <summary>
            /// Same uint type that Checksum.GetChecksum1 returns.
            /// </summary>
            public uint sum1;
            public int chain;
            public int flags;
            /// <summary>
            /// Byte-array digest, matching the type that Checksum.GetChecksum2 returns.
            /// </summary>
            public byte[] sum2;
        }

        public class SumStruct
        {
            public long flength;
            public SumBuf[] sums;
            /// <summary>
            /// This count is a long, while the sums array is indexed by int.
            /// </summary>
            public long count;
            public int blength;
            public int remainder;
            public int s2length;
        }
    }
}
