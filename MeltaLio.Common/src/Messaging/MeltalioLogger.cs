using MeltaLio.Common.Logging;

namespace MeltaLio.Common.Messaging {
    /// <summary>
    /// Debug trace of the messages a program sends and receives: direction, type, version and id.
    /// </summary>
    public static class MeltalioLogger {
        public enum MessageDirection {
            In,
            Out,
            IN = In,
            inbound = In,
            OUT = Out,
        }

        public static void log(IMessage msg, MessageDirection direction) {
            if (msg != null)
                trace(direction, msg.MsgType, msg.MsgVersion, msg.MsgId.ToString());
        }

        public static void log(SMessage msg, MessageDirection direction) {
            if (msg != null)
                trace(direction, msg.MsgType, msg.MsgVersion, "target " + msg.TargetId);
        }

        public static void log(MsgTransport msg, MessageDirection direction) {
            if (msg == null)
                return;
            string id = msg is IMsgTransport i ? i.MsgId.ToString() : msg is SMsgTransport s ? "target " + s.TargetId : "";
            trace(direction, msg.MsgType, msg.MsgVersion, id);
        }

        private static void trace(MessageDirection direction, ushort type, byte version, string id) {
            Log.Debug("Messages", direction == MessageDirection.In ? "In" : "Out", "Type:{0} Version:{1} Id:{2}", type, version, id);
        }
    }
}
