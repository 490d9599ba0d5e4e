using System.Linq;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging {
    /// <summary>
    /// The trailer of IMessage and RMessage: a CRC32 over every byte before it, written as a
    /// byte[] (Int32 length 4, then the 4 hash bytes), as IMsgTransport and RMsgTransport rewrite it.
    /// </summary>
    public static class MessageChecksum {
        public static void Add(iStream payload) {
            payload.Add(hash(payload, payload.Position));
        }

        /// <summary>
        /// Reads the trailer at the current position and compares it with the hash of all bytes
        /// before it.
        /// </summary>
        public static bool Check(iStream payload) {
            long end = payload.Position;
            if (payload.Length - end < 8) {
                return false;
            }
            byte[] expected = hash(payload, end);
            byte[] actual = payload.ToBytes();
            return actual != null && actual.SequenceEqual(expected);
        }

        private static byte[] hash(iStream payload, long length) {
            byte[] data = payload.ExportToBytes();
            return new Crc32().ComputeHash(data, 0, (int)length);
        }
    }
}
