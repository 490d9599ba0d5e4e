/*
 * Messages that move file content during sync. SyncMatchFinish carries a whole-file MD5,
 * SyncFilePackage a block of data at an offset with its own MD5, and SyncPatchPackage a data block
 * with a declared length and an Int64 field I. Each is a flat SMessage whose fields are read back
 * in the order they were written.
 */
using System;

using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncMatchFinish : SMessage
    {
        public byte[] FileMD5;

        public SyncMatchFinish()
        {
            MsgType = EnumMsgType.SyncMatchFinish;
        }

        protected override void serialize(iStream payload)
        {
            payload.Add(FileMD5);
        }

        protected override void deserialize(iStream payload)
        {
            FileMD5 = payload.ToBytes();
        }

    }

    [Serializable]
    public class SyncFilePackage : SMessage
    {
        public long Offset;
        public byte[] Data;
        public byte[] MD5;

        public SyncFilePackage()
        {
            MsgType = EnumMsgType.SyncFilePackage;
        }

        /// <summary>
        /// Offset first, then the data bytes, then the MD5 bytes; both arrays go through the
        /// stream's byte-array methods.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            payload.Add(Offset);
            payload.Add(Data);
            payload.Add(MD5);
        }

        protected override void deserialize(iStream payload)
        {
            Offset = payload.ToInt64();
            Data = payload.ToBytes();
            MD5 = payload.ToBytes();
        }

    }

    [Serializable]
    public class SyncPatchPackage : SMessage
    {
        public int PackageLength;
        public byte[] Data;

        public long I;

        public SyncPatchPackage()
        {
            MsgType = EnumMsgType.SyncPatchPackage;
        }

        /// <summary>
        /// Wire order is PackageLength, I, Data, which differs from the declaration order;
        /// deserialize follows the wire order.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            payload.Add(PackageLength);
            payload.Add(I);
            payload.Add(Data);
        }

        protected override void deserialize(iStream payload)
        {
            PackageLength = payload.ToInt32();
            I = payload.ToInt64();
            Data = payload.ToBytes();
        }

    }
}
