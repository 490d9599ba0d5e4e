/*
 * Sends one checksum as a message of type SyncFileMD5. The byte array is the whole payload,
 * written as-is and read back as-is.
 */
using System;
using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    /// <summary>
    /// Carries a raw checksum byte array.
    /// </summary>
    [Serializable]
    public class SyncFileMD5 : SMessage
    {
        public byte[] Checksum;

        public SyncFileMD5()
        {
            MsgType = EnumMsgType.SyncFileMD5;
        }

        protected override void serialize(iStream payload)
        {

            // The array is the only field, so the payload layout is this single write.
            payload.Add(Checksum);
        }

        protected override void deserialize(iStream payload)
        {
            Checksum = payload.ToBytes();
        }
    }
}
