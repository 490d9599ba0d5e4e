/*
 * Base record for Exchange cache items, holding the Exchange id, parent id, item type and
 * modification time; subclasses override fromBytes and ToBytes to serialize them.
 */
using System;

using MeltaLio.Common.Machine.DataInterfaces.MsExchange;

namespace MeltaLio.Client.Api.Sync.MsExchange.Item
{
   public class CacheItem
   {
      public ExId ExId;
      public ExId ExParentId;
      public EnumCacheItemType ItemType;
      public DateTime Modified;

      //key is built from parent and id
      private byte[] gKey;

      public CacheItem()
      {
      }

      protected virtual void fromBytes(byte[] data)
      {
      }

      public virtual byte[] ToBytes()
      {
         return null;
      }

      public byte[] Key()
      {
         // Built on the first call and then reused, so the key keeps the ids that were set at that
         // moment.
         if (gKey == null)
         {
            gKey = Key(this.ExParentId, this.ExId);
         }
         return gKey;
      }

      /// <summary>
      /// Parent bytes come first, then item bytes: a 2-byte parent and a 3-byte id give a 5-byte
      /// key with the id starting at offset 2.
      /// </summary>
      public static byte[] Key(ExId parent, ExId id)
      {
         byte[] key = new byte[parent.Bytes.Length + id.Bytes.Length];
         System.Buffer.BlockCopy(parent.Bytes, 0, key, 0, parent.Bytes.Length);
         System.Buffer.BlockCopy(id.Bytes, 0, key, parent.Bytes.Length, id.Bytes.Length);
         return key;
      }
   }
}
