/*
 * Defines messages for Exchange restore, for sync completion and for restoring a file from
 * S3-compatible storage. Each class writes and reads its fields in one fixed order.
 * RestoreFromS3ByClient also varies the length of that sequence by message version, so both ends
 * must agree on MsgVersion before reading.
 */
using System;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine.DataInterfaces.MsExchange;

namespace MeltaLio.Common.Messaging.Sync {
    // Msg type 431
    public class ExchangeRestoreGo : SMessage {
        /// <summary>
        /// Id to tell Sync Service which restoration this is for so it can be marked as done and removed from the list.
        /// </summary>
        public long RestoreItem;

        public string Domain;
        public string Server;
        public string User;
        public ExId StoreId;

        public string RestorePath;
        public DateTime RestoreDate;

        public bool Ok;
        public string Message;

        public long SyncId;

        public ExchangeRestoreGo() {
            MsgType = 431;
        }

        /// <summary>
        /// Builds the message from the transport's Payload alone; the transport's parsed type and
        /// target id are not used.
        /// </summary>
        public ExchangeRestoreGo(SMsgTransport t) {
            Deserialize(t.Payload);
        }

        protected override void serialize(iStream payload) {
            payload.Add(RestoreItem);
            payload.Add(Domain);
            payload.Add(Server);
            payload.Add(User);
            // StoreId must be set before serializing; it travels as its raw bytes and is rebuilt
            // into a new ExId on receipt.
            payload.Add(StoreId.Bytes);

            payload.Add(RestorePath);
            payload.Add(RestoreDate);

            payload.Add(Ok);
            payload.Add(Message);

            payload.Add(SyncId);
        }

        protected override void deserialize(iStream payload) {
            RestoreItem = payload.ToInt64();
            Domain = payload.ToString();
            Server = payload.ToString();
            User = payload.ToString();
            StoreId = new ExId(payload.ToBytes());

            RestorePath = payload.ToString();
            RestoreDate = payload.ToDateTime();

            Ok = payload.ToBool();
            Message = payload.ToString();

            SyncId = payload.ToInt64();
        }
    }

    // Msg type 402
    public class ExchangeSyncDone : SMessage {
        public EnumExSyncStatus SyncStatus;

        public ExchangeSyncDone() {
            MsgType = 402;
        }

        public ExchangeSyncDone(SMsgTransport t) {
            Deserialize(t.Payload);
        }

        protected override void serialize(iStream payload) {
            // The status travels as one byte, so only EnumExSyncStatus values up to 255
            // round-trip.
            payload.Add((byte)SyncStatus);
        }

        protected override void deserialize(iStream payload) {
            SyncStatus = (EnumExSyncStatus)payload.ToByte();
        }
    }

    /// <summary>
    /// [Serializable] marks the class for .NET runtime serialization, which is separate from the
    /// iStream wire format used by serialize and deserialize.
    /// </summary>
    [Serializable]
    public class RestoreFromS3ByClient : SMessage {

        /// <summary>
        /// SyncOpId is an Int32, unlike the long ids in the other messages here.
        /// </summary>
        public int SyncOpId;

        public string FullPath;
        public DateTime ModifiedDate;
        public Int64 Size;

        public string S3StorageURL;
        public string S3StorageKey;
        public string S3StorageSecret;
        public string S3RegionEndPoint;
        /// <summary>
        /// S3UseHttp and S3ForcePathStyle are carried as strings, not booleans, and are passed
        /// through unchanged.
        /// </summary>
        public string S3UseHttp;
        public string S3ForcePathStyle;
        public string BucketName;
        public string S3FileSrcPath;
        public string DestPathToRestore;
        public string EncryptionType;
        public string EncryptionKey;
        public bool EncryptedOnDisk;

        public RestoreFromS3ByClient() {
            MsgType = EnumMsgType.RestoreFromS3ByClient;
        }

        protected override void serialize(iStream payload) {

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
            payload.Add(S3FileSrcPath);
            payload.Add(DestPathToRestore);
            payload.Add(EncryptionType);
            payload.Add(EncryptionKey);

            // EncryptedOnDisk is appended only for versions above 8: at version 9 the payload has
            // 16 fields after the header, and at version 8 it has 15.
            if (MsgVersion > 8) {
                payload.Add(EncryptedOnDisk);
            }
        }

        protected override void deserialize(iStream payload) {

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
            S3FileSrcPath = payload.ToString();
            DestPathToRestore = payload.ToString();
            EncryptionType = payload.ToString();
            EncryptionKey = payload.ToString();

            // The reader decides by its own MsgVersion; if that differs from the writer's across
            // the 8/9 boundary, a bool is either left unread or read past the end of the fields.
            if (MsgVersion > 8) {
                // When skipped, EncryptedOnDisk keeps its default of false on a newly built
                // message.
                EncryptedOnDisk = payload.ToBool();
            }
        }
    }

    [Serializable]
    public class RestoreFromS3Done : SMessage {

        /// <summary>
        /// Success and ErrorMsg make up the whole payload, so the only detail about a failure is
        /// the ErrorMsg text.
        /// </summary>
        public bool Success;
        public string ErrorMsg;

        public RestoreFromS3Done() {
            MsgType = EnumMsgType.RestoreFromS3Done;
        }

        protected override void serialize(iStream payload) {

            payload.Add(Success);
            payload.Add(ErrorMsg);
        }

        protected override void deserialize(iStream payload) {

            Success = payload.ToBool();
            ErrorMsg = payload.ToString();
        }
    }
}
