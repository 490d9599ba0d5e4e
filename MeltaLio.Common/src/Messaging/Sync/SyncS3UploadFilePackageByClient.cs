/*
 * Carries a request to upload a file to S3-compatible storage as a single object, together with
 * archive details. It holds the sync operation id, the file's source path, date and size, the
 * storage endpoint, credentials and bucket, the object path and archive path, and a flag about the
 * base file. It also holds a profile name, a list of paths to move from base to archive, the
 * encryption settings and an encrypted-on-disk flag. The fields are written and read in
 * declaration order.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncS3UploadFilePackageByClient : SMessage
    {
        public int SyncOpId;
        
        // Base Source component
        public string FullPath;                 // File location on source URI
        public DateTime ModifiedDate;
        public long Size;
        
        // S3 storage Information
        public string S3StorageURL;
        public string S3StorageKey;
        public string S3StorageSecret;
        public string S3RegionEndPoint;
        public string S3UseHttp;
        public string S3ForcePathStyle;
        public string BucketName;
        public string S3FilePath;
        
        public string S3FileArchivePath;
        public bool S3BaseFileDeleted;            // indicates whether to move Base file from S3
        public string ProfileName;
        public List<string> S3PathsToMoveFromBaseToArchive;
        public string EncryptionType;
        public string EncryptionKey;
        public bool EncryptedOnDisk; 

        public SyncS3UploadFilePackageByClient()
        {
            MsgType = EnumMsgType.SyncS3UploadFilePackageByClient;
        }

        /// <summary>
        /// Up to S3FilePath, this follows the same layout as SyncS3UploadFileByClient. After that
        /// come S3FileArchivePath and S3BaseFileDeleted before ProfileName, so the two messages
        /// cannot be read in place of each other.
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
            payload.Add(S3FilePath);
            payload.Add(S3FileArchivePath);
            payload.Add(S3BaseFileDeleted);
            payload.Add(ProfileName);
            payload.Add(S3PathsToMoveFromBaseToArchive);
            payload.Add(EncryptionType);
            payload.Add(EncryptionKey);
            // As in SyncS3UploadFileByClient, EncryptedOnDisk is sent only when MsgVersion is
            // above 8. Version 8 gives eighteen values, and version 9 gives nineteen.
            if (MsgVersion > 8)
            {
                payload.Add(EncryptedOnDisk);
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
            S3FilePath = payload.ToString();
            S3FileArchivePath = payload.ToString();
            S3BaseFileDeleted = payload.ToBool();
            ProfileName = payload.ToString();
            S3PathsToMoveFromBaseToArchive = payload.ToStringList();
            EncryptionType = payload.ToString();
            EncryptionKey = payload.ToString();
            // At version 8 or lower the flag is not read and keeps its current value.
            if (MsgVersion > 8)
            {
                EncryptedOnDisk = payload.ToBool();
            }
        }

    }
}
