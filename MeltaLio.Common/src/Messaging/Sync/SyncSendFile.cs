/*
 * Asks for a file to be sent, naming the sync operation, the file path, an offset, the
 * modification date and the size. The id goes out as a 32-bit int, and the offset and size go out
 * as 64-bit values. serialize and deserialize keep the same five-field order, with Offset between
 * the path and the date.
 */
using System;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncSendFile : SMessage
    {
        public int SyncOpId;
        public string FullPath;
        public long Offset;
        public DateTime ModifiedDate;
        public long Size;

        public SyncSendFile()
        {
            MsgType = EnumMsgType.SyncSendFile;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(SyncOpId);
            payload.Add(FullPath);
            payload.Add(Offset);
            payload.Add(ModifiedDate);
            payload.Add(Size);
        }

        protected override void deserialize(iStream payload)
        {
            SyncOpId = payload.ToInt32();
            FullPath = payload.ToString();
            Offset = payload.ToInt64();
            ModifiedDate = payload.ToDateTime();
            Size = payload.ToInt64();
        }
    }
}
