/*
 * Sends one string as the entire payload of a SyncSkipFile message. There is no version gate.
 */
using System;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    /// <summary>
    /// Carries only a text message.
    /// </summary>
    [Serializable]
    public class SyncSkipFile : SMessage
    {
        public string Message;

        public SyncSkipFile()
        {
            MsgType = EnumMsgType.SyncSkipFile;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Message);
        }

        protected override void deserialize(iStream payload)
        {
            // A field added later must be read after this one, in the same order serialize writes
            // it.
            Message = payload.ToString();
        }
    }
}
