/*
 * Header sent during sync for one file, carrying the operation id, the path, the new size and
 * modified date, the offset and count of a range, and three length fields. PackageResumeCount is
 * written and read only when MsgVersion is above 0.
 */
using System;

using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncChecksumHeader : SMessage
    {
        public int SyncOpId;

        public string FullPath;
        public long NewFileSize;
        public DateTime NewModifiedDate;
        public long Offset;
        public long Count;

        public int BLength;
        public int S2Length;
        public int Remainder;

        //version 1
        public long PackageResumeCount;

        public SyncChecksumHeader()
        {
            MsgType = EnumMsgType.SyncChecksumHeader;
            // Starts at version 0, so PackageResumeCount is left out unless the sender raises
            // MsgVersion before serializing.
            MsgVersion = 0;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(SyncOpId);
            payload.Add(FullPath);
            payload.Add(NewFileSize);
            payload.Add(NewModifiedDate);
            payload.Add(Offset);
            payload.Add(Count);
            payload.Add(BLength);
            payload.Add(S2Length);
            payload.Add(Remainder);

            if (MsgVersion > 0)
            {
                payload.Add(PackageResumeCount);
            }
        }

        protected override void deserialize(iStream payload)
        {
            SyncOpId = payload.ToInt32();
            FullPath = payload.ToString();
            NewFileSize = payload.ToInt64();
            NewModifiedDate = payload.ToDateTime();
            Offset = payload.ToInt64();
            Count = payload.ToInt64();
            BLength = payload.ToInt32();
            S2Length = payload.ToInt32();
            Remainder = payload.ToInt32();

            // Relies on MsgVersion already holding the sender's version; if the two sides
            // disagree, the trailing Int64 is either left unread or read from bytes that were
            // never written.
            if (MsgVersion > 0)
            {
                PackageResumeCount = payload.ToInt64();
            }
        }
    }
}
