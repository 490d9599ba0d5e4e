/*
 * Exposes and rewrites the header of a raw message stream laid out as a two-byte combined
 * version-and-type value followed by an eight-byte message id. Reads parse the header once into
 * cached fields. Setting MsgId patches the id bytes in place and refreshes the trailing checksum.
 */
using System;
using System.IO;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging {
    [Serializable()]
    public class IMsgTransport : MsgTransport {
        private long gMsgId;

        public IMsgTransport() {
            gMsgId = -1;
        }

        public IMsgTransport(MemoryStream stream) : base(stream) {
            gMsgId = -1;
        }

        public long MsgId {
            get {
                cacheMembers();

                return gMsgId;
            }
            set {
                gMsgId = value;

                writeMsgId();
            }
        }

        protected override void cacheMembers() {
            if (gMsgType == 0 || gMsgId == -1) {
                iStream stream = new iStream(Payload);


                long msgPos = stream.Position;
                stream.Position = 0;

                ushort combinedMsgType = stream.ToUInt16();
                // For example, a stored 9411 splits into version 9 and type 411.
                gMsgVersion = (byte)(combinedMsgType / 1000);
                gMsgType = (ushort)(combinedMsgType - (gMsgVersion * 1000));

                gMsgId = stream.ToInt64();

                stream.Position = msgPos;
            }
        }

        private void writeMsgId() {
            long pos = Payload.Position;
            // Offset 2 is just past the combined type, where the id starts.
            Payload.Position = 2;

            byte[] value = BitConverter.GetBytes(gMsgId);

            Payload.Write(value, 0, value.Length);

            byte[] data = Payload.ToArray();
            Crc32 hasher = new Crc32();
            int size = hasher.HashSize / 8;
            // The hash skips the last size + 4 bytes and is written into the last size bytes; with
            // a 32-bit hash, size is 4.
            byte[] checksum = hasher.ComputeHash(data, 0, data.Length - (size + 4));

            Payload.Position = data.Length - size;
            Payload.Write(checksum, 0, size);

            Payload.Position = pos;
        }
    }
}
