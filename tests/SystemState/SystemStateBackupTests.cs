using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MeltaLio.Client.Api;
using MeltaLio.Client.Api.Sync;
using MeltaLio.Client.Api.SyncControl;
using MeltaLio.Client.Windows.FileSystem;
using MeltaLio.Client.Windows.FileSystem.Vss;
using Tests.ClientApiSync;
using Tests.Server;
using Xunit;

namespace Tests.SystemState
{
    /// <summary>
    /// A system-state profile started through the service's controller: the folders come from the
    /// VSS writer metadata (the VSS stand-in's AlphaVSS.Writers.txt), the stand-in server asks for
    /// each file, and the files go to s3rver.
    /// </summary>
    public sealed class SystemStateBackupTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "sysstate-" + Guid.NewGuid().ToString("N"));
        readonly string writers = Path.Combine(Path.GetDirectoryName(typeof(Alphaleonis.Win32.Vss.VssUtils).Assembly.Location), "AlphaVSS.Writers.txt");

        public SystemStateBackupTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "sys", "config"));
            Directory.CreateDirectory(Path.Combine(dir, "docs"));
            // Each file's content is its own relative path.
            foreach (string f in new[] { "sys/config/SYSTEM", "sys/a.dll", "sys/notes.txt", "docs/d.txt" })
                File.WriteAllText(Path.Combine(dir, f), f);
            // Config folder with *, sys with *.dll, docs with *; notes.txt matches no
            // specification for its folder.
            File.WriteAllLines(writers, new[] {
                "{0f5e3b53-6c43-4b8e-9b1e-2b7f3c1d6a01}|BootableSystemState|Registry|" + Path.Combine(dir, "sys", "config") + "|*",
                "{1a2b3c44-91b0-4f4e-8f53-0c3a9e2b5d02}|SystemService|Drivers|" + Path.Combine(dir, "sys") + "|*.dll",
                "{7d1c2a44-91b0-4f4e-8f53-0c3a9e2b5d04}|UserData|Documents|" + Path.Combine(dir, "docs") + "|*" });
            // Makes this test's writer file the one that is read.
            rescan();
        }

        public void Dispose()
        {
            File.Delete(writers);
            // Rescans after the delete so later tests do not see these writers.
            rescan();
            Directory.Delete(dir, true);
        }

        // The writer metadata is read once per process; other tests write their own.
        static void rescan()
        {
            // Clears the private static flag through reflection; the next system-state check
            // reloads the writer metadata.
            typeof(Snapshots).GetField("m_bSystemStateChecksDone", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        [S3rverFact]
        public void WriterFoldersAreBackedUpWithTheirFileSpecifications()
        {
            using (var s3 = new S3rver())
            using (var server = new StandInServer("<Profiles><Profile Id=\"2\" Name=\"System\" SyncType=\"SystemState\" IncludeSystemState=\"true\" /></Profiles>"))
            {
                server.Server.Config.S3.Url = "http://127.0.0.1:" + s3.Port;
                var api = new XDSApi("Test", new WindowsFileSystemApi(), new WindowsSystemStateApi(), null);
                var control = new Controller(api);
                var ready = new ManualResetEventSlim();
                var ended = new ManualResetEventSlim();
                SyncState.Sync done = null;
                // Records the completed sync, whose Errors and BasePath are checked below, and
                // signals the wait.
                SyncState.SyncChangedHandler h = s => { done = s; ended.Set(); };
                api.MachineServiceConfigArrived += cfg => ready.Set();
                SyncState.Instance.ASyncCompleted += h;
                try
                {
                    api.SetAccount(server.MachineId, server.Key, false, false, false);
                    // On timeout, the server's printed output becomes the failure message.
                    Assert.True(ready.Wait(20000), server.Output);
                    control.StartProfileSync(2);
                    Assert.True(ended.Wait(60000), server.Output);
                    Assert.False(done.Errors, server.Output);
                    // Latest versions up to DateTime.MaxValue under the sync's base path, kept
                    // only if inside the temp tree and sorted.
                    var stored = server.Server.Store.LatestVersions(server.MachineId, done.BasePath, DateTime.MaxValue)
                        .Select(f => f.FullPath).Where(p => p.StartsWith(dir)).OrderBy(p => p);
                    // Only the *.dll file and the registry folder's file are expected; notes.txt
                    // and docs/d.txt must not appear.
                    Assert.Equal(new[] { Path.Combine(dir, "sys", "a.dll"), Path.Combine(dir, "sys", "config", "SYSTEM") }, stored);
                }
                finally
                {
                    // SyncState.Instance is shared, so handlers are removed even if an assertion
                    // failed.
                    SyncState.Instance.ASyncCompleted -= h;
                    control.Cleanup();
                    api.Close();
                }
            }
        }

        // The scheduler starts a due profile that has no paths once; the config sent again
        // (which drops the drive paths the start added) does not start it again.
        [S3rverFact]
        public void DueProfileWithoutPathsIsNotStartedAgainWhenTheConfigComesAgain()
        {
            using (var s3 = new S3rver())
            using (var server = new StandInServer("<Profiles><Profile Id=\"2\" Name=\"System\" SyncType=\"SystemState\" IncludeSystemState=\"true\"><Schedule Type=\"Daily\" Start=\"2024-01-01T02:00:00\" RecurDays=\"1\" /></Profile></Profiles>"))
            {
                server.Server.Config.S3.Url = "http://127.0.0.1:" + s3.Port;
                var api = new XDSApi("Test", new WindowsFileSystemApi(), new WindowsSystemStateApi(), null);
                var control = new Controller(api);
                var scheduler = new MeltaLio.Client.Api.Scheduler.Manager(api, control);
                // The scheduler's private timer handler is fetched so one tick can be run on
                // demand, with null sender and arguments.
                MethodInfo tick = typeof(MeltaLio.Client.Api.Scheduler.Manager).GetMethod("gTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance);
                // Counts config arrivals, because the config is awaited twice.
                var configs = new SemaphoreSlim(0);
                var ended = new ManualResetEventSlim();
                int starts = 0;
                // starts counts every sync added; h signals when a sync completes.
                SyncState.SyncChangedHandler added = s => Interlocked.Increment(ref starts), h = s => ended.Set();
                api.MachineServiceConfigArrived += cfg => configs.Release();
                SyncState.Instance.SyncAdded += added;
                SyncState.Instance.ASyncCompleted += h;
                try
                {
                    api.SetAccount(server.MachineId, server.Key, false, false, false);
                    Assert.True(configs.Wait(20000), server.Output);
                    api.DoUpdateCheck = false;
                    tick.Invoke(scheduler, new object[] { null, null });
                    Assert.True(ended.Wait(60000), server.Output);
                    // Server commands select the device and then notify it, after which the config
                    // arrives a second time.
                    server.Server.Command("device " + server.MachineId);
                    server.Server.Command("notify 449");
                    Assert.True(configs.Wait(20000), server.Output);
                    tick.Invoke(scheduler, new object[] { null, null });
                    // Allows 1 s for a second start to appear before counting.
                    Thread.Sleep(1000);
                    // Exactly one sync was added across both ticks.
                    Assert.Equal(1, starts);
                }
                finally
                {
                    // The scheduler is stopped before its controller and API are torn down.
                    scheduler.Stop();
                    SyncState.Instance.SyncAdded -= added;
                    SyncState.Instance.ASyncCompleted -= h;
                    control.Cleanup();
                    api.Close();
                }
            }
        }
    }
}
