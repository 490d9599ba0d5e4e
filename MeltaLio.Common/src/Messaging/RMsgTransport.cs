/*
 * Reads and rewrites the header of a raw message stream laid out as one version byte, a two-byte
 * type, an eight-byte message id and an eight-byte store id, the same order RMessage writes.
 * Getters parse that header into cached fields. Setters patch both ids in place and then refresh
 * the trailing checksum.
 */
using System;
using System.IO;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging {
    [Serializable()]
    public class RMsgTransport : MsgTransport {
        private long gMsgId;
        private long gStoreId;

        public RMsgTransport() {
            gMsgId = -1;
            gStoreId = -1;
        }

        public RMsgTransport(MemoryStream stream) : base(stream) {
            gMsgId = -1;
            gStoreId = -1;
        }

        public long MsgId {
            get {
                cacheMembers();

                return gMsgId;
            }
            set {
                // Caching first loads the other id from Payload; writeMembers rewrites both ids
                // and would otherwise store -1 over the one not being set.
                cacheMembers();
                gMsgId = value;

                writeMembers();
            }
        }

        public long StoreId {
            get {
                cacheMembers();

                return gStoreId;
            }
            set {
                cacheMembers();
                gStoreId = value;

                writeMembers();
            }
        }

        protected override void cacheMembers() {
            if (gMsgType == 0 || gMsgId == -1) {
                iStream stream = new iStream(Payload);


                long msgPos = stream.Position;
                stream.Position = 0;

                gMsgVersion = stream.ToByte();
                gMsgType = stream.ToUInt16();
                gMsgId = stream.ToInt64();
                gStoreId = stream.ToInt64();

                stream.Position = msgPos;
            }
        }

        private void writeMembers() {
            long pos = Payload.Position;
            // Offset 3 skips the version byte and the type, so the two ids occupy bytes 3 to 18.
            Payload.Position = 3;

            byte[] value = BitConverter.GetBytes(gMsgId);

            Payload.Write(value, 0, value.Length);

            value = BitConverter.GetBytes(gStoreId);

            Payload.Write(value, 0, value.Length);

            byte[] data = Payload.ToArray();
            Crc32 hasher = new Crc32();
            int size = hasher.HashSize / 8;
            // The checksum rule matches the id-only transport: the final size + 4 bytes are
            // excluded, and the result overwrites the last size bytes.
            byte[] checksum = hasher.ComputeHash(data, 0, data.Length - (size + 4));

            Payload.Position = data.Length - size;
            Payload.Write(checksum, 0, size);

            Payload.Position = pos;
        }
    }
}
