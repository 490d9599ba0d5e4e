using System;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Messaging;

namespace MeltaLio.Common.Messaging.Sync
{
    /// <summary>
    /// This will be used by Source Client to indicate failure of SyncS3UploadChunksModified Operation
    /// </summary>
    [Serializable]
    public class SyncS3ChunksFileSizeChangeDetected: SMessage
    {
        public long CurrentFileSize;
        
        public SyncS3ChunksFileSizeChangeDetected()
        {
            MsgType = 127;
        }

        /// <summary>
        /// Only the current size travels with this message. The receiver has to compare it against
        /// the size it already holds.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            payload.Add(CurrentFileSize);
        }

        protected override void deserialize(iStream payload)
        {
            CurrentFileSize = payload.ToInt64();
        }
    }
}
