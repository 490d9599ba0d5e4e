/*
 * Carries a chunk comparison result: the list of modified chunks, a list of long values for chunks
 * to drop from the base list, the chunks still to upload, the newest file checksum, a success
 * flag, an error message and a 64-bit size value. serialize writes these seven fields in
 * declaration order, and deserialize reads them back in the same order.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncS3ChunksModifiedList : SMessage
    {
        public List<string> ChunkModifiedList;
        public List<long> ChunksToBeDeletedFromBaseList;
        public List<string> MissingChunksToUpload;
        public string LatestFileChecksum;
        public bool Success;
        public string ErrorMsg;
        public long FileSizeChanged;

        public SyncS3ChunksModifiedList()
        {
            MsgType = 124;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(ChunkModifiedList);
            payload.Add(ChunksToBeDeletedFromBaseList);
            payload.Add(MissingChunksToUpload);
            payload.Add(LatestFileChecksum);
            payload.Add(Success);
            payload.Add(ErrorMsg);
            payload.Add(FileSizeChanged);
        }

        protected override void deserialize(iStream payload)
        {
            ChunkModifiedList = payload.ToStringList();
            // This list holds longs, so it is read with ToLongList rather than ToStringList. Using
            // the wrong reader here would misparse every field after it.
            ChunksToBeDeletedFromBaseList = payload.ToLongList();
            MissingChunksToUpload = payload.ToStringList();
            LatestFileChecksum = payload.ToString();
            Success = payload.ToBool();
            ErrorMsg = payload.ToString();
            FileSizeChanged = payload.ToInt64();
        }

    }
}
