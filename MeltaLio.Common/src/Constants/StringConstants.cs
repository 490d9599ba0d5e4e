/*
 * Holds fixed message texts for the sync service as shared static read-only strings.
 */
namespace MeltaLio.Common.Constants
{
    /// <summary>
    /// Fixed message texts shared by the sync service.
    /// </summary>
    public static class StringConstants
    {
        public static readonly string SYNC_SERVICE_SHUTDOWN = "Service Shutdown";
        public static readonly string SYNC_SERVICE_CONNECTION_NAME = "Service";
        /// <summary>
        /// This log text and the shorter mail text below describe the same storage connection
        /// failure.
        /// </summary>
        public static readonly string STORAGE_CONNECTION_FAILED = "Unable to sync file with storage service. Unable to connect with storage service.";
        public static readonly string STORAGE_CONNECTION_EMAIL_MSG = "Unable to connect with storage service.";
    }
}
