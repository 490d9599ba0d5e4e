/*
 * Runs scheduled syncs and update checks on three one-shot timers that are armed on login and
 * stopped on a failed login. A successful login raises the update flag and starts a 10-second
 * delay timer, which starts the 5-second main timer. The main timer re-arms itself after each
 * tick, so ticks never overlap. Each tick runs the update check when no sync is running, logs
 * queue statistics, drains the sync queue through the Controller and starts any profile path whose
 * scheduled time has passed. A separate 24-hour timer only raises the update flag again, leaving
 * the check itself to the next tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using MeltaLio.Client.Api.SyncControl;
using MeltaLio.Client.Api.Sync;
using MeltaLio.Client.Api.Config;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.Machine;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;


namespace MeltaLio.Client.Api.Scheduler
{
    public class Manager
    {
        private XDSApi gApi = null;
        private Controller gSyncControl;
        private System.Diagnostics.Stopwatch gStatTimer;
        private TimeSpan gStatOutput;
        System.Timers.Timer gTimer = new System.Timers.Timer();
        System.Timers.Timer gDelayTimer = new System.Timers.Timer();
        System.Timers.Timer gUpdateCheckTimer = new System.Timers.Timer();
        // Last start (UTC) of each system-state profile that has no path to hold LastSyncTime.
        Dictionary<long, DateTime> gSystemStateStarts = new Dictionary<long, DateTime>();

        /// <summary>
        /// All three timers have AutoReset off, so each fires once per Start and is re-armed by
        /// hand.
        /// </summary>
        public Manager(XDSApi api, Controller syncControl)
        {
            gApi = api;
            gSyncControl = syncControl;
            // 10,000 ms, a 10-second pause between login and the first scheduling tick.
            gDelayTimer = new System.Timers.Timer(1000 * 10);
            gDelayTimer.Elapsed += new ElapsedEventHandler(gDelayTimer_Elapsed);
            gDelayTimer.AutoReset = false;

            // 86,400,000 ms, one day between update checks.
            gUpdateCheckTimer = new System.Timers.Timer(1000 * 60 * 60 * 24);
            gUpdateCheckTimer.Elapsed += new ElapsedEventHandler(gUpdateCheckTimer_Elapsed);
            gUpdateCheckTimer.AutoReset = false;
          

            // 5,000 ms between the end of one tick and the start of the next.
            gTimer = new System.Timers.Timer(1000 * 5);
            gTimer.Elapsed += new ElapsedEventHandler(gTimer_Elapsed);
            gTimer.AutoReset = false;

            gApi.ApiLogonStateChanged += new XDSApi.ApiLoginStateHandler(gApi_LogonStateChanged);

            // Five minutes: queue statistics are logged at most this often.
            gStatOutput = new TimeSpan(0, 0, 5, 0);
            gStatTimer = new System.Diagnostics.Stopwatch();
            gStatTimer.Start();
        }

        /// <summary>
        /// Called on a failed login; it also clears both update flags before stopping the update
        /// check.
        /// </summary>
        public void Stop()
        {
            gDelayTimer.Stop();
            gTimer.Stop();
            gUpdateCheckTimer.Stop();
            gApi.UpdateCheckActive = false;
            gApi.IsUpdateAvailable = false;
            gApi.gUpdateCheck.Stop("Server disconnected");
        }

        void start()
        {
            gApi.DoUpdateCheck = true;
            gDelayTimer.Start();
            gUpdateCheckTimer.Start();
        }

        void gApi_LogonStateChanged(bool? auth, string loginMsg)
        {
            // A null state is ignored: timers neither start nor stop.
            if (auth != null)
            {
                if ((bool)auth)
                {
                    start();
                }
                else
                {
                    // stop the schedule timer when connection goes down
                    Stop();
                }
            }
        }

        /// <summary>
        /// Only raises the flag and re-arms itself; the check runs on the next main tick that finds
        /// no sync running.
        /// </summary>
        void gUpdateCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            gApi.DoUpdateCheck = true;
            gUpdateCheckTimer.Start();
        }

        void gDelayTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            gTimer.Start();
        }

        void gTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // updates timer
                if (gApi.DoUpdateCheck && !gSyncControl.IsAnySyncsRunning() && gApi.Authenticated)
                {
                    // The flag is cleared before the call, so a check runs once per flag raise
                    // even if the call throws.
                    Log.Info("Update", "Software updates", "Checking for an updated client. Current version is {0}",XDSApi.ApiVersion.ToString());
                    gApi.DoUpdateCheck = false;
                    gApi.CheckForUpdate();
                }

                // make sure connection is still there
                if (gApi.Authenticated)
                {
                    // The stopwatch restarts only when a line is logged, so after an idle spell
                    // the first tick with queued or running syncs logs at once.
                    if (gStatTimer.Elapsed > gStatOutput)
                    {
                        if (gSyncControl.SyncQueueCount() > 0 || gSyncControl.RunningSyncCount() > 0)
                        {
                            Log.Info("ScheduleManager", "Stats", "Sync Queue Size:{0}, Syncs Running Count:{1}", gSyncControl.SyncQueueCount(), gSyncControl.RunningSyncCount());
                            gStatTimer.Restart();
                        }
                    }

                    // While an update check is active or an update waits, nothing is dequeued or
                    // started.
                    if (!gApi.UpdateCheckActive && !gApi.IsUpdateAvailable)
                    {
                        //start queued syncs
                        if (!gSyncControl.IsAnySyncsRunning())
                        {
                            gSyncControl.CheckQueuedSyncs();
                        }

                        foreach (Profile p in gApi.DeviceConfig.Profiles)
                        {
                            if (p.Enabled)
                            {
                                // Exclude SystemState from FileSync if profile has IncludedSystemState flag(WizardForms)
                                if (p.IncludeSystemState && p.SyncType == EnumSyncType.File)
                                {
                                    // This changes the profile object itself, so StartSync later
                                    // routes its paths to the system-state start.
                                    p.SyncType = EnumSyncType.SystemState;
                                }

                                // sync each directory that is marked
                                List<KeyValue> paths = p.FindSettings("FS_Path");
                                foreach (KeyValue path in paths)
                                {
                                    // LastSyncTime is a child setting of the path and holds UTC
                                    // ticks as a string; it is written here and by the Controller
                                    // on completion.
                                    KeyValue kvp = p.FindFirstChild(path.Id, "LastSyncTime");

                                    DateTime? lastSyncTime = null;
                                    if (kvp != null)
                                    {
                                        // Throws FormatException on a non-numeric value; the outer
                                        // catch logs it, re-arms gTimer and rethrows.
                                        lastSyncTime = new DateTime(long.Parse(kvp.Value));
                                    }

                                    TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
                                    // The local UTC offset is passed in, while the result is
                                    // compared against DateTime.UtcNow below.
                                    DateTime nextSync = p.Schedule.GetNextSyncTime(lastSyncTime, offset);

                                    Log.Info(SettingsConfig.ZalrovelDebugEnabled, "ScheduleManager", "Sync Start", "NextSync Profile:{0}, PathId:{1} lastSync:{2} nextSync:{3}", p.Id, path.Id, lastSyncTime, nextSync);

                                    // A zero-tick result never starts a sync, and a path already
                                    // running or queued is skipped. Example: next time 11:00 UTC,
                                    // tick at 11:00:04 UTC, path idle: the sync starts.
                                    if (nextSync.Ticks != 0 && nextSync < DateTime.UtcNow && !gSyncControl.IsPathSyncingorQueued(p.Id, p.SyncType, path.Value, p.IncludeSystemState))
                                    {
                                        EnumSyncType manualSync = EnumSyncType.Unknown;
                                        // A profile in the manual-start tracker already has a sync
                                        // started by hand, so the schedule leaves it alone; the
                                        // out value is not used.
                                        if (!SyncState.Instance.ManualSyncStartsTracker.TryGetValue(p.Id, out manualSync))
                                        {
                                            // Stamping the start time moves the next scheduled
                                            // time forward at once; when there is no LastSyncTime
                                            // child, nothing is written here.
                                            if (kvp != null)
                                                kvp.Value = DateTime.UtcNow.Ticks.ToString();

                                            Log.Info("ScheduleManager", "Sync Start", "StartSync from Schedule for DID:{3}, Profile:{0}, PathId:{1} lastSync:{2}", p.Id, path.Id, DateTime.UtcNow, gApi.MachineId);

                                            gSyncControl.StartSync(p, path.Value);
                                        }
                                        else
                                        {
                                            Log.Info("ScheduleManager", "Sync Start", "Manual sync already initiated for the Profile:{0}, SyncType:{1}", p.Id, p.SyncType);
                                        }
                                    }
                                }

                                // no folder sync configured
                                if (p.SyncType == EnumSyncType.SystemState && paths.Count == 0)
                                {
                                    TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
                                    // Computed from the profile's last start by this tick (none
                                    // yet: the schedule's first run), since no path exists to hold
                                    // LastSyncTime.
                                    DateTime lastStart;
                                    DateTime nextSync = p.Schedule.GetNextSyncTime(gSystemStateStarts.TryGetValue(p.Id, out lastStart) ? lastStart : (DateTime?)null, offset);
                                    if (nextSync.Ticks != 0 && nextSync < DateTime.UtcNow && !gSyncControl.IsSystemStateSyncRunning())
                                    {
                                        Log.Info("ScheduleManager", "Sync Start", "StartSync SystemState empty path DID:{2}, Profile:{0}, SyncType:{1}", p.Id, p.SyncType, gApi.MachineId);
                                        // Recorded before the start; the dictionary lives only in
                                        // this instance, so a new Manager begins with no recorded
                                        // starts.
                                        gSystemStateStarts[p.Id] = DateTime.UtcNow;
                                        gSyncControl.StartProfileSync(p.Id);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A tick that finds no authentication logs off instead of scheduling.
                    gApi.Logoff("Not Authenticated", true);
                }
                // Re-armed only after the tick's work, so the next tick comes 5 seconds after this
                // one ends.
                gTimer.Start();
            }
            catch (Exception ex)
            {
                Log.Exception("Schedule timer", ex);
                // Re-armed here too, so a failing tick does not stop scheduling until the next
                // login.
                gTimer.Start();
                throw;
            }
        }
    }
}
