/*
 * Writes a message to the Windows event log under the caller's source, mapping the three-level
 * EventID to an entry type, and routes any write failure to the program's own log.
 */
using System.Diagnostics;

namespace MeltaLio.Common.Logging
{
    /// <summary>
    /// Writes to the Application event log under the caller's source.
    /// </summary>
    public static class EventLogHelper
    {
        public enum EventID
        {
            Info = 1,
            Warning = 2,
            Error = 3,
        }

        public static void LogEvent(string message, EventID id, string source)
        {
            // Any value other than Error or Warning, including an undefined cast, becomes
            // Information.
            EventLogEntryType type = id == EventID.Error ? EventLogEntryType.Error : id == EventID.Warning ? EventLogEntryType.Warning : EventLogEntryType.Information;
            try
            {
                // The enum's numeric value doubles as the event id, so Info entries carry id 1.
                EventLog.WriteEntry(source, message, type, (int)id);
            }
            catch (System.Exception ex)
            {
                // The exception is logged and swallowed, so callers never see it.
                Log.Error("EventLogHelper", "LogEvent", "Writing to the event log failed: {0}", ex.Message);
            }
        }
    }
}
