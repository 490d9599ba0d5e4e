using System;
using System.IO;
using MeltaLio.Common.Functions;
using AID = MeltaLio.Common.Functions.UniqueID;

namespace MeltaLio.Common.Messaging {
    /// <summary>
    /// Base class of the IMsg family. Layout, as IMsgTransport reads it: ushort
    /// MsgVersion*1000+MsgType, Int64 MsgId, the body, then the checksum trailer.
    /// </summary>
    [Serializable()]
    public class IMessage {
        public byte MsgVersion;

        public ushort MsgType;

        private long _msgId = -1;

        /// <summary>
        /// Generated on first read and stable afterwards, so replies can be matched on it.
        /// </summary>
        public long MsgId {
            get {
                if (_msgId == -1) {
                    _msgId = AID.GetID();
                }
                return _msgId;
            }
            set { _msgId = value; }
        }

        public IMessage() {
        }

        public IMessage(ushort msgType) {
            MsgType = msgType;
        }

        public MemoryStream Serialize() {
            iStream payload = new iStream();
            payload.Add((ushort)(MsgVersion * 1000 + MsgType));
            payload.Add(MsgId);
            serialize(payload);
            MessageChecksum.Add(payload);
            return (MemoryStream)payload.BaseStream;
        }

        /// <summary>
        /// Reads the header first, so the body readers see the sender's MsgVersion and MsgType.
        /// </summary>
        public void Deserialize(MemoryStream stream) {
            iStream payload = new iStream(stream);
            ushort combined = payload.ToUInt16();
            MsgVersion = (byte)(combined / 1000);
            MsgType = (ushort)(combined - MsgVersion * 1000);
            MsgId = payload.ToInt64();
            deserialize(payload);
            if (!MessageChecksum.Check(payload)) {
                throw new IOException("Message checksum failed");
            }
        }

        protected virtual void serialize(iStream payload) {
        }

        protected virtual void deserialize(iStream payload) {
        }
    }
}
