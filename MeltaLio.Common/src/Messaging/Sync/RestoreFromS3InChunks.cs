/*
 * Carries a request to restore a file that is held as chunks in S3-compatible storage. It holds
 * the sync operation id, the file's source path, date and size, the storage endpoint and
 * credentials, the bucket, the destination path, the list of chunk entries, the chunk counts and
 * sizes, the whole-file checksum and the encryption settings. serialize writes all nineteen fields
 * in declaration order, and deserialize reads them back in the same order with matching widths.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class RestoreFromS3InChunks : SMessage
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
        public string DestPathToRestore;
        public List<string> S3ChunkPathsAndChecksums;
        public long TotalChunks;
        public long ChunkSize;
        public long LastChunkSize;
        public string FileChecksum;
        public string EncryptionType;
        public string EncryptionKey;

        public RestoreFromS3InChunks()
        {
            MsgType = EnumMsgType.RestoreFromS3InChunks;
        }

        /// <summary>
        /// Order and width form the wire contract. SyncOpId goes out as a 32-bit int, while Size,
        /// TotalChunks, ChunkSize and LastChunkSize go out as 64-bit values. S3UseHttp and
        /// S3ForcePathStyle travel as strings, not booleans. A new field must be added at the same
        /// position in deserialize.
        /// </summary>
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
            payload.Add(DestPathToRestore);
            payload.Add(S3ChunkPathsAndChecksums);
            payload.Add(TotalChunks);
            payload.Add(ChunkSize);
            payload.Add(LastChunkSize);
            payload.Add(FileChecksum);
            payload.Add(EncryptionType);
            payload.Add(EncryptionKey);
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
            DestPathToRestore = payload.ToString();
            // The chunk list is read back with ToStringList, which pairs with the List<string>
            // overload of Add used when writing.
            S3ChunkPathsAndChecksums = payload.ToStringList();
            TotalChunks = payload.ToInt64();
            ChunkSize = payload.ToInt64();
            LastChunkSize = payload.ToInt64();
            FileChecksum = payload.ToString();
            EncryptionType = payload.ToString();
            EncryptionKey = payload.ToString();
        }

    }
}
