namespace MeltaLio.Client.Api.Sync.MsExchange
{
	public class PipeConstants
	{
		// used by client also for connecting to service
        public const string PipeNameExchange = @"zalsaria\client\exchange";
		/// <summary>
		/// Size of the read buffer in bytes. Larger messages are assembled over several reads.
		/// </summary>
		public const int PipeBufferSize = 512000;
		/// <summary>
		/// A short timeout, because connect() retries and starts the service.
		/// </summary>
		public const int ClientConnectTimeoutMs = 1000;

	}
}
