/*
 * Reports the result of a chunked upload under message type 122. It holds a success flag, an error
 * message, a list of chunk id and checksum strings, the file checksum and the file's size on disk
 * as a 64-bit value. The five fields are written and read in that order.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncS3UploadFileInChunksDone : SMessage
    {
        public bool Success;
        public string ErrorMsg;
        public List<string> S3ChunkIDsAndChecksums;
        public string fileChecksum;
        public long FileSizeOnDisk;

        public SyncS3UploadFileInChunksDone()
        {
            MsgType = 122;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Success);
            payload.Add(ErrorMsg);
            payload.Add(S3ChunkIDsAndChecksums);
            payload.Add(fileChecksum);
            payload.Add(FileSizeOnDisk);
        }

        protected override void deserialize(iStream payload)
        {
            Success = payload.ToBool();
            ErrorMsg = payload.ToString();
            S3ChunkIDsAndChecksums = payload.ToStringList();
            fileChecksum = payload.ToString();
            FileSizeOnDisk = payload.ToInt64();
        }
    }
}
