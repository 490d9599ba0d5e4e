/*
 * Carries a request to upload one file to S3-compatible storage as a single object. It holds the
 * sync operation id, the file's source path, date and size, the storage endpoint, credentials and
 * bucket, the target object path, a profile name, the encryption settings and a flag for whether
 * the file is encrypted on disk. The fields are written and read in declaration order.
 */
using System;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncS3UploadFileByClient:SMessage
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
        public string S3FilePath;
        public string ProfileName;
        public string EncryptionType;
        public string EncryptionKey;
        public bool EncryptedOnDisk;

        public SyncS3UploadFileByClient()
        {
            MsgType = EnumMsgType.SyncS3UploadFileByClient;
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
            payload.Add(S3FilePath);
            payload.Add(ProfileName);
            payload.Add(EncryptionType);
            payload.Add(EncryptionKey);
            // EncryptedOnDisk is on the wire only when MsgVersion is above 8. A version 8 message
            // ends after EncryptionKey with fifteen values, and a version 9 message adds the flag
            // as a sixteenth. This threshold differs from the version 1 checks used in other
            // messages here.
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
            ProfileName = payload.ToString();
            EncryptionType = payload.ToString();
            EncryptionKey = payload.ToString();
            // At version 8 or lower the flag is not read and keeps its current value, which is
            // false on a new instance.
            if (MsgVersion > 8)
            {
                EncryptedOnDisk = payload.ToBool();
            }
        }
    }
}
