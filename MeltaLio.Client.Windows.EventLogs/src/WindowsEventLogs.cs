/*
 * Reads one page of entries from the local Windows application, system or security event log,
 * newest first, and copies each into the shared EventLogItem shape. The caller gives an offset
 * counted back from the newest entry and a page size, and gets the log's full entry count through
 * totalCount. Any exception is logged and the items read so far are returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Machine.DataInterfaces;

namespace MeltaLio.Client.Windows.EventLogs
{
    public class WindowsEventLogs : MachineEventLogs
    {
        public override List<EventLogItem> ReadLogs(string logName, int index, int limit, out int totalCount)
        {
            totalCount = 0;
            var list = new List<EventLogItem>();

            try
            {
                var machineName = ".";

                // The comparison is case-sensitive, so any other name, even "Application", returns
                // an empty list with totalCount left at zero.
                if ((logName == "application") || (logName == "system") || (logName == "security"))
                {
                    using (EventLog log = new EventLog(logName, machineName))
                    {
                        // this is an array, do not do OrderBy or anything on it.
                        EventLogEntry entry;
                        EventLogEntryCollection entries = log.Entries;
                        totalCount = entries.Count;

                        // start at this index
                        int ix = totalCount - (index + 1);

                        // Example: with 100 entries, index 0 and limit 10, ix starts at 99 and
                        // entries 99 down to 90 are read. An index of 100 or more makes ix
                        // negative, so no items are returned.
                        while (list.Count < limit && ix >= 0)
                        {
                            entry = entries[ix];

                            // use MeltaLio's abstraction
                            EventLogItem item = new EventLogItem();
                            item.Category = entry.Category;
                            item.CategoryNumber = entry.CategoryNumber;
                            item.EntryType = (int)(entry.EntryType);
                            item.Index = entry.Index;
                            item.Message = entry.Message;
                            item.Source = entry.Source;
                            // Times are returned in UTC rather than machine-local time.
                            item.TimeGenerated = entry.TimeGenerated.ToUniversalTime();
                            item.UserName = entry.UserName;

                            list.Add(item);
                            ix--;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception("Read Event Logs", ex);
            }

            return list;
        }
    }
}
