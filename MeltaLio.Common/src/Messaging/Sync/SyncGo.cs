/*
 * Defines a message with no payload. Only its type, set from EnumMsgType.SyncGo, carries meaning,
 * and both hooks write and read nothing.
 */
using System;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncGo : SMessage
    {
        public SyncGo()
        {
            MsgType = EnumMsgType.SyncGo;
        }

        protected override void serialize(iStream payload)
        {
        }

        protected override void deserialize(iStream payload)
        {
        }
    }
}
