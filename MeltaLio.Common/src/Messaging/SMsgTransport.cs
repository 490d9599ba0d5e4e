/*
 * Read-only view of a raw message stream whose header is a two-byte combined version-and-type
 * value, such as 9411 for version 9 and type 411, followed by a four-byte target id.
 */
using System;
using System.IO;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging {
    [Serializable()]
    public class SMsgTransport : MsgTransport {
        private int gTargetId;

        public SMsgTransport() {
            gTargetId = -1;
        }

        public SMsgTransport(MemoryStream stream) : base(stream) {
            gTargetId = -1;
        }

        public Int32 TargetId {
            get {
                cacheMembers();

                return gTargetId;
            }
        }

        protected override void cacheMembers() {
            // Only a zero type triggers parsing, so once the header is read, TargetId is not
            // refreshed if Payload changes.
            if (gMsgType == 0) {
                iStream stream = new iStream(Payload);


                long msgPos = stream.Position;
                stream.Position = 0;

                ushort combinedMsgType = stream.ToUInt16();
                gMsgVersion = (byte)(combinedMsgType / 1000);
                gMsgType = (ushort)(combinedMsgType - (gMsgVersion * 1000));

                gTargetId = stream.ToInt32();

                stream.Position = msgPos;
            }
        }
    }
}
