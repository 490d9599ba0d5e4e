/*
 * Sync status record for one Exchange domain and server, serialized through an iStream as two
 * strings and a status byte, and read back in that order.
 */
using System.Reflection.Emit;

using MeltaLio.Common.Machine.DataInterfaces.MsExchange;

namespace MeltaLio.Client.Api.Sync.MsExchange.Item
{
	public class SyncItem
	{
		public string Domain;
		public string Server;
		public EnumExSyncStatus Status;

		public SyncItem()
		{
		}

		public SyncItem(byte[] data)
		{
			fromBytes(data);
		}

		protected void fromBytes(byte[] data)
		{
			MeltaLio.Common.Functions.iStream iStream = new MeltaLio.Common.Functions.iStream(data);
			Domain = iStream.ToString();
			Server = iStream.ToString();
			Status = (EnumExSyncStatus)iStream.ToByte();
		}

		public byte[] ToBytes()
		{
			MeltaLio.Common.Functions.iStream oStream = new MeltaLio.Common.Functions.iStream();
			oStream.Add(Domain);
			oStream.Add(Server);
			// Status is stored as one byte, so enum values above 255 would not round-trip.
			oStream.Add((byte)Status);
			return oStream.ExportToBytes();
		}

	}
}
