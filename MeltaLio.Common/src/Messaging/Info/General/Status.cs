/*
 * Small general messages: a client log entry, a session code byte array, a system error text and
 * an empty ping. Each sets its MsgType in the constructor and writes or reads one value, or
 * nothing at all for WebPing.
 */
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Info.General
{
    public class LogItem : IMessage
    {
        public Logging.LogMessage LogEntry;

        public LogItem()
        {
            MsgType = EnumMsgType.ClientLog;
        }

        /// <summary>
        /// Substitutes an empty LogMessage when none was set, leaving the field non-null after
        /// sending; deserialize always builds a new one.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            if (LogEntry == null)
            {
                LogEntry = new Logging.LogMessage();
            }
            LogEntry.Serialize(payload);
        }

        protected override void deserialize(iStream payload)
        {
            LogEntry = new Logging.LogMessage();
            LogEntry.Deserialize(payload);
        }
    }

    public class SessionCode : IMessage
    {
        public byte[] Code;

        public SessionCode()
        {
            MsgType = EnumMsgType.SessionCode;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Code);
        }

        protected override void deserialize(iStream payload)
        {
            // Read back as a byte array in a single call, matching the single Add on the sending
            // side.
            Code = payload.ToBytes();
        }
    }

    public class SystemError : IMessage
    {
        public string Message;

        public SystemError()
        {
            MsgType = EnumMsgType.SystemError;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Message);
        }

        protected override void deserialize(iStream payload)
        {
            Message = payload.ToString();
        }
    }

    public class WebPing : IMessage
    {
        public WebPing()
        {
            MsgType = EnumMsgType.WebPing;
        }

        /// <summary>
        /// Nothing is written, so the MsgType alone makes up the ping.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            //nothing at the moment
        }

        protected override void deserialize(iStream payload)
        {
            //nothing at the moment
        }
    }

}
