/*
 * Cache record for one pending change in the Exchange queue, adding user, sync id, action, store
 * id and path to the base fields. It is serialized to bytes through an iStream and read back in
 * the same field order, so ToBytes and fromBytes must stay in step.
 */
using System;

using System.Reflection.Emit;

using MeltaLio.Common.Machine.DataInterfaces.MsExchange;

namespace MeltaLio.Client.Api.Sync.MsExchange.Item
{
   public class QueueItem : CacheItem
   {
      public string User;
      public long SyncId;
      public EnumQueueAction Action;
      public ExId ExStoreId;
      public string Path;

      public QueueItem()
      {
      }

      public QueueItem(byte[] data)
      {
         fromBytes(data);
      }

      protected override void fromBytes(byte[] data)
      {
         MeltaLio.Common.Functions.iStream iStream = new MeltaLio.Common.Functions.iStream(data);
         ExId = new ExId(iStream.ToBytes());
         ExParentId = new ExId(iStream.ToBytes());
         ItemType = (EnumCacheItemType)iStream.ToByte();
         Modified = iStream.ToDateTime();
         User = iStream.ToString();
         SyncId = iStream.ToInt64();
         // Action travels as a ushort, so its enum values must fit in 16 bits.
         Action = (EnumQueueAction)iStream.ToUInt16();
         ExStoreId = new ExId(iStream.ToBytes());
         Path = iStream.ToString();
      }

      public override byte[] ToBytes()
      {
         MeltaLio.Common.Functions.iStream oStream = new MeltaLio.Common.Functions.iStream();
         // ExId, ExParentId and ExStoreId are dereferenced here, so all three must be set before
         // serializing.
         oStream.Add(ExId.Bytes);
         oStream.Add(ExParentId.Bytes);
         oStream.Add((byte)ItemType);
         oStream.Add(Modified);
         oStream.Add(User);
         oStream.Add(SyncId);
         oStream.Add((ushort)Action);
         oStream.Add(ExStoreId.Bytes);
         oStream.Add(Path);
         return oStream.ExportToBytes();
      }
   }
}
