/*
 * Decides for each requested sync whether to start it now through ApiSync or hold it in a static
 * SyncQueue shared by all instances. With ST_QueueSyncs on, a new sync waits while any sync runs.
 * Whatever the setting, a system-state sync waits for all running syncs, and file syncs and queued
 * items wait for it. StartSync, called by the scheduler and by manual profile starts, picks the
 * start path by sync type under a lock on the queue. CheckQueuedSyncs drains the queue, both from
 * the scheduler tick and from the completion handler. That handler stamps the path's LastSyncTime,
 * writes an event-log entry, starts queued work and queues one retry for a failed path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeltaLio.Client.Api.Sync;
using MeltaLio.Common.Messaging.Info.Machine;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Functions;
using System.Reflection;

namespace MeltaLio.Client.Api.SyncControl
{
    public class Controller
    {
        private XDSApi gApi = null;
        /// <summary>
        /// Static, so every Controller shares one queue; StartSync also locks on it to serialize
        /// start decisions.
        /// </summary>
        private static SyncQueue gSyncQueue = new SyncQueue();
        /// <summary>
        /// True means one sync at a time: new starts are queued while anything runs. It is
        /// refreshed when machine service config arrives.
        /// </summary>
        private bool gQueueSyncs = false;

        // key = ProfileId, value = list of path sync'd on notification
        private static Dictionary<long, List<string>> gSyncsRetryTracker = new Dictionary<long, List<string>>();

        /// <summary>
        /// Subscribes to sync completion and config arrival; Cleanup must be called to detach.
        /// Removing with a new delegate instance works because delegates compare by target and
        /// method.
        /// </summary>
        public Controller(XDSApi api)
        {
            gApi = api;
            SyncState.Instance.ASyncCompleted += new SyncState.SyncChangedHandler(Instance_ASyncCompleted);
            // The initial queue mode comes from the stored device config.
            gQueueSyncs = gApi.DeviceConfig.Config.FindFirst("ST_QueueSyncs").ToBool();
            gApi.MachineServiceConfigArrived += new XDSApi.MachineServiceConfigDelegate(Api_MachineServiceConfigArrived);
        }

        public void Cleanup()
        {
            SyncState.Instance.ASyncCompleted -= new SyncState.SyncChangedHandler(Instance_ASyncCompleted);
            gApi.MachineServiceConfigArrived -= new XDSApi.MachineServiceConfigDelegate(Api_MachineServiceConfigArrived);
        }

        /// <summary>
        /// Manual start of a whole profile. The profile is first put in the manual-start tracker,
        /// which makes the scheduler skip it; a disabled or unknown profile does nothing.
        /// </summary>
        public void StartProfileSync(long profileId)
        {
            Profile profile = gApi.DeviceConfig.Profiles.Find(obj => obj.Id == profileId);
            if (profile != null && profile.Enabled)
            {
                // track the manual starts
                bool isAdded = SyncState.Instance.ManualSyncStartsTracker.TryAdd(profile.Id, profile.SyncType);
                Log.Info("SyncController", "StartProfileSync", "Adding profile to SyncStart tracker for the profile ID: {0}, SyncType: {1}, Added: {2}", profile.Id, profile.SyncType, isAdded);

                // Only running syncs are checked here, not queued items, before each FS_Path is
                // started.
                if (!profile.IncludeSystemState)
                {
                    List<KeyValue> paths = profile.FindSettings("FS_Path");
                    foreach (var path in paths)
                    {
                        if (!IsPathSyncing(profileId, profile.SyncType, path.Value, profile.IncludeSystemState))
                        {
                            StartSync(profile, path.Value, false);
                        }
                    }
                }

                // did they have include system state checked
                if (profile.IncludeSystemState)
                {
                    Log.Debug("WindowService", "StartProfileSync", "Include System State {0}", profileId);

                    Log.Info("SyncController", "StartProfileSync", "Adding profile to systemstate SyncStart tracker for the DID:{3}, PID:{0}, SyncType: {1}, Added: {2}", 
                        profile.Id, profile.SyncType, isAdded, gApi.MachineId);

                    // Each drive is trimmed of trailing slashes, so C:\ becomes C:, and is added
                    // as an FS_Path setting when missing, so the scheduler and the completion
                    // handler find it later.
                    List<string> drives = gApi.ApiSync.GetDriveToBackup(profileId).ToList();
                    foreach (var drive in drives)
                    {
                        var syncPath = drive.TrimEnd('\\', '/');
                        // Matched against existing values after trimming, so repeated starts do
                        // not add the same drive twice.
                        if (profile.FindSettings("FS_Path").Find(obj => obj.Value == syncPath) == null)
                        {
                            profile.AddSetting(profile.Settings.Count, 0, "FS_Path", syncPath);
                        }
                        StartSync(profile, syncPath, false);
                    }
                }
            }
        }

        public void AbortProfileSync(long profileId)
        {
            Log.Info("SyncController", "AbortProfileSync", "Profile to Abort: {0}", profileId);
            // Queued items are dropped first, so the aborted syncs' completion starts none of them.
            gSyncQueue.AbortProfile(profileId);
            var syncs = SyncState.Instance.GetSyncByProfile(profileId);
            foreach (SyncState.Sync sync in syncs)
            {
                // if already errored or complete skip.
                if (!sync.Complete)
                    sync.AbortSync("User Abort");
            }
        }

        /// <summary>
        /// Types other than File, SystemState and Exchange fall through and nothing starts;
        /// Exchange starts ignore retrySync.
        /// </summary>
        public void StartSync(Profile profile, string path, bool retrySync = false)
        {
            // Serializes concurrent StartSync calls, such as a scheduler tick and a
            // completion-handler retry.
            lock (gSyncQueue)
            {
                switch (profile.SyncType)
                {
                    case EnumSyncType.File:
                        startFileSync(profile, path, retrySync);
                        break;
                    case EnumSyncType.SystemState:
                        startSSSync(profile, path, retrySync);
                        break;
                    case EnumSyncType.Exchange:
                        startExchangeSync(profile, path);
                        break;
                }
            }
        }

        public int SyncQueueCount()
        {
            return gSyncQueue.Size();
        }

        public int RunningSyncCount()
        {
            return SyncState.Instance.GetSyncRunningCount();
        }


        public bool IsAnySyncsRunning()
        {
            return RunningSyncCount() > 0;
        }


        /// <summary>
        /// Called by the scheduler tick when nothing runs and by the completion handler after each
        /// sync.
        /// </summary>
        public void CheckQueuedSyncs()
        {
            if (!gSyncQueue.IsEmpty)
            {
                // Equivalent to "not queuing, or nothing running": in queue mode the queue is
                // drained only when idle. Nothing starts beside a running system-state sync, and
                // a system-state item starts only when nothing runs.
                if ((((!IsAnySyncsRunning()) && gQueueSyncs) || !gQueueSyncs) && !IsSystemStateSyncRunning())
                {
                    // In queue mode one item starts per call. Without it, the loop keeps taking
                    // items until the queue is empty, no item can be handed out, or a system-state
                    // item starts.
                    bool moreSyncs = true;
                    while (moreSyncs)
                    {
                        // System-state items are handed out only while no sync runs.
                        SyncQueue.PathItem path = gSyncQueue.GetNextPath(!IsAnySyncsRunning());
                        //Start more syncs only if queueSyncs is not configured
                        moreSyncs = gQueueSyncs ? false : path != null && gSyncQueue.Size() > 0;

                        if (path != null)
                        {
                            // A retry item also writes an Info entry to the event log naming the
                            // machine, agent version, profile and path.
                            if (path.retrySync)
                            {
                                EventLogHelper.LogEvent(string.Format(
                                   "Zalrovel Sync Service is retrying a failed sync operation. \n\nDevice Name: {0}. \nAgent Version: {1}. \nProfile Name: {2}. \nBase Path: {3}.", System.Environment.MachineName,
                                   System.Reflection.Assembly.GetExecutingAssembly().GetName().Version, path.ProfileName, path.Path),
                                   EventLogHelper.EventID.Info, "ZalsaRia");

                                Log.Info("SyncController", "CheckQueuedSyncs", "Agent retrying a failed sync. PID:{0}, " +
                                                                              "ProfileName:{1}, SyncType:{2}, BasePath:{3}",
                                                                                path.ProfileId, path.ProfileName, path.SyncType, path.Path);
                            }

                            switch (path.SyncType)
                            {
                                // The filters stored when the item was queued are used, not the
                                // profile's current ones.
                                case EnumSyncType.File:
                                    Log.Info("SyncController", "CheckQueuedSyncs", "DeQueue Profile: {0}, Path: {1}", path.ProfileId, path.Path);
                                    gApi.ApiSync.FilesSync(path.ProfileId, path.Path, path.FileFilters, path.PathFilters, true);
                                    break;
                                case EnumSyncType.SystemState:
                                    {
                                        // Ends the loop so nothing else starts beside the
                                        // system-state sync.
                                        moreSyncs = false;
                                        Log.Info("SyncController", "CheckQueuedSyncs", "DeQueue SystemState Profile: {0}, Path: {1}", path.ProfileId, path.Path);

                                        gApi.ApiSync.SSSync(path.ProfileId, path.Path, path.FileFilters, path.PathFilters, true);
                                    }
                                    break;
                                case EnumSyncType.Exchange:
                                    // Exchange items carry no file filter; only their folder
                                    // filter is passed.
                                    gApi.ApiSync.MsExchangeSync(path.ProfileId, path.Path, path.PathFilters);
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queued only in queue mode while a sync runs, with an empty file filter. Unlike file
        /// syncs, this path checks neither a running system-state sync nor authentication.
        /// </summary>
        private void startExchangeSync(Profile profile, string path)
        {
            List<KeyValue> filters = profile.FindSettings("FS_FolderFilter");
            string pathFilter = patternMerge(filters);

            if (gQueueSyncs && IsAnySyncsRunning())
            {
                gSyncQueue.AddPath(profile.Id, EnumSyncType.Exchange, "", pathFilter, path);
            }
            else
            {
                gApi.ApiSync.MsExchangeSync(profile.Id, path, pathFilter);
            }
        }

        /// <summary>
        /// Starts a file sync or queues it. Example: queue mode off, a system-state sync running,
        /// retrySync false: queued. Queue mode off, nothing running, authenticated: FilesSync
        /// starts at once.
        /// </summary>
        private void startFileSync(Profile profile, string path, bool retrySync = false)
        {
            // File and folder filter settings are each merged into one semicolon-separated string.
            List<KeyValue> fileFilters = profile.FindSettings("FS_FileFilter");
            List<KeyValue> pathFilters = profile.FindSettings("FS_FolderFilter");
            string fileFilter = patternMerge(fileFilters);
            string pathFilter = patternMerge(pathFilters);
            EnumSyncType syncType = EnumSyncType.File;

            Log.Info("SyncController", "StartFileSync", "Device Queue setting: {0}, Sync Running: {1}", gQueueSyncs.ToString(), IsAnySyncsRunning().ToString());
            // A retry always goes to the queue, so it starts only from CheckQueuedSyncs.
            if ((((gQueueSyncs && IsAnySyncsRunning())) || IsSystemStateSyncRunning()) || retrySync)
            {
                Log.Info("SyncController", "StartFileSync", "Add profile to queue. Profile: {0}, Path: {1}, retrySync: {2}", profile.Id, path, retrySync);
                gSyncQueue.AddPath(profile.Id, syncType, fileFilter, pathFilter, path, retrySync, profile.Name);
            }
            else
            {
                if (gApi.Authenticated)
                {
                    Log.Info("SyncController", "StartFileSync", "Profile: {0}, Path: {1}", profile.Id, path);
                    gApi.ApiSync.FilesSync(profile.Id, path, fileFilter, pathFilter, true);
                }
                else
                {
                    // An unauthenticated start is queued rather than dropped.
                    Log.Info("SyncController", "StartFileSync", "Not Authenticated. Add profile to queue. Profile: {0}, Path: {1}", profile.Id, path);
                    gSyncQueue.AddPath(profile.Id, syncType, fileFilter, pathFilter, path, retrySync, profile.Name);
                }
            }
        }

        /// <summary>
        /// System-state syncs use "*" for both filters and wait whenever any sync runs, whether
        /// queue mode is on or not; authentication is not checked.
        /// </summary>
        public void startSSSync(Profile profile, string path, bool retrySync = false)
        {
            string fileFilter = "*";
            string pathFilter = "*";
            EnumSyncType syncType = EnumSyncType.SystemState;

            if (IsAnySyncsRunning())
            {
                Log.Info("SyncController", "StartFileSync", "Add system state profile to queue. Profile: {0}, Path: {1}", profile.Id, path);
                gSyncQueue.AddPath(profile.Id, syncType, fileFilter, pathFilter, path, retrySync, profile.Name);
            }
            else
            {
                Log.Info("SyncController", "StartFileSync", "Start system state profile. Profile: {0}, Path: {1}", profile.Id, path);
                gApi.ApiSync.SSSync(profile.Id, path, fileFilter, pathFilter, true);
            }
        }

        /// <summary>
        /// The queue is cleared first, so the aborted syncs' completions start nothing from it;
        /// then every incomplete sync is aborted with the given message.
        /// </summary>
        public void AbortAllSyncs(string msg)
        {
            gSyncQueue.Clear();

            var syncs = SyncState.Instance.GetSyncsByComplete(false);
            foreach (SyncState.Sync sync in syncs)
            {
                // if already errored or complete skip.
                if (!sync.Complete)
                    sync.AbortSync(msg);
            }
        }

        /// <summary>
        /// The queue match compares the path exactly, while IsPathSyncing trims trailing slashes.
        /// D:\Data\ matches a running D:\Data sync but not a queued D:\Data item.
        /// </summary>
        public bool IsPathSyncingorQueued(long profileId, EnumSyncType type, string path, bool IsSystemState)
        {
            bool queued = false;
            queued = gSyncQueue.IsPathQueued(profileId, type, path);
            if (!queued)
                queued = IsPathSyncing(profileId, type, path, IsSystemState);

            return queued;
        }

        /// <summary>
        /// With IsSystemState true, an unfinished system-state sync on the same path also counts,
        /// whatever type was asked for.
        /// </summary>
        public bool IsPathSyncing(long profileId, EnumSyncType type, string path, bool IsSystemState)
        {
            path = path.TrimEnd('\\', '/');
            return SyncState.Instance.GetSyncByProfile(profileId).Count(s => (IsSystemState && s.SyncType == EnumSyncType.SystemState && s.BasePath == path && s.Complete == false) ||
                                                                              s.SyncType == type && s.BasePath == path && s.Complete == false) > 0;
        }

        public bool IsSystemStateSyncRunning()
        {
            return SyncState.Instance.IsSystemStateSyncRunning();
        }

        /// <summary>
        /// Other sync types are ignored.
        /// </summary>
        public void StartRestore(EnumSyncType syncType, string query)
        {
            if (syncType == EnumSyncType.Exchange)
                gApi.ApiSync.MsExchangeRestore(query);
            else if (syncType == EnumSyncType.File)
                gApi.ApiSync.RestoreFiles(query, EnumSyncType.File);
            else if (syncType == EnumSyncType.SystemState)
                gApi.ApiSync.RestoreFiles(query, EnumSyncType.SystemState);
        }

        public void AbortRestore(EnumSyncType enumSyncType, string p)
        {

        }

        /// <summary>
        /// Runs on each sync completion, including aborted and failed ones, in this order: stamp
        /// LastSyncTime, write an event-log entry, drain the queue, queue a retry.
        /// </summary>
        private void Instance_ASyncCompleted(SyncState.Sync sync)
        {
            KeyValue path = null;
            var profile = gApi.DeviceConfig.Profiles.Find(obj => obj.Id == sync.ProfileId);
            
            // this is to handle a bug if profile is already deleted ¯\_(ツ)_/¯
            if (profile != null)
            {
                List<KeyValue> paths = profile.FindSettings("FS_Path");
                // The path setting is matched to the sync by exact value, so a base path that
                // differs only in trailing slashes or case is not found; no time is stamped and no
                // retry is queued.
                path = paths.Find(obj => obj.Value == sync.BasePath);
                if (path != null)
                {
                    // Last sync time could have been modified on gApi.ApiSync.FilesSync()
                    // or master changes where the new profile is updated from the server with local
                    // info.  This every time can have a last sync time value.
                    KeyValue lastSync = profile.FindFirstChild(path.Id, "LastSyncTime");
                    if (lastSync != null)
                    {
                        // Completion time in UTC ticks, overwriting the start time the scheduler
                        // wrote; the scheduler reads it back with long.Parse.
                        lastSync.Value = DateTime.UtcNow.Ticks.ToString(); 
                    }
                    else
                    {
                        // With no LastSyncTime child yet, one is created under the path setting,
                        // so the scheduler finds it on its next tick.
                        profile.AddSetting(-1, path.Id, "LastSyncTime", DateTime.UtcNow.Ticks.ToString());
                    }
                }


                TimeSpan duration = DateTime.UtcNow.Subtract(sync.StartTime);

                //Event logging - Backup/Restore Success
                if (!sync.Errors && !sync.Abort)
                {
                    // Exactly one of the three entries is written: Info on success, Error on
                    // errors, and Warning on abort whatever the error state.
                    EventLogHelper.LogEvent(string.Format(
                      "Zalrovel Sync Service has completed a {0} operation. \n\nZalrovel Client Name: {1}. \nDevice Name: {2}. \nAgent Version: {3}. \nProfile Name: {4}. \nStart time: {5}. \nDuration: {6} Minutes. \nBase Path: {7}. \nSync Status: {8}.",
                      (sync.IsRestore) ? "Restore" : "Backup", 
                      sync.OrgName, 
                      System.Environment.MachineName,
                      System.Reflection.Assembly.GetExecutingAssembly().GetName().Version,
                      profile.Name,
                      sync.StartTime, 
                      duration.Minutes, 
                      sync.BasePath,
                      sync.Message),
                      EventLogHelper.EventID.Info, "ZalsaRia");
                }

                //Event logging - Backup/Restore Completed with error(s)
                if (sync.Errors && !sync.Abort)
                {
                    EventLogHelper.LogEvent(string.Format(
                      "Zalrovel Sync Service has completed with errors {0} operation. \n\nZalrovel Client Name: {1}. \nDevice Name: {2}. \nAgent Version: {3}. \nProfile Name: {4}. \nStart time: {5}. \nDuration: {6} Minutes. \nBase Path: {7}. \nSync Status: {8}.",
                      (sync.IsRestore) ? "Restore" : "Backup", sync.OrgName, 
                      System.Environment.MachineName,
                      System.Reflection.Assembly.GetExecutingAssembly().GetName().Version,
                      profile.Name,
                      sync.StartTime, 
                      duration.Minutes, 
                      sync.BasePath, 
                      sync.Message),
                      EventLogHelper.EventID.Error, "ZalsaRia");
                }

                //Event logging - Backup/Restore aborted by user
                if (sync.Abort)
                {
                    EventLogHelper.LogEvent(string.Format(
                      "Zalrovel Sync Service has aborted a {0} operation. \n\nZalrovel Client Name: {1}. \nDevice Name: {2}. \nAgent Version: {3}. \nProfile Name: {4}. \nStart time: {5}. \nDuration: {6} Minutes. \nBase Path: {7}. \nSync Status: {8}.",
                      (sync.IsRestore) ? "Restore" : "Backup", 
                      sync.OrgName, 
                      System.Environment.MachineName,
                      System.Reflection.Assembly.GetExecutingAssembly().GetName().Version,
                      profile.Name, 
                      sync.StartTime,
                      duration.Minutes, 
                      sync.BasePath,
                      sync.Message),
                      EventLogHelper.EventID.Warning, "ZalsaRia");
                }
            }


            // should we start the next one here?
            if (!gSyncQueue.IsEmpty)
            {
                // The queue is drained even when the profile no longer exists.
                Log.Info("WindowService", "Sync Complete", "Check if any syncs need to start. Queue Size: {0}", gSyncQueue.Size());
                CheckQueuedSyncs();
            }
            else
            {
                Log.Info("WindowService", "Sync Complete", "No items in Queue");
            }

            // The retry tracker allows one retry per failed run. Example: path P fails and is not
            // tracked, so a retry is queued and P is recorded. When the retry completes, P is
            // found and removed, and no further retry follows, whatever its result.
            if (profile != null && path != null)
            {
                bool retryProfileSync = false; 
                if (gSyncsRetryTracker.ContainsKey(profile.Id))
                {
                    // Path names are compared ignoring case here.
                    if (!gSyncsRetryTracker[profile.Id].Contains(path.Value, StringComparer.OrdinalIgnoreCase))
                    {
                        retryProfileSync = true;
                    }
                    else
                    {
                        gSyncsRetryTracker[profile.Id].RemoveAll(p => p.Equals(path.Value, StringComparison.OrdinalIgnoreCase));
                    }   
                }
                else
                {
                    retryProfileSync = true;
                }

                // An aborted sync is never retried.
                if (!sync.Abort & retryProfileSync)
                {
                    // && binds tighter than ||, so the last test is files counted with zero bytes.
                    // Errors, a status below SyncDone, or that case each queue the retry.
                    if (sync.Errors || sync.Status < SyncState.Sync.SyncStatus.SyncDone || sync.NFiles > 0 && sync.TotalBytes == 0)
                    {
                        // With retrySync true, file syncs are queued rather than started at once.
                        StartSync(profile, path.Value, true);
                        
                        if (!gSyncsRetryTracker.ContainsKey(profile.Id))
                        {
                            gSyncsRetryTracker.Add(profile.Id, new List<String>());
                        }
                        else if (gSyncsRetryTracker.ContainsKey(profile.Id) && gSyncsRetryTracker[profile.Id] == null)
                        {
                            // Covers a key present with a null list.
                            gSyncsRetryTracker[profile.Id] = new List<String>();
                        }
                        // Recorded here so the retry's own completion finds the path and is not
                        // retried again.
                        gSyncsRetryTracker[profile.Id].Add(path.Value);  
                    }
                }
            }
        }

        /// <summary>
        /// Lets the queue mode change at runtime; items already queued stay queued.
        /// </summary>
        private void Api_MachineServiceConfigArrived(KeyValueList config)
        {
            gQueueSyncs = config.FindFirst("ST_QueueSyncs").ToBool();
        }

        /// <summary>
        /// Joins the values with ";": ["*.doc", "*.txt"] gives "*.doc;*.txt", and an empty list
        /// gives an empty string.
        /// </summary>
        private string patternMerge(List<KeyValue> patterns)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < patterns.Count; i++)
            {
                sb.Append(patterns[i].Value);
                if (i < patterns.Count - 1 )
                    sb.Append(";");
            }
            return sb.ToString();
        }
    }
}
