/*
 * Announces the end of a sync with the sync id, the base path, an error flag and a message, all
 * written and read in that order.
 */
using System;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncDone : SMessage
    {
        /// <summary>
        /// SyncId is a 32-bit int here and is read back with ToInt32. SyncFailed and SyncRestart
        /// carry their sync ids as 64-bit values instead.
        /// </summary>
        public int SyncId;
        public string BasePath;
        /// <summary>
        /// Indicates that an error occurred
        /// </summary>
        public bool Errors;
        public string Message;

        public SyncDone()
        {
            MsgType = EnumMsgType.SyncDone;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(SyncId);
            payload.Add(BasePath);
            payload.Add(Errors);
            payload.Add(Message);
        }

        protected override void deserialize(iStream payload)
        {
            SyncId = payload.ToInt32();
            BasePath = payload.ToString();
            Errors = payload.ToBool();
            Message = payload.ToString();
        }
    }
}
