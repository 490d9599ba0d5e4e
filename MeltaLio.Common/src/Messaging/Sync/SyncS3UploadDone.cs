/*
 * Returns an upload result as a bool followed by an error text. There is no version gate, so both
 * ends must agree on this two-field layout.
 */
using System;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    /// <summary>
    /// Reply to SyncS3UploadFileByClient (type 116).
    /// </summary>
    [Serializable]
    public class SyncS3UploadDone : SMessage
    {
        public bool Success;
        /// <summary>
        /// Serialize writes this whatever Success holds, so it is always on the wire.
        /// </summary>
        public string ErrorMsg;

        public SyncS3UploadDone()
        {
            MsgType = EnumMsgType.SyncS3UploadDone;
        }
        protected override void serialize(iStream payload)
        {
            payload.Add(Success);
            payload.Add(ErrorMsg);
        }

        protected override void deserialize(iStream payload)
        {
            Success = payload.ToBool();
            ErrorMsg = payload.ToString();
        }
    }
}
