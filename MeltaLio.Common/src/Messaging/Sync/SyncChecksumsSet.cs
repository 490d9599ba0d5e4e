/*
 * Carries a batch of checksum pairs for one sync operation. Each SyncChecksums holds a 32-bit Sum1
 * and a byte-array Sum2, and SyncChecksumsSet writes the operation id, an Int32 count, then each
 * pair in array order.
 */
using System;
using System.Collections.Generic;

using MeltaLio.Common.Functions;

namespace MeltaLio.Common.Messaging.Sync
{
    [Serializable]
    public class SyncChecksums
    {
        public uint Sum1;
        public byte[] Sum2;

        public void Serialize( iStream stream )
        {
            stream.Add( Sum1 );
            stream.Add( Sum2 );
        }

        public void Deserialize( iStream stream )
        {
            Sum1 = stream.ToUInt32();
            Sum2 = stream.ToBytes();
        }
    }

    [Serializable]
    public class SyncChecksumsSet : SMessage
    {
        public int SyncOpId;
        public SyncChecksums[] Set;

        public SyncChecksumsSet()
        {
            MsgType = EnumMsgType.SyncChecksumsSet;
        }

        /// <summary>
        /// Set must be non-null because its Length is read directly; an empty array sends a count
        /// of 0.
        /// </summary>
        protected override void serialize(iStream payload)
        {
            payload.Add(SyncOpId);
            payload.Add(Set.Length);
            foreach (SyncChecksums sum in Set)
            {
                sum.Serialize(payload);
            }
        }

        /// <summary>
        /// The receiver always gets a non-null array sized by the count that was read.
        /// </summary>
        protected override void deserialize(iStream payload)
        {
            SyncOpId = payload.ToInt32();
            int len = payload.ToInt32();
            List<SyncChecksums> set = new List<SyncChecksums>();
            for (int i = 0; i < len; i++)
            {
                SyncChecksums sum = new SyncChecksums();
                sum.Deserialize(payload);
                set.Add(sum);
            }
            Set = set.ToArray();
        }
    }
}
