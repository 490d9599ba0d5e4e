/*
 * Tests SyncState's bookkeeping and the Controller's queue with no server: syncs are added to
 * SyncState.Instance by hand as if running, and StartSync can only queue paths. SyncState.Instance
 * is shared by all tests, so Dispose aborts and ends every sync of the two profiles before
 * cleaning up. ExInterfaceTests drive ExInterface's private pipe handler and its database check.
 */
using System;
using System.IO;
using System.Reflection;
using MeltaLio.Client.Api;
using MeltaLio.Client.Api.Messaging.Info.ClientMsExchange;
using MeltaLio.Client.Api.Sync;
using MeltaLio.Client.Api.Sync.MsExchange;
using MeltaLio.Client.Api.SyncControl;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.Machine;
using Tests.Server;
using Xunit;

namespace Tests.ClientApiSync
{
    /// <summary>
    /// The running-sync list (SyncState) and the controller's queue with no server: syncs the
    /// controller counts as running are added to SyncState directly, and nothing queued can reach
    /// a server since the API is not logged on.
    /// </summary>
    public class SyncControlTests : IDisposable
    {
        readonly XDSApi gApi;
        readonly Controller gControl;
        /// <summary>
        /// Dispose clears the shared SyncState by these two profile ids.
        /// </summary>
        readonly Profile gFiles = new Profile { Id = 71, Name = "Files", Enabled = true, SyncType = EnumSyncType.File };
        readonly Profile gSystem = new Profile { Id = 72, Name = "System", Enabled = true, SyncType = EnumSyncType.SystemState };

        public SyncControlTests()
        {
            ClientSettings.Ensure();
            gApi = new XDSApi("Test", null, null, null);
            gControl = new Controller(gApi);
        }

        public void Dispose()
        {
            foreach (var p in new[] { gFiles, gSystem })
            {
                gControl.AbortProfileSync(p.Id);
                // Each leftover sync is ended with SyncDone so a later test does not see it still
                // running.
                foreach (var sync in SyncState.Instance.GetSyncByProfile(p.Id))
                    sync.SyncDone("", false);
            }
            gControl.Cleanup();
            gApi.Close();
        }

        [Fact]
        public void ItemDoneAfterPartialProgressBringsTheTotalToItsSize()
        {
            var sync = new SyncState.Sync(1, EnumSyncType.File, false, "/p", "");
            sync.AddDataItem("/p/a", 1000, DateTime.UtcNow);
            // 400 of 1000 bytes reported, then the item finishes: the total must end at 1000, not
            // 1400.
            sync.UpdateDataItem("/p/a", 400);
            sync.DataItemDone("/p/a", 1000, true, "");
            Assert.Equal(1000, sync.TotalPosition);
        }

        [Fact]
        public void SecondSyncOnAStoredPathEndingLeavesTheStoredOne()
        {
            var first = SyncState.Instance.AddSync(gFiles.Id, EnumSyncType.File, false, "/twice", "");
            // Two syncs on one path; ending the second must leave the first findable by that path.
            var second = SyncState.Instance.AddSync(gFiles.Id, EnumSyncType.File, false, "/twice", "");
            second.SyncDone("", false);
            Assert.Same(first, SyncState.Instance.GetSyncByPath("/twice"));
        }

        [Fact]
        public void AbortStopsTheRunningSyncAndDropsTheQueuedPath()
        {
            var running = SyncState.Instance.AddSync(gFiles.Id, EnumSyncType.File, false, "/running", "");
            gControl.StartSync(gFiles, "/queued", true);
            gControl.AbortProfileSync(gFiles.Id);
            // Abort must both empty the queue for the profile and set Abort on the running sync.
            Assert.Equal(0, gControl.SyncQueueCount());
            Assert.True(running.Abort);
        }

        [Fact]
        public void QueuedPathsWaitWhileASyncTheyMayNotRunBesideIsRunning()
        {
            // No file sync while system state runs...
            var system = SyncState.Instance.AddSync(gSystem.Id, EnumSyncType.SystemState, false, "/system", "");
            gControl.StartSync(gFiles, "/files", true);
            // A file sync may not run beside system state, so the path stays queued.
            gControl.CheckQueuedSyncs();
            Assert.Equal(1, gControl.SyncQueueCount());
            system.SyncDone("", false);
            // Ending the system sync is enough for the queued file sync to leave the queue, with
            // no further CheckQueuedSyncs call.
            Assert.Equal(0, gControl.SyncQueueCount());
            // ...and no system state while anything else runs.
            SyncState.Instance.AddSync(gFiles.Id, EnumSyncType.File, false, "/files", "");
            gControl.StartSync(gSystem, "/system");
            gControl.CheckQueuedSyncs();
            // The reverse case: system state stays queued while a file sync runs.
            Assert.Equal(1, gControl.SyncQueueCount());
        }
    }

    public class ExInterfaceTests
    {
        [Fact]
        public void ReplyWithNoWaiterIsDropped()
        {
            var ex = new ExInterface();
            var reply = new IMsgTransport(new ClientExUtilCommand("late").Serialize());
            // A reply fed to the private pipe handler with no request waiting for it must not
            // throw.
            typeof(ExInterface).GetMethod("gPipe_MessageArrived", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ex, new object[] { reply });
        }

        [Fact]
        public void MissingCacheFolderIsReportedAsNoDatabaseAndNotCreated()
        {
            // The folder under common application data is deleted first, so the check must report
            // no database and must not create the folder.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalsaRia", "MsExchange");
            if (Directory.Exists(dir))
                Directory.Delete(dir);
            Assert.False(new ExInterface().ExchangeDbExists());
            Assert.False(Directory.Exists(dir));
        }
    }
}
