/*
 * Reads three debug flags and two sizing limits from the application settings once, in the static
 * constructor, and exposes them as read-only static properties.
 */
using System;
using System.Configuration;
using MeltaLio.Common.Machine;

namespace MeltaLio.Client.Api.Config
{
	public static class SettingsConfig
	{
        // Private statics
        private static Boolean zalrovelDebugEnabled;
        private static Boolean testingAgentEnabled;
        private static Boolean vssDebugEnabled;
        private static Int32 diskReadBufferSize;
        private static Int32 maxMessageQueue;

		static SettingsConfig()
		{
            Boolean.TryParse(ConfigurationManager.AppSettings["ZalrovelDebug"], out zalrovelDebugEnabled);
            Boolean.TryParse(ConfigurationManager.AppSettings["TestingAgent"], out testingAgentEnabled);
            Boolean.TryParse(ConfigurationManager.AppSettings["VSSDebug"], out vssDebugEnabled);
            Int32.TryParse(ConfigurationManager.AppSettings["DiskReadBufferSize"], out diskReadBufferSize);
			// TryParse leaves false or 0 when a key is missing or cannot be parsed, so each flag
			// defaults to off.
			Int32.TryParse(ConfigurationManager.AppSettings["MaxMessageQueue"], out maxMessageQueue);

            // A missing, zero or negative value falls back to a default: 262144 (256 × 1024) for
            // the disk read buffer and 100 for the message queue limit.
            if (diskReadBufferSize <= 0) diskReadBufferSize = 262144;
            if (maxMessageQueue <= 0) maxMessageQueue = 100;
		}

        public static Boolean ZalrovelDebugEnabled
        {
            get { return zalrovelDebugEnabled; }
        }

        public static Boolean TestingAgentEnabled
        {
            get { return testingAgentEnabled; }
        }

        public static Boolean VSSDebugEnabled
        {
            get { return vssDebugEnabled; }
        }
        
        public static Int32 DiskReadBufferSize
        {
            get { return diskReadBufferSize; }
        }

		public static Int32 MaxMessageQueue
		{
			get { return maxMessageQueue; }
		}
    }
}
