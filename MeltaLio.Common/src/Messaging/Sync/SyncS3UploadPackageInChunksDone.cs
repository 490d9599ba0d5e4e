/*
 * Reports the result of a chunked package upload under message type 126. It holds a success flag,
 * an error message, a list of file id and checksum strings and the newest file checksum. The four
 * fields are written and read in that order, and the list travels through the List<string>
 * overload of Add and ToStringList.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncS3UploadPackageInChunksDone : SMessage
    {
        public bool Success;
        public string ErrorMsg;
        public List<string> S3FileIDsAndChecksums;
        public string LatestFileChecksum;

        public SyncS3UploadPackageInChunksDone()
        {
            MsgType = 126;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Success);
            payload.Add(ErrorMsg);
            payload.Add(S3FileIDsAndChecksums);
            payload.Add(LatestFileChecksum);
        }

        protected override void deserialize(iStream payload)
        {
            Success = payload.ToBool();
            ErrorMsg = payload.ToString();
            S3FileIDsAndChecksums = payload.ToStringList();
            LatestFileChecksum = payload.ToString();
        }
    }
}
