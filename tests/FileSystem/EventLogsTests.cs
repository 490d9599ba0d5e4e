/*
 * Writes three tagged warning entries to the application event log through
 * System.Diagnostics.EventLog. It then checks that WindowsEventLogs.ReadLogs pages them newest
 * first, and that it returns an empty page once the start index reaches the reported total.
 */
using System;
using System.Diagnostics;
using MeltaLio.Client.Windows.EventLogs;
using Xunit;

namespace Tests.FileSystem
{
    // Mono keeps event logs in files under MONO_EVENTLOG_TYPE=local:<folder> (test.sh: bin/eventlog).
    public class EventLogsTests
    {
        [Fact]
        public void ReadLogsReturnsNewestEntriesFirstAndNothingPastTheEnd()
        {
            const string source = "Tests.FileSystem";
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, "application");
            // A fresh tag on each run lets the assertions pick out this run's entries among older
            // ones already in the log.
            string tag = Guid.NewGuid().ToString("N");
            for (int i = 1; i <= 3; i++)
                EventLog.WriteEntry(source, tag + " " + i, EventLogEntryType.Warning);

            int total;
            var items = new WindowsEventLogs().ReadLogs("application", 0, 2, out total);
            Assert.True(total >= 3);
            Assert.Equal(new[] { tag + " 3", tag + " 2" }, new[] { items[0].Message, items[1].Message });
            Assert.Equal(source, items[0].Source);
            Assert.Equal((int)EventLogEntryType.Warning, items[0].EntryType);

            // Starting at total, one past the last index, must give an empty list. The call also
            // overwrites total through its out parameter.
            Assert.Empty(new WindowsEventLogs().ReadLogs("application", total, 5, out total));
        }
    }
}
