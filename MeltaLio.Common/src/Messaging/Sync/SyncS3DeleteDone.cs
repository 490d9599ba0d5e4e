/*
 * Reports whether a delete finished, as a success flag followed by an error message, under message
 * type 130. deserialize reads the two fields in the order serialize writes them.
 */
using System;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncS3DeleteDone : SMessage
    {
        public bool Success;
        public string ErrorMsg;

        public SyncS3DeleteDone()
        {
            MsgType = 130;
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
