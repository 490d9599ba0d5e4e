/*
 * Cache record that adds local ids, size and an MD5 to the base fields and round-trips them
 * through an iStream. fromBytes reads the fields in exactly the order ToBytes writes them: ids,
 * type byte, time, three longs, then the MD5 bytes. Both methods must change together, or a stored
 * record would be read back into the wrong fields.
 */
using System.Reflection.Emit;

using MeltaLio.Common.Machine.DataInterfaces.MsExchange;

using MeltaLio.Common.Functions;


namespace MeltaLio.Client.Api.Sync.MsExchange.Item
{
    public class DataItem : CacheItem
    {
        public long Id;
        public long ParentId;
        public long Size;
        public byte[] Md5;

        public DataItem()
        {
        }

        public DataItem(byte[] data)
        {
            fromBytes(data);
        }

        protected override void fromBytes(byte[] data)
        {
            iStream iStream = new iStream(data);
            ExId = new ExId(iStream.ToBytes());
            ExParentId = new ExId(iStream.ToBytes());
            ItemType = (EnumCacheItemType)iStream.ToByte();
            Modified = iStream.ToDateTime();
            Id = iStream.ToInt64();
            ParentId = iStream.ToInt64();
            Size = iStream.ToInt64();
            Md5 = iStream.ToBytes();
        }

        public override byte[] ToBytes()
        {
            iStream oStream = new iStream();
            oStream.Add(ExId.Bytes);
            oStream.Add(ExParentId.Bytes);
            // ItemType is narrowed to one byte, so its enum values must fit in 0 to 255 to survive
            // the round trip.
            oStream.Add((byte)ItemType);
            oStream.Add(Modified);
            oStream.Add(Id);
            oStream.Add(ParentId);
            oStream.Add(Size);
            oStream.Add(Md5);

            return oStream.ExportToBytes();
        }
    }
}
