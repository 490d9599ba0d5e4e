/*
 * Asks for a sync to restart under message type 120. It carries only the sync id as a 64-bit
 * value, and serialize and deserialize handle that single field.
 */
using System;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncRestart : SMessage
    {
        public long SyncId;

        public SyncRestart()
        {
            MsgType = 120;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(SyncId);
        }

        protected override void deserialize(iStream payload)
        {
            SyncId = payload.ToInt64();
        }
    }
}
