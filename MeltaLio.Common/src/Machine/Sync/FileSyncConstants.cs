/*
 * Compile-time sizes, limits, digest lengths and flags shared by the sync code, plus two key-name
 * strings.
 */
namespace MeltaLio.Common.Machine.Sync
{
        public class FileSyncConstants
        {
            public const uint MaxPackageSize = 128000;
            public const uint SumLength = 16;
            public const uint BlockSize = 700;
            public const uint ChunkSize = 32 * 1024;
            /// <summary>
            /// 1 &lt;&lt; 16 is 65536.
            /// </summary>
            public const uint TableSize = 1 << 16;
            /// <summary>
            /// 1 &lt;&lt; 29 is 536,870,912.
            /// </summary>
            public const uint MaxBlockSize = 1 << 29;
            public const uint BlockSumBias = 10;
            /// <summary>
            /// 1 &lt;&lt; 20 is 1,048,576.
            /// </summary>
            public const uint MaxMapSize = 1 << 20;
            /// <summary>
            /// Checksum.GetChecksum1 adds this to every byte, so even zero bytes change both
            /// running sums.
            /// </summary>
            public const uint CharOffset = 5;
            public const uint MD4DigestLen = 16;
            public const uint MD5DigestLen = 16;
            /// <summary>
            /// Equals both digest lengths above; the MD5 digest from GetChecksum2 is 16 bytes.
            /// </summary>
            public const uint MAXDigestLen = 16;
            public const uint SumFlgSameOffset = 1;
            public const uint MaxChecksumBufferCount = 50;
            public const string EncryptionMethod = "Encryption_Method";
            public const string EncryptionKey = "Encryption_Key";
        }
}
