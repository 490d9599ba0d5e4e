/*
 * Result of fetching a whole Exchange item: metadata pairs, a path to its TNEF file, or an error
 * text.
 */
using System.Collections.Generic;

using MeltaLio.Common.Machine.DataInterfaces.MsExchange;

namespace MeltaLio.Client.Api.Sync.MsExchange.Item
{
   public class FullItem : CacheItem
   {
      public const int PacketLen = 200000;

      public Dictionary<string, string> Meta = null;
      public string TnefPath = null;
      public string Error = null;

      public FullItem()
      {
      }
   }
}
