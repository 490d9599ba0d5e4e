/*
 * Runs the scheduler's tick once by hand through reflection against a SyncRig loaded with profile
 * XML, then checks which profile it started. The first test builds two daily profiles, one with no
 * LastSyncTime and one stamped with the current UTC ticks. It waits through SyncRig.Run for the
 * first completed sync and also listens to ASyncCompleted to catch any second one. The second test
 * breaks a stored LastSyncTime so the tick throws, then checks the timer is still enabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using MeltaLio.Client.Api.Sync;
using Tests.ClientApiSync;
using Xunit;

namespace Tests.Backup
{
    /// <summary>
    /// The scheduler's tick (Scheduler.Manager) over the profiles the stand-in configures: a
    /// daily profile never synced is due and backs up without an order; one synced just now is not.
    /// </summary>
    public class ScheduleTests
    {
        [S3rverFact]
        public void DueProfileBacksUpWithoutAnOrderAndOneJustSyncedWaits()
        {
            // SyncRig fills {0} with its temporary folder, so each profile backs up its own
            // subfolder; the second profile's LastSyncTime is DateTime.UtcNow.Ticks at the moment
            // the string is built, which keeps it from being due.
            string profiles = "<Profiles>" +
                "<Profile Id=\"1\" Name=\"Due\"><Schedule Type=\"Daily\" Start=\"2024-01-01T02:00:00\" RecurDays=\"1\" /><Path>{0}/due</Path></Profile>" +
                "<Profile Id=\"2\" Name=\"Synced\"><Schedule Type=\"Daily\" Start=\"2024-01-01T02:00:00\" RecurDays=\"1\" /><Path LastSyncTime=\"" + DateTime.UtcNow.Ticks + "\">{0}/synced</Path></Profile>" +
                "</Profiles>";
            using (var rig = new SyncRig(profiles))
            {
                rig.Write("due/a.txt", "alpha");
                rig.Write("synced/b.txt", "beta");
                var started = new List<long>();
                // Records the profile of every completed sync; locked because the event may be
                // raised on another thread than the one asserting.
                SyncState.SyncChangedHandler h = s => { lock (started) started.Add(s.ProfileId); };
                SyncState.Instance.ASyncCompleted += h;
                var scheduler = new MeltaLio.Client.Api.Scheduler.Manager(rig.Api, rig.Control);
                try
                {
                    rig.Api.DoUpdateCheck = false;
                    // gTimer_Elapsed is private, so it is looked up by reflection and called with
                    // a null sender and null event arguments instead of waiting for the timer to
                    // fire.
                    MethodInfo tick = typeof(MeltaLio.Client.Api.Scheduler.Manager).GetMethod("gTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance);
                    var done = rig.Run(() => tick.Invoke(scheduler, new object[] { null, null }));
                    // Stopped right after the first completed sync so no later tick can start more
                    // work during the wait below; finally stops it again in case an assertion
                    // fails first.
                    scheduler.Stop();
                    Assert.Equal(1, done.ProfileId);
                    Assert.False(done.Errors, rig.Server.Output);
                    // Gives a wrongly started second sync time to complete and land in the list
                    // before the list is checked to hold profile 1 alone.
                    Thread.Sleep(1000);
                    lock (started) Assert.Equal(new List<long> { 1 }, started);
                }
                finally
                {
                    scheduler.Stop();
                    SyncState.Instance.ASyncCompleted -= h;
                }
            }
        }

        [S3rverFact]
        public void FailingTickLeavesTheScheduleTicking()
        {
            // LastSyncTime is a valid number here so the rig can load the profile; it is broken
            // only after loading.
            using (var rig = new SyncRig("<Profiles><Profile Id=\"1\" Name=\"Bad\"><Path LastSyncTime=\"1\">{0}</Path></Profile></Profiles>"))
            {
                var p = rig.Api.DeviceConfig.Profiles[0];
                // Finds the FS_Path setting's LastSyncTime child in the loaded profile and
                // replaces its value with text that cannot be parsed as a number.
                p.FindFirstChild(p.FindSettings("FS_Path")[0].Id, "LastSyncTime").Value = "not a number";
                var scheduler = new MeltaLio.Client.Api.Scheduler.Manager(rig.Api, rig.Control);
                try
                {
                    rig.Api.DoUpdateCheck = false;
                    MethodInfo tick = typeof(MeltaLio.Client.Api.Scheduler.Manager).GetMethod("gTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance);
                    // Invoke wraps whatever the tick throws in TargetInvocationException, so the
                    // FormatException is read from InnerException.
                    var e = Assert.Throws<TargetInvocationException>(() => tick.Invoke(scheduler, new object[] { null, null }));
                    Assert.IsType<FormatException>(e.InnerException);
                    // gTimer is private and read by reflection; Enabled still true after the throw
                    // means the schedule keeps running.
                    var timer = (System.Timers.Timer)typeof(MeltaLio.Client.Api.Scheduler.Manager).GetField("gTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scheduler);
                    Assert.True(timer.Enabled);
                }
                finally { scheduler.Stop(); }
            }
        }
    }
}
