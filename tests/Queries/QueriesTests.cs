/*
 * Shares one StandInServer and one logged-on XDSApi, built once by QueriesFixture, across every
 * test in the class. Each test types an operator command on the server and reads the client's
 * reply. The reply helper sends the command and waits for a new output line containing the
 * expected marker. The tests check that line for folder listings, paged event logs, and log
 * download and progress replies. Others check how notifications reach ServiceInteract and when
 * WatchDog resets.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MeltaLio.Client.Api;
using MeltaLio.Client.Windows.EventLogs;
using MeltaLio.Common.Functions;
using Tests.Server;
using Xunit;

namespace Tests.Queries
{
    /// <summary>
    /// The server's queries and maintenance orders, typed on the stand-in and answered by the
    /// client's own handlers (XDSApi, WatchDog) over a logged-on connection.
    /// </summary>
    public class QueriesTests : IClassFixture<QueriesFixture>
    {
        private readonly QueriesFixture gF;

        public QueriesTests(QueriesFixture f)
        {
            gF = f;
        }

        private string reply(string command, string expected)
        {
            // Notes the output length and how many lines already hold the marker, so replies left
            // by earlier tests on the shared server are not mistaken for this one.
            int from = gF.Server.Output.Length, seen = gF.Server.Output.Split('\n').Count(l => l.Contains(expected));
            gF.Server.Server.Command(command);
            // Waits for seen + 1 occurrences; on time-out, the whole server output becomes the
            // failure message.
            Assert.True(gF.Server.WaitFor(expected, seen + 1), gF.Server.Output);
            // Returns the last matching line written after the command was sent.
            return gF.Server.Output.Substring(from).Split('\n').Last(l => l.Contains(expected));
        }

        [Fact]
        public void FoldersOfAnEmptyPathAreTheReadyDrives()
        {
            // With no path, the client answers with its ready drives, and the list begins with the
            // root '/'.
            Assert.Contains("Folders=['/'", reply("folders", "685 ClientRetFolders"));
        }

        [Fact]
        public void EventLogsArePagedNewestFirst()
        {
            const string source = "Tests.Queries";
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, "application");
            string tag = Guid.NewGuid().ToString("N");
            // Four entries are written, so in newest-first order they read 4, 3, 2, 1.
            for (int i = 1; i <= 4; i++)
                EventLog.WriteEntry(source, tag + " " + i);

            // Asks for two entries starting at index 2, which in newest-first order are entries 2
            // and 1.
            string line = reply("eventlogs application 2 2", "683 ClientRetEventLogs");
            int second = line.IndexOf("Message='" + tag + " 2'"), first = line.IndexOf("Message='" + tag + " 1'");
            // Entry 2 must come before entry 1 in the line, and entry 3 must not appear at all.
            Assert.True(second > 0 && first > second, line);
            Assert.DoesNotContain(tag + " 3", line);
        }

        [Fact]
        public void LogDownloadRefusesAFolderOutsideTheCacheAndTheCacheItself()
        {
            string folder = Path.Combine(gF.Server.Folder, "not-cache");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "armalogs.zip"), new byte[100]);

            // A folder outside the cache yields zero bytes, and the zip file in it is left in
            // place.
            Assert.Contains("0 bytes (Totalbytes 0)", reply("logdownload " + folder, "689 ClientRetDownloadZalrovelLogs"));
            Assert.True(File.Exists(Path.Combine(folder, "armalogs.zip")));

            // The cache root, named with a trailing separator, holding another request's folder.
            string cache = Path.Combine(PathUtils.GetZalrovelTempPath(), "Cache"), other = Path.Combine(cache, "Log_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(other);
            try
            {
                // The cache root itself, given with a trailing separator, is refused too, and
                // another request's folder under it survives.
                Assert.Contains("0 bytes (Totalbytes 0)", reply("logdownload " + cache + Path.DirectorySeparatorChar, "689 ClientRetDownloadZalrovelLogs"));
                Assert.True(Directory.Exists(other));
            }
            finally { if (Directory.Exists(other)) Directory.Delete(other, true); }
        }

        [Fact]
        public void LogProgressOfAFolderWithNeitherMarkerNorZipIsMinusOne()
        {
            string folder = Path.Combine(gF.Server.Folder, "no-zip");
            Directory.CreateDirectory(folder);
            // A folder holding neither a marker nor a zip reports Totalbytes -1.
            Assert.Contains("{Totalbytes=-1}", reply("logprogress " + folder, "693 ClientRetProgressZalrovelLogs"));
        }

        [Fact]
        public void NotificationsAreEchoedAndOnlyUninstallGoesToTheService()
        {
            int calls = 0;
            // The handler counts the messages passed on to the service and returns null. It is
            // reset in finally because the Api is shared.
            gF.Api.ServiceInteract = m => { Interlocked.Increment(ref calls); return null; };
            try
            {
                // Notification 447 is echoed by the server and passed on once to ServiceInteract.
                reply("notify 447", "901 MachineNotification {MachineId=" + gF.Server.MachineId + ", NotifyType=447");
                Assert.Equal(1, calls);
                // Notification 449 is echoed as well, but the count stays at 1.
                reply("notify 449", "901 MachineNotification {MachineId=" + gF.Server.MachineId + ", NotifyType=449");
                Assert.Equal(1, calls);
                // WaitFor counts over the whole server output, so the 2 includes any config
                // request made before this test.
                Assert.True(gF.Server.WaitFor("service config requested", 2), gF.Server.Output);
            }
            finally { gF.Api.ServiceInteract = null; }
        }

        [Fact]
        public void WatchdogResetsOnlyAfterAPeriodWithoutTraffic()
        {
            // The timer handler is private and invoked directly, so the test decides when each
            // check happens instead of waiting for a timer.
            var dog = new WatchDog(gF.Api);
            int resets = 0;
            dog.DoReset = () => resets++;
            MethodInfo elapsed = typeof(WatchDog).GetMethod("gTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance);

            long before = gF.Api.ComsChanelBytesTransfered;
            gF.Api.RequestMachineSummary();
            // Polls up to 100 times at 50 ms until the summary request has moved bytes, so the
            // first check sees traffic.
            for (int i = 0; i < 100 && gF.Api.ComsChanelBytesTransfered == before; i++) Thread.Sleep(50);
            // The first check follows traffic, so there is no reset.
            elapsed.Invoke(dog, new object[] { null, null });
            Assert.Equal(0, resets);

            // The second check sees no traffic since the first: one reset, and the server receives
            // a watchdog log sent while still authenticated.
            elapsed.Invoke(dog, new object[] { null, null });
            Assert.Equal(1, resets);
            Assert.True(gF.Server.WaitFor("445 MachineWatchdogLog {WasAuthenticated=True"), gF.Server.Output);
        }
    }

    public sealed class QueriesFixture : IDisposable
    {
        public StandInServer Server { get; } = new StandInServer();
        public XDSApi Api { get; }

        public QueriesFixture()
        {
            // Only this shared Api is given WindowsEventLogs, which the eventlogs command reads
            // through.
            Api = new XDSApi("Test", null, null, new WindowsEventLogs());
            var arrived = new ManualResetEventSlim();
            Api.MachineServiceConfigArrived += cfg => arrived.Set();
            Api.SetAccount(Server.MachineId, Server.Key, false, false, false);
            // Waits up to 20 seconds for the service config; the result is not checked here.
            arrived.Wait(20000);
            // Selects this machine on the server so later operator commands go to it.
            Server.Server.Command("device " + Server.MachineId);
        }

        public void Dispose()
        {
            // The client is closed before the server is disposed.
            Api.Close();
            Server.Dispose();
        }
    }
}
