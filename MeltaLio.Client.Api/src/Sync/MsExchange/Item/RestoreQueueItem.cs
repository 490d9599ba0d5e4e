/*
 * Restore queue record holding an id and a modification time, serialized through an iStream as a
 * long followed by a date; fromBytes reads them back in that same order.
 */
using System;

using System.Reflection.Emit;

namespace MeltaLio.Client.Api.Sync.MsExchange.Item
{
	public class RestoreQueueItem
	{
		public long Id;
		public DateTime Modified;

		public RestoreQueueItem()
		{
		}

		public RestoreQueueItem(byte[] data)
		{
			fromBytes(data);
		}

		protected void fromBytes(byte[] data)
		{
			MeltaLio.Common.Functions.iStream iStream = new MeltaLio.Common.Functions.iStream(data);
			Id = iStream.ToInt64();
			Modified = iStream.ToDateTime();
		}

		public byte[] ToBytes()
		{
			MeltaLio.Common.Functions.iStream oStream = new MeltaLio.Common.Functions.iStream();
			oStream.Add(Id);
			oStream.Add(Modified);
			return oStream.ExportToBytes();
		}
	}
}
