/*
 * Reports the result of a folder-structure pass as a flag and a text. Both are written and read in
 * one fixed order, with no version check.
 */
using System;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    /// <summary>
    /// Type 210. Success comes first, then Message.
    /// </summary>
    [Serializable]
    public class SyncFolderStructureDone : SMessage
    {
        public bool Success;
        public string Message;

        public SyncFolderStructureDone()
        {
            MsgType = EnumMsgType.SyncFolderStructureDone;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(Success);
            payload.Add(Message);
        }

        protected override void deserialize(iStream payload)
        {
            // This read order mirrors serialize. Swapping the two reads would misread both fields.
            Success = payload.ToBool();
            Message = payload.ToString();
        }
    }
}
