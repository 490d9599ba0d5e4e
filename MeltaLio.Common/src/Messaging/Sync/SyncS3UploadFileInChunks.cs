/*
 * Carries a request to upload a file to S3-compatible storage in chunks. It holds the sync
 * operation id, the file's source path, date and size, the storage endpoint, credentials and
 * bucket, a list of chunk id and path strings, the chunk size and a profile name. It also holds a
 * string and a list for moving the base file and its chunks to an archive, the encryption
 * settings, and a flag asking for the upload to start over with a new size. Fields go on the wire
 * in declaration order.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncS3UploadFileInChunks : SMessage
    {
        public int SyncOpId;

        public string FullPath;                 // File location on source URI
        public DateTime ModifiedDate;
        public long Size;

        public string S3StorageURL;
        public string S3StorageKey;
        public string S3StorageSecret;
        public string S3RegionEndPoint;
        public string S3UseHttp;
        public string S3ForcePathStyle;
        public string BucketName;
        public List<string> S3FileIDsAndPaths;
        public long ChunkSize;
        public string ProfileName;
        public string MoveBaseFileToArchive;
        public List<string> S3ChunksPathsToMoveFromBaseToArchive;
        public string EncryptionType;
        public string EncryptionKey;
        public bool ReInitiateUploadWithNewFileSize;

        public SyncS3UploadFileInChunks()
        {
            // New instances start at version 1, so by default serialize includes the trailing
            // ReInitiateUploadWithNewFileSize flag. A receiver reading with version 0 stops before
            // that flag.
            MsgVersion = 1;
            MsgType = EnumMsgType.SyncS3UploadFileInChunks;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(SyncOpId);
            payload.Add(FullPath);
            payload.Add(ModifiedDate);
            payload.Add(Size);
            payload.Add(S3StorageURL);
            payload.Add(S3StorageKey);
            payload.Add(S3StorageSecret);
            payload.Add(S3RegionEndPoint);
            payload.Add(S3UseHttp);
            payload.Add(S3ForcePathStyle);
            payload.Add(BucketName);
            payload.Add(S3FileIDsAndPaths);
            payload.Add(ChunkSize);
            payload.Add(ProfileName);
            payload.Add(MoveBaseFileToArchive);
            payload.Add(S3ChunksPathsToMoveFromBaseToArchive);
            payload.Add(EncryptionType);
            payload.Add(EncryptionKey);
            // Only version 0 leaves the flag out. Version 0 gives eighteen values, and version 1
            // or later gives nineteen.
            if (MsgVersion >= 1)
            {
                payload.Add(ReInitiateUploadWithNewFileSize);
            }
        }
        protected override void deserialize(iStream payload)
        {
            SyncOpId = payload.ToInt32();
            FullPath = payload.ToString();
            ModifiedDate = payload.ToDateTime();
            Size = payload.ToInt64();
            S3StorageURL = payload.ToString();
            S3StorageKey = payload.ToString();
            S3StorageSecret = payload.ToString();
            S3RegionEndPoint = payload.ToString();
            S3UseHttp = payload.ToString();
            S3ForcePathStyle = payload.ToString();
            BucketName = payload.ToString();
            // MoveBaseFileToArchive is a single string read with ToString, while the list that
            // follows it is read with ToStringList.
            S3FileIDsAndPaths = payload.ToStringList();
            ChunkSize = payload.ToInt64();
            ProfileName = payload.ToString();
            MoveBaseFileToArchive = payload.ToString();
            S3ChunksPathsToMoveFromBaseToArchive = payload.ToStringList();
            EncryptionType = payload.ToString();
            EncryptionKey = payload.ToString();
            if (MsgVersion >= 1)
            {
                ReInitiateUploadWithNewFileSize = payload.ToBool();
            }
        }
    }
}
