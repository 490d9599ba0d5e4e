using System.IO;
using MeltaLio.Common.Functions;
using AID = MeltaLio.Common.Functions.UniqueID;

namespace MeltaLio.Common.Messaging {
	/// <summary>
	/// Base class for all messages.
	/// </summary>
	public class RMessage {
		/// <summary>
		/// Gets and sets the version number
		/// </summary>
		public byte MsgVersion;

		/// <summary>
		/// Gets and sets the mesage type
		/// </summary>
		public ushort MsgType;

        /// <summary>
        /// -1 marks an id that has not been assigned. The getter replaces it with a generated one.
        /// </summary>
        private long _msgId = -1;

		/// <summary>
		/// Gets and sets the message identifier
		/// It will automatically generate a message
		/// identifier if not set
		/// </summary>
		public long MsgId {
		    get {
		        // A new id is generated lazily on first read, so Serialize always writes a real
		        // id. A -1 read from the wire is also replaced on next access.
		        if (_msgId == -1) {
		            _msgId = AID.GetID();
		        }
		        return _msgId;
		    }
		    set { _msgId = value; }
		}

		/// <summary>
		/// Gets and set the store identifier
		/// </summary>
		public long StoreId;

		/// <summary>
		/// Initializes a new empty message.
		/// </summary>
		public RMessage() {
        }

		/// <summary>
		/// Initializes a new message from a memory stream
		/// </summary>
		/// <param name="stream"></param>
	    public RMessage(MemoryStream stream) {
	        Deserialize(stream);
	    }

		/// <summary>
		/// Peforms the serialization on the object and
		/// calls the private serialize method implemented
		/// by all concrete messages.
		/// </summary>
		/// <returns></returns>
		public MemoryStream Serialize() {
            // The header is written first, then the body, then the checksum. Deserialize reads in
            // the same order, so the order must match on both sides.
            iStream payload = startSerialization();
            serialize(payload);
            // append the message checksum
            MessageChecksum.Add(payload);
            return (MemoryStream)payload.BaseStream;
        }

		/// <summary>
		/// Initializes the message from a stream
		/// </summary>
		/// <param name="stream"></param>
		public void Deserialize(MemoryStream stream) {
            iStream payload = new iStream(stream);
            // The header is read before the body, so deserialize overrides can already see
            // MsgVersion and MsgType.
            startDeserialization(payload);
            deserialize(payload);
            // check the message checksum
            if (!MessageChecksum.Check(payload)) {
                throw new IOException("Message checksum failed");
            }
        }

		/// <summary>
		/// Serialize method to be implemented by the messsage class.
		/// See transport message for example on usage
		/// </summary>
		/// <param name="payload"></param>
		protected virtual void serialize(iStream payload) {
        }

		/// <summary>
		/// Serialize method to be implemented by the messsage class.
		/// See transport message for example on usage
		/// </summary>
		/// <param name="payload"></param>
		protected virtual void deserialize(iStream payload) {
        }

        private iStream startSerialization()
        {
            // The header is 19 bytes: version (1), type (2), id (8), store id (8). RMsgTransport
            // reads it at these fixed offsets.
            iStream payload = new iStream();
            payload.Add(MsgVersion);
            payload.Add(MsgType);
            payload.Add(MsgId);
            payload.Add(StoreId);
            return payload;
        }
        private void startDeserialization(iStream payload)
        {
            // The stream is rewound so a message can be parsed from a stream that has already been
            // written or read.
            payload.Position = 0;
            MsgVersion = payload.ToByte();
            MsgType = payload.ToUInt16();
            MsgId = payload.ToInt64();
            StoreId = payload.ToInt64();
        }
    }
}
