/*
 * Carries an instruction to apply a set of chunk changes in S3-compatible storage. It holds lists
 * of chunks to move to an archive and to copy to the base, the chunk size, the storage endpoint,
 * credentials and bucket, the file path, a base-deleted flag, the encryption settings and the
 * newest file checksum. serialize and deserialize handle the same sixteen fields in the same
 * order.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncS3UploadChunksModified : SMessage
    {
        public int SyncOpId;

        public string FullPath;                 // Original File path on both S3 and Source machine
        public List<string> MoveChunksToArchiveList;
        public List<string> CopyChunksToBaseList;
        public bool S3BaseFileDeleted;
        public long ChunkSize;
        public string S3StorageURL;
        public string S3StorageKey;
        public string S3StorageSecret;
        public string S3RegionEndPoint;
        public string S3UseHttp;
        public string S3ForcePathStyle;
        public string BucketName;
        public string EncryptionType;
        public string EncryptionKey;
        public string LatestFileChecksum;

        public SyncS3UploadChunksModified()
        {
            MsgType = EnumMsgType.SyncS3UploadChunksModified;
        }

        /// <summary>
        /// The wire order differs from the declaration order. FullPath is written after BucketName,
        /// with S3BaseFileDeleted right after it, not near the top where they are declared. Place
        /// any new field according to the order here and in deserialize, not according to where it
        /// is declared.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            payload.Add(SyncOpId);
            payload.Add(MoveChunksToArchiveList);
            payload.Add(CopyChunksToBaseList);
            payload.Add(ChunkSize);
            payload.Add(S3StorageURL);
            payload.Add(S3StorageKey);
            payload.Add(S3StorageSecret);
            payload.Add(S3RegionEndPoint);
            payload.Add(S3UseHttp);
            payload.Add(S3ForcePathStyle);
            payload.Add(BucketName);
            payload.Add(FullPath);
            payload.Add(S3BaseFileDeleted);
            payload.Add(EncryptionType);
            payload.Add(EncryptionKey);
            payload.Add(LatestFileChecksum);
        }

        protected override void deserialize(iStream payload)
        {
            SyncOpId = payload.ToInt32();
            // Both chunk lists are read back with ToStringList in the order they were written, the
            // move list before the copy list.
            MoveChunksToArchiveList = payload.ToStringList();
            CopyChunksToBaseList = payload.ToStringList();
            ChunkSize = payload.ToInt64();
            S3StorageURL = payload.ToString();
            S3StorageKey = payload.ToString();
            S3StorageSecret = payload.ToString();
            S3RegionEndPoint = payload.ToString();
            S3UseHttp = payload.ToString();
            S3ForcePathStyle = payload.ToString();
            BucketName = payload.ToString();
            FullPath = payload.ToString();
            S3BaseFileDeleted = payload.ToBool();
            EncryptionType = payload.ToString();
            EncryptionKey = payload.ToString();
            LatestFileChecksum = payload.ToString();
        }

    }
}
