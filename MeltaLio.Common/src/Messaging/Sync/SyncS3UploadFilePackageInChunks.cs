/*
 * Carries a request for a chunked upload to S3-compatible storage that also refers to an existing
 * base file. It holds the sync operation id, the file's source path, date and size, a base-deleted
 * flag, the base file's chunk count, the chunk size and a list of chunk id and checksum strings
 * from the base file. It also holds a profile name and the storage endpoint, credentials and
 * bucket. serialize and deserialize handle the sixteen fields in declaration order.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncS3UploadFilePackageInChunks : SMessage
    {
        public int SyncOpId;

        // Base Source component
        public string FullPath;                 // File location on source URI
        public DateTime ModifiedDate;
        public long Size;
        public bool S3BaseFileDeleted;            // indicates whether to move Base file from S3
        public long TotalChunksInBaseFile;
        public long ChunkSize;
        public List<string> chunksIDsChecksumsFrmBaseFile;
        public string ProfileName;

        // S3 Destination component Information
        public string S3StorageURL;
        public string S3StorageKey;
        public string S3StorageSecret;
        public string S3RegionEndPoint;
        public string S3UseHttp;
        public string S3ForcePathStyle;
        public string BucketName;

        public SyncS3UploadFilePackageInChunks()
        {
            MsgType = EnumMsgType.SyncS3UploadFilePackageInChunks;
        }

        /// <summary>
        /// Unlike the other upload requests here, this one puts the base-file details before the
        /// storage settings. It has no encryption fields and no field that depends on the version,
        /// so every version writes the same sixteen values.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            payload.Add(SyncOpId);
            payload.Add(FullPath);
            payload.Add(ModifiedDate);
            payload.Add(Size);
            payload.Add(S3BaseFileDeleted);
            payload.Add(TotalChunksInBaseFile);
            payload.Add(ChunkSize);
            payload.Add(chunksIDsChecksumsFrmBaseFile);
            payload.Add(ProfileName);
            payload.Add(S3StorageURL);
            payload.Add(S3StorageKey);
            payload.Add(S3StorageSecret);
            payload.Add(S3RegionEndPoint);
            payload.Add(S3UseHttp);
            payload.Add(S3ForcePathStyle);
            payload.Add(BucketName);
        }

        protected override void deserialize(iStream payload)
        {
            SyncOpId = payload.ToInt32();
            FullPath = payload.ToString();
            ModifiedDate = payload.ToDateTime();
            Size = payload.ToInt64();
            S3BaseFileDeleted = payload.ToBool();
            TotalChunksInBaseFile = payload.ToInt64();
            ChunkSize = payload.ToInt64();
            // The base-file chunk list is read with ToStringList between the 64-bit ChunkSize and
            // the ProfileName string, matching its position in serialize.
            chunksIDsChecksumsFrmBaseFile = payload.ToStringList();
            ProfileName = payload.ToString();
            S3StorageURL = payload.ToString();
            S3StorageKey = payload.ToString();
            S3StorageSecret = payload.ToString();
            S3RegionEndPoint = payload.ToString();
            S3UseHttp = payload.ToString();
            S3ForcePathStyle = payload.ToString();
            BucketName = payload.ToString();
        }

    }
}
