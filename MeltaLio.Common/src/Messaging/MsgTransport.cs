using System;
using System.IO;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging {
    /// <summary>
    /// Base transport wrapping a raw payload. The subclasses define the header layout by overriding
    /// cacheMembers.
    /// </summary>
    [Serializable()]
    public class MsgTransport {
        // This is the raw message pay load. Normally deserialize it into a message helper.
        // It's possible to modify this.Payload if other meta data should be stored without putting it into the actual message type
        public MemoryStream Payload;

        // Internal cache
        protected byte gMsgVersion;
        /// <summary>
        /// 0 means not yet read. The subclasses use it as the trigger to parse the header.
        /// </summary>
        protected ushort gMsgType;

        public MsgTransport() {
            Payload = new MemoryStream();
            gMsgType = 0;
        }

        public MsgTransport(MemoryStream stream) {
            // The stream is held by reference, not copied, so later writes to it are visible
            // through this transport.
            Payload = stream;
            gMsgType = 0;
            gMsgVersion = 0;
        }

        // --------------------------------------------------------------------------------
        // Read only members

        public byte MsgVersion {
            get {
                cacheMembers();

                return gMsgVersion;
            }
        }

        /// <summary>
        /// Through the base class alone, cacheMembers does nothing, so this stays 0.
        /// </summary>
        public ushort MsgType {
            get {
                cacheMembers();

                return gMsgType;
            }
        }

        // --------------------------------------------------------------------------------
        // Helpers

        // A common method for retrieving meta data for all messages being sent/received
        // Read the relevant info from this.Paylod
        protected virtual void cacheMembers() {
        }
    }
}
