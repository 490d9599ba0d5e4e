using System.IO;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Rds {
    /// <summary>
    /// Wraps an inner payload together with the sender's session code.
    /// </summary>
    public class Authentication : RMessage {

        /// <summary>
        /// Session code from the local client that is sending 
        /// this authenticatttion request to Zalrovel Server
        /// </summary>
        public byte[] SessionCode;

		/// <summary>
		/// The actual payload that is sent along with this request
		/// and specifies the message type and data needed for the
		/// operation.
		/// </summary>
		public byte[] Payload;

		/// <summary>
		/// Creates a authentication message.
		/// </summary>
		public Authentication() {
			// The type is set here so any Authentication that is serialized carries code 1.
			MsgType = RMsgType.Authentication;
		}

		///<inheritdoc/>
		protected override void serialize(iStream payload) {
			// The session code must be written before the payload, matching the read order in
			// deserialize.
			payload.Add(SessionCode);
			payload.Add(Payload);
		}

		///<inheritdoc/>
		protected override void deserialize(iStream payload) {
			SessionCode = payload.ToBytes();
			Payload = payload.ToBytes();
		}
	}

	/// <summary>
    /// Helper payload message for authenticate messages
	/// </summary>
	public class AuthenPayload {

		/// <summary>
		/// The challange issued
		/// </summary>
		public long Challange;

		/// <summary>
		/// The remote authen code of the client
		/// </summary>
		public byte[] Rnd;

		/// <summary>
		/// The actual message to be sent
		/// </summary>
		public RMsgTransport Message;

		/// <summary>
		/// Serializes the object into the payload
		/// </summary>
		/// <param name="payload"></param>
		public void Serialize(iStream payload) {
            payload.Add(Challange);
            payload.Add(Rnd);
            // The inner message is embedded as a stream, checksum included, so it can be rebuilt
            // as a transport on the other side.
            payload.Add(Message.Payload);
        }

		/// <summary>
		/// Deserialize the object from a payload
		/// </summary>
		/// <param name="payload"></param>
		public void Deserialize(iStream payload) {
            Challange = payload.ToInt64();
            Rnd = payload.ToBytes();
            // The extracted stream becomes the inner transport's Payload. Its header is parsed
            // lazily on first access.
            Message = new RMsgTransport((MemoryStream)payload.ToStream());
        }
	}
}
