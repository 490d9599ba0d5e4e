/*
 * Defines a four-field log message, plus two obsolete messages that pair a delete request (type
 * 220) with its acknowledgement (221), both keyed by ItemId. Each serialize and deserialize pair
 * must keep the same field order.
 */
using System.IO;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;

namespace MeltaLio.Common.Messaging.Sync {
    public class ExchangeLog : SMessage {
        public EnumLogType LogType;
        public string Name;
        public string Path;
        public string Message;

        public ExchangeLog() {
            // Uses the literal type 420 rather than an EnumMsgType member.
            MsgType = 420;
        }

        public ExchangeLog(MemoryStream stream) {
            Deserialize(stream);
        }

        protected override void serialize(iStream payload) {
            // The log type travels as a 32-bit int and is cast straight back, so the numeric
            // values of EnumLogType must match on both ends.
            payload.Add((int)LogType);
            payload.Add(Name);
            payload.Add(Path);
            payload.Add(Message);
        }

        protected override void deserialize(iStream payload) {
            LogType = (EnumLogType)payload.ToInt32();
            Name = payload.ToString();
            Path = payload.ToString();
            Message = payload.ToString();
        }
    }

    /// <summary>
    /// Marked obsolete, so C# warns at each use; the message still serializes as before.
    /// </summary>
    [System.Obsolete]
    public class DeleteItem : SMessage {
        public long ItemId;
        public bool Archive;
        public string FullPath;

        public DeleteItem() {
            MsgType = 220;
        }

        protected override void serialize(iStream payload) {
            payload.Add(ItemId);
            payload.Add(Archive);
            payload.Add(FullPath);
        }

        protected override void deserialize(iStream payload) {
            ItemId = payload.ToInt64();
            Archive = payload.ToBool();
            FullPath = payload.ToString();
        }
    }

    [System.Obsolete]
    public class DeleteItemAck : SMessage {
        public long ItemId;
        public bool Ok;
        public string Message;

        public DeleteItemAck() {
            MsgType = 221;
        }

        protected override void serialize(iStream payload) {
            payload.Add(ItemId);
            payload.Add(Ok);
            payload.Add(Message);
        }

        protected override void deserialize(iStream payload) {
            ItemId = payload.ToInt64();
            Ok = payload.ToBool();
            Message = payload.ToString();
        }
    }
}
