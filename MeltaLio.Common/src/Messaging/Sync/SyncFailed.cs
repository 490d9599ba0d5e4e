/*
 * Reports a failed sync with a message and the sync id, writing the message first. The id goes on
 * the wire as a 64-bit value, and deserialize reads it back with ToInt64.
 */
using System;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Messaging;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncFailed : SMessage
    {
        public string Message;
        public long SyncID;

        public SyncFailed()
        {
            MsgType = EnumMsgType.SyncFailed;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Message);
            payload.Add(SyncID);
        }

        protected override void deserialize(iStream payload)
        {
            Message = payload.ToString();
            SyncID = payload.ToInt64();
        }
    }
}
