/*
 * Computes two sums over the same len bytes starting at a window's Offset in its BaseData: a fast
 * 32-bit weak sum and a 16-byte MD5 digest.
 */
namespace MeltaLio.Common.Machine.Sync
{
        public class Checksum
        {
            public static uint GetChecksum1(SyncCommon.ByteWindow buf, int len)
            {
                uint i;
                uint s1, s2;
                s2= s1 = 0;
                // Comparing uint i with int len - 4 widens both to long, so when len < 4 the loop
                // is skipped. For len 8, only i = 0 runs here and the tail loop adds bytes 4 to 7.
                for (i= 0; i < (len - 4); i+= 4)
                {
                    s2 += (uint)(4 * (s1 + buf.BaseData[buf.Offset + i]) + 3 * buf.BaseData[buf.Offset + (i + 1)] + 2 * buf.BaseData[buf.Offset + (i + 2)] + buf.BaseData[buf.Offset + (i + 3)] + 10 * FileSyncConstants.CharOffset);
                    s1 += (uint)(buf.BaseData[buf.Offset + i] + buf.BaseData[buf.Offset + (i + 1)] + buf.BaseData[buf.Offset + (i + 2)] + buf.BaseData[buf.Offset + (i + 3)] + 4 * FileSyncConstants.CharOffset); 
                } 
                for (;i<len;i++)
                {
                    s1 += (uint)(buf.BaseData[buf.Offset + i] + FileSyncConstants.CharOffset);
                    s2 += s1;
                }
                // s1 keeps its low 16 bits and s2 is shifted into the high half. Overflow wraps in
                // C#'s default unchecked context.
                return (s1 & 0xffff) + (s2 << 16);  
            }

            public static byte[] GetChecksum2(SyncCommon.ByteWindow buf, int len)
            {
                // The using block disposes the MD5 instance after the digest is computed.
                using (System.Security.Cryptography.MD5 provider = System.Security.Cryptography.MD5.Create())
                {
                    byte[] sum2 = provider.ComputeHash(buf.BaseData,buf.Offset, len);
                    return sum2;
                }
            }
        }
}
