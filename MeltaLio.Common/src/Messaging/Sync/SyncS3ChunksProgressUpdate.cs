/*
 * Reports upload progress as a list of chunk id and checksum strings plus a running byte total,
 * under message type 128. The list is written first and the 64-bit total second, and deserialize
 * reads them in that order.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncS3ChunksProgressUpdate : SMessage
    {
        public List<string> ChunkFileIDsAndChecksum;
        public long TotalBytesUploaded;

        public SyncS3ChunksProgressUpdate()
        {
            MsgType = 128;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(ChunkFileIDsAndChecksum);
            payload.Add(TotalBytesUploaded);
        }

        protected override void deserialize(iStream payload)
        {
            ChunkFileIDsAndChecksum = payload.ToStringList();
            TotalBytesUploaded = payload.ToInt64();
        }

    }
}
