/*
 * Message types for RMessage headers; Authentication is the only non-null one.
 */
namespace MeltaLio.Common.Messaging {
    public class RMsgType {
        public const ushort Null = 0;
        public const ushort Authentication = 1;
    }
}
