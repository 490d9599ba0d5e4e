/*
 * Base for messages addressed by a TargetId instead of a generated id. Serialize writes the
 * combined version/type ushort, the Int32 TargetId, then the subclass body, with no checksum
 * trailer. Deserialize reads them in the same order before the subclass reads its body.
 */
using System;
using System.IO;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging {
    /// <summary>
    /// Base class of the stream (sync) messages. Layout, as SMsgTransport reads it: ushort
    /// MsgVersion*1000+MsgType, Int32 TargetId, then the body.
    /// </summary>
    [Serializable()]
    public class SMessage {
        public byte MsgVersion;

        public ushort MsgType;

        public int TargetId { get; set; }

        public SMessage() {
        }

        public MemoryStream Serialize() {
            iStream payload = new iStream();
            payload.Add((ushort)(MsgVersion * 1000 + MsgType));
            payload.Add(TargetId);
            serialize(payload);
            return (MemoryStream)payload.BaseStream;
        }

        public void Deserialize(MemoryStream stream) {
            iStream payload = new iStream(stream);
            ushort combined = payload.ToUInt16();
            // For example, version 2 and type 470 give 2470, and 2470 / 1000 = 2 and 2470 - 2000 =
            // 470; this round trip needs MsgType below 1000 and the sum within a ushort.
            MsgVersion = (byte)(combined / 1000);
            MsgType = (ushort)(combined - MsgVersion * 1000);
            TargetId = payload.ToInt32();
            deserialize(payload);
        }

        protected virtual void serialize(iStream payload) {
        }

        protected virtual void deserialize(iStream payload) {
        }
    }
}
