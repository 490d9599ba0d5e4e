/*
 * Reports the outcome of a chunked restore as a success flag followed by an error message, both
 * written and read in that order, under message type 234.
 */
using System;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Messaging;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class RestoreFromS3InChunksDone : SMessage
    {
        public bool Success;
        public string ErrorMsg;

        public RestoreFromS3InChunksDone()
        {
            MsgType = 234;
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
