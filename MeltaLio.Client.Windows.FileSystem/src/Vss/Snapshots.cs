/*
 * Manages Volume Shadow Copy snapshots for sync jobs, each identified by a long sync ID, and maps
 * live file paths onto snapshot device paths. Registering a drive takes a snapshot in at most two
 * attempts under a process-wide lock. The result goes into a static dictionary shared by all
 * instances; if no snapshot can be made, a non-VSS entry is stored so later lookups fall back to
 * the live path. ReplacementPath and DoesSnapshotExists read that entry, and UnregisterDriveUse
 * removes it and deletes the snapshot set. Separately, a lazily run probe of VSS writer metadata
 * builds cached lists of system-state folders and drives and picks a provider ID.
 */
using Alphaleonis.Win32.Filesystem;
using Alphaleonis.Win32.Vss;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using MeltaLio.Client.Api.Config;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;
using static MeltaLio.Common.Machine.DataInterfaces.FileSystemApi;

namespace MeltaLio.Client.Windows.FileSystem.Vss
{
    /// <summary>
    /// Instances carry only gAborting; all snapshot and system-state data lives in static fields,
    /// so every instance sees the same registrations and the same cached lists.
    /// </summary>
    public class Snapshots : IDisposable
    {
        /// <summary>
        /// Checked before each snapshot attempt in createSnapshot; when true the attempt loop stops
        /// and no snapshot is taken.
        /// </summary>
        bool gAborting = false;
        /// <summary>
        /// One system-state location: a directory, the drive root it lives on, and the file pattern
        /// to scan there.
        /// </summary>
        public class metadata
        {
            public string Root;
            public string AbsolutePath;
            public string ScanPattern;

            /// <summary>
            /// Strips the root prefix by length, so with Root "C:\" and AbsolutePath
            /// "C:\Windows\Boot" it returns "Windows\Boot". getSystemStateProvider rebuilds
            /// AbsolutePath from Root so the prefix matches exactly; a null Root, or a Root longer
            /// than AbsolutePath, makes this throw.
            /// </summary>
            public string GetRelativePath()
            {
                return AbsolutePath.Remove(0, Root.Length);
            }
        }

        /// <summary>
        /// Keyed by sync ID and holding one SnapshotItem per registered job, VSS or not; static, so
        /// shared by all instances and threads.
        /// </summary>
        private static ConcurrentDictionary<long, SnapshotItem> m_DictSnaps = new ConcurrentDictionary<long, SnapshotItem>();
        /// <summary>
        /// Taken around every call in this class that starts, deletes or aborts a snapshot set,
        /// across all sync IDs, so only one such set operation runs in the process at a time.
        /// </summary>
        private static object gSyncInProgressLock = new object();
        /// <summary>
        /// Set by the system-state probe to a hardware provider if one is listed, otherwise the
        /// system provider; reset to empty if the probe fails.
        /// </summary>
        private static Guid gProviderId = Guid.Empty;
        /// <summary>
        /// Filled by getSystemStateProvider and null until a probe gets that far.
        /// </summary>
        private static List<metadata> gSystemStateFolders;
        /// <summary>
        /// Drive roots found by the probe, each stored once with case ignored; the stored spelling
        /// is reused as Root in every folder entry.
        /// </summary>
        private static List<string> gSystemStateDrives;
        /// <summary>
        /// Shared log sink passed to every VssClient and used for snapshot progress and error
        /// messages.
        /// </summary>
        private static IUIHost gSnapshotLog = new LogWriter();
        /// <summary>
        /// Set only at the end of a fully successful probe and read under gSystemStateLock.
        /// </summary>
        private static bool m_bSystemStateChecksDone = false;
        private static object gSystemStateLock = new object();

        public Snapshots()
        {
        }

        public List<metadata> SystemStateFolders(long syncId)
        {
            Log.Debug("FileSystem.Snapshot", "SystemStateFolders", "Sync ID: {0}", syncId);
            // System-state results are cached in statics after the first successful probe. If the
            // probe throws, the flag stays false, so the next call probes again; until then the
            // returned list may be null. One probe runs at a time.
            lock (gSystemStateLock)
            {
                if (!m_bSystemStateChecksDone)
                {
                    getSystemStateProvider(syncId);
                }
            }
            // Returned outside the lock as the shared static list, so a caller that changes it
            // changes it for every other caller.
            return gSystemStateFolders;
        }

        /// <summary>
        /// Same lazy probe and caching as SystemStateFolders; either method triggers the single
        /// probe, which fills both lists.
        /// </summary>
        public List<string> SystemStateDrives(long syncId)
        {
            Log.Debug("FileSystem.Snapshot", "SystemStateDrives", "Sync ID: {0}", syncId);
            lock (gSystemStateLock)
            {
                if (!m_bSystemStateChecksDone)
                {
                    getSystemStateProvider(syncId);
                }
            }
            return gSystemStateDrives;
        }

        /// <summary>
        /// Returns true when an entry for the sync ID already exists, of either kind, or a new
        /// snapshot was stored; false for an empty drive or when snapshot creation fails.
        /// </summary>
        public bool RegisterDriveUse(long syncId, string drive, bool includeDrive, NotifyPathUsageError errorCallback)
        {
            bool isOk = false;
            if (drive != string.Empty)
            {
                Log.Debug("FileSystem.Snapshot", "RegisterDriveUse", "Sync ID: {0}, Drive: {1}", syncId, drive);
                // A later call for a sync ID that already has an entry takes no new snapshot, so
                // the first drive registered is the one the job keeps.
                if (!m_DictSnaps.ContainsKey(syncId))
                {
                    Log.Debug("FileSystem.Snapshot", "RegisterDriveUse", "Waiting for Snapshot lock obtained by SyncID: {0}", syncId);
                    // Snapshot creation, with up to two attempts and a 5 second wait, runs while
                    // holding the global lock, so other jobs registering or unregistering wait for
                    // it.
                    lock (gSyncInProgressLock)
                    {
                        Log.Info("FileSystem.Snapshot", "RegisterDriveUse", "Snapshot lock obtained by SyncID: {0}", syncId);
                        SnapshotItem snapshot = createSnapshot(drive, includeDrive, errorCallback);
                        if (snapshot != null)
                        {
                            var itemPresent = m_DictSnaps.GetOrAdd(syncId, snapshot);
                            if (itemPresent != null)
                            {
                                Log.Debug("FileSystem.Snapshot", "RegisterDriveUse", "Added to Dictionary Sync ID: {0}, SnapshotSetId: {1}", syncId, itemPresent.SnapshotSetId);
                                isOk = true;
                            }
                        }
                        else
                        {
                            Log.Error("FileSystem.Snapshot", "RegisterDriveUse", "Snapshot failed after retries. SyncID: {0}, Drive: {1}", syncId, drive);
                            // The non-VSS entry marks the job as registered: a repeat call returns
                            // true through the ContainsKey branch, and ReplacementPath leaves
                            // paths on the live volume.
                            m_DictSnaps.GetOrAdd(syncId, new SnapshotItem { Drive = drive, IsVss = false });
                        }

                        Log.Info("FileSystem.Snapshot", "RegisterDriveUse", "Snapshot lock released by SyncID: {0}", syncId);
                    }
                }
                else
                {
                    isOk = true;
                }
            }
            return isOk;
        }

        /// <summary>
        /// Registers a job that reads from an alternate path instead of a snapshot; GetOrAdd keeps
        /// any entry already present for the sync ID, and an empty altPath registers nothing.
        /// </summary>
        public bool RegisterCopyDriveUse(long syncId, string altPath)
        {
            if (altPath == string.Empty)
            { return false; }

            m_DictSnaps.GetOrAdd(syncId, new SnapshotItem { Drive = altPath, IsVss = false });
            return true;
        }

        /// <summary>
        /// Removes the job's entry; for a VSS entry the snapshot set is deleted under the global
        /// lock. Errors go to errorCallback and are not thrown, and an unknown sync ID does
        /// nothing.
        /// </summary>
        public string UnregisterDriveUse(long syncId, NotifyPathUsageError errorCallback)
        {
            string driveUnsnapped = null;
            SnapshotItem vs = null;
            if (m_DictSnaps.TryRemove(syncId, out vs))
            {
                if (vs != null && vs.IsVss)
                {
                    try
                    {
                        Log.Debug("FileSystem.Snapshot", "UnregisterDriveUse", "Waiting for Snapshot lock obtained by SyncID: {0}", syncId);
                        lock (gSyncInProgressLock)
                        {
                            Log.Info("FileSystem.Snapshot", "UnregisterDriveUse", "Snapshot lock obtained by SyncID: {0}", syncId);
                            vs.vssClient.DeleteSnapshotSet(vs.SnapshotSetId);
                        }
                    }
                    catch (Exception ex)
                    {

                        Console.WriteLine(ex);
                        Log.Exception("Delete Snapshot", ex);
                        if (errorCallback != null)
                        {
                            errorCallback(ex.Message);
                        }
                    }
                    // Placed outside the try so a failed delete still releases the component; the
                    // entry is already gone from the dictionary, so this class can no longer reach
                    // that snapshot.
                    vs.vssClient.BackupComponent.Dispose();
                }
            }


            return driveUnsnapped;
        }

        #region Helper Functions

        /// <summary>
        /// The convenience overloads pass a null callback, so a device-path error is rethrown by
        /// getDevicePath and handled by the catch clauses of the full overload.
        /// </summary>
        public string ReplacementPath(long syncId, string mpath)
        {
            bool isSnapshotType;
            return ReplacementPath(syncId, mpath, null, out isSnapshotType);
        }

        public string ReplacementPath(long syncId, string mpath, out bool isSnapshotUsingVSS)
        {
            isSnapshotUsingVSS = false;
            return ReplacementPath(syncId, mpath, null, out isSnapshotUsingVSS);
        }

        /// <summary>
        /// Returns the long-path form of mpath unless the job has a VSS entry, in which case the
        /// drive root is swapped for the snapshot device path. For mpath "C:\data\a.txt", drive
        /// root "C:\" and device path P, the result is P followed by "data\a.txt", with
        /// isSnapshotUsingVSS true.
        /// </summary>
        public string ReplacementPath(long syncId, string mpath, NotifyPathUsageError errorCallback, out bool isSnapshotUsingVSS)
        {
            string newPath = Path.GetLongPath(mpath);
            isSnapshotUsingVSS = false;
            string drive = Alphaleonis.Win32.Filesystem.Directory.GetDirectoryRoot(mpath);
            if (drive != string.Empty)
            {
                SnapshotItem sn = null;
                lock (m_DictSnaps)
                {
                    m_DictSnaps.TryGetValue(syncId, out sn);
                }
                if (sn != null && sn.IsVss)
                {
                    try
                    {
                        string devicePath = getDevicePath(sn, errorCallback);
                        if (!string.IsNullOrEmpty(devicePath))
                        {
                            newPath = mpath.Replace(drive, devicePath);
                            isSnapshotUsingVSS = true;
                        }
                        else
                        {
                            Log.Error("Snapshots", "ReplacementPath", "Unable to get device path from the snapshot. So not using VSS. SyncID: {0}, Path: {1}", syncId, mpath);
                            // Clearing IsVss makes every later call for this job skip VSS and
                            // return live paths without asking the snapshot again.
                            sn.IsVss = false;
                        }
                    }
                    catch (Exception ex) when (ex.Message == "There are no snapshots in the system.")
                    {
                        sn.IsVss = false;
                    }
                    catch (Exception ex)
                    {
                       
                        // Any other failure surfaces as an IOException that keeps the original as
                        // its inner exception.
                        throw new System.IO.IOException(string.Format("Get VSS Path: {0}", ex.Message), ex);
                    }
                }
            }

            return newPath;
        }

        /// <summary>
        /// True only for a VSS entry whose set ID is still among the snapshots VSS reports; false
        /// for a non-VSS entry, and false with an error log when the sync ID is not registered.
        /// </summary>
        public bool DoesSnapshotExists(long syncId)
        {
            bool bIsSnap = false;

            SnapshotItem sn = null;
            lock (m_DictSnaps)
            {
                m_DictSnaps.TryGetValue(syncId, out sn);
            }
            if (sn != null)
            {
                if (sn.IsVss)
                {
                    // Get snapshot properties
                    foreach (VssSnapshotProperties prop in sn.vssClient.BackupComponent.QuerySnapshots())
                    {
                        if (prop.SnapshotSetId == sn.SnapshotSetId)
                        {
                            bIsSnap = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                Log.Error("Windows.FileSystem", "DoesSnapshotExists", "Snapshot doesn't exists in dictionary. Sync ID: {0}", syncId);
            }

            return bIsSnap;
        }

        /// <summary>
        /// Builds the system-state folder and drive lists from VSS writer metadata and picks
        /// gProviderId, running under gSystemStateLock through its two callers. A snapshot set is
        /// started but no volumes are added to it here; it is aborted and the backup component
        /// disposed at the end.
        /// </summary>
        private void getSystemStateProvider(long syncId)
        {
            Log.Debug("Windows.FileSystem", "getSystemStateProvider", "Start - Sync ID: {0}", syncId);
            VssClient vssClient = null;
            try
            {
                vssClient = new VssClient(gSnapshotLog);
                IVssImplementation vss = VssClient.Implementation;
                VssVolumeSnapshotAttributes attr = VssVolumeSnapshotAttributes.None;

                vssClient.Initialize(attr, null);
                vssClient.GatherWriterMetadata();


                Log.Debug("FileSystem.Snapshot", "getSystemStateProvider", "Waiting for Snapshot lock obtained by SyncID: {0}", syncId);
                Guid snapshotSetId;
                lock (gSyncInProgressLock)
                {
                    Log.Info("FileSystem.Snapshot", "getSystemStateProvider", "Snapshot lock obtained by SyncID: {0}", syncId);
                    // Started under the global lock so it does not overlap snapshot creation or
                    // deletion for registered jobs.
                    snapshotSetId = vssClient.BackupComponent.StartSnapshotSet();
                    Log.Debug("Windows.FileSystem", "getSystemStateProvider", "Create Snapshot: {0}", snapshotSetId);

                }

                var enumerableProviders = vssClient.BackupComponent.QueryProviders();

                foreach (VssProviderProperties prop in enumerableProviders)
                {
                    if (prop.ProviderType == VssProviderType.Hardware)
                    {
                        gProviderId = prop.ProviderId;
                        break;
                    }
                }

                // A hardware provider wins and the system provider is the fallback; if neither is
                // listed the ID stays empty.
                if (gProviderId == Guid.Empty)
                {
                    foreach (VssProviderProperties prop in enumerableProviders)
                    {
                        if (prop.ProviderType == VssProviderType.System)
                        {
                            gProviderId = prop.ProviderId;
                            break;
                        }
                    }
                }

                // Fresh lists replace any left by an earlier failed probe, so entries are not
                // doubled across probes.
                gSystemStateFolders = new List<metadata>();
                gSystemStateDrives = new List<string>();

                foreach (IVssExamineWriterMetadata writerMetadata in vssClient.BackupComponent.WriterMetadata)
                {
                    // Only writers whose usage is bootable system state or system service
                    // contribute locations.
                    if ((writerMetadata.Usage == VssUsageType.BootableSystemState) ||
                        (writerMetadata.Usage == VssUsageType.SystemService))
                    {
                        // One writer, identified by this fixed ID, is left out of the lists.
                        if (writerMetadata.WriterId != Guid.Parse("{BE000CBE-11FE-4426-9C58-531AA6355FC4}"))
                        {
                            foreach (IVssWMComponent component in writerMetadata.Components)
                            {
                                // Plain, database and database-log file descriptors of a component
                                // are treated alike.
                                List<VssWMFileDescriptor> listBackupFiles = new List<VssWMFileDescriptor>();
                                listBackupFiles.AddRange(component.Files);
                                listBackupFiles.AddRange(component.DatabaseFiles);
                                listBackupFiles.AddRange(component.DatabaseLogFiles);

                                foreach (VssWMFileDescriptor file in listBackupFiles)
                                {
                                    // Writer paths may contain environment variables, so they are
                                    // expanded before the root is taken.
                                    string path = Environment.ExpandEnvironmentVariables(file.Path);
                                    string root = Directory.GetDirectoryRoot(path);
                                    if (!gSystemStateDrives.Any(s => s.Equals(root, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        gSystemStateDrives.Add(root);
                                    }
                                    // Reuses the stored drive string so each Root and the start of
                                    // each AbsolutePath match the drive list exactly; if "c:\" was
                                    // stored first, a later "C:\Boot" becomes "c:\Boot" with Root
                                    // "c:\".
                                    root = gSystemStateDrives.First(s => s.Equals(root, StringComparison.OrdinalIgnoreCase));
                                    path = root + path.Remove(0, root.Length);

                                    metadata newMetadata = new metadata
                                    {
                                        ScanPattern = file.FileSpecification,
                                        AbsolutePath = path,
                                        Root = root
                                    };
                                    if (!gSystemStateFolders.Contains(newMetadata))
                                    {
                                        gSystemStateFolders.Add(newMetadata);
                                    }
                                }
                            }
                        }
                    }
                }

                // Add BCD
                string bcdpath = Path.GetDirectoryName(BCD.GetBCDSavePath());
                string BCDroot = Directory.GetDirectoryRoot(bcdpath);
                if (!gSystemStateDrives.Any(s => s.Equals(BCDroot, StringComparison.OrdinalIgnoreCase)))
                {
                    gSystemStateDrives.Add(BCDroot);
                }
                // Same root normalization as for writer files; the BCD folder is then appended
                // without a duplicate check and scanned with pattern "*.*".
                BCDroot = gSystemStateDrives.First(s => s.Equals(BCDroot, StringComparison.OrdinalIgnoreCase));
                bcdpath = BCDroot + bcdpath.Remove(0, BCDroot.Length);
                metadata bcd = new metadata
                {
                    ScanPattern = "*.*",
                    AbsolutePath = bcdpath,
                    Root = BCDroot
                };
                gSystemStateFolders.Add(bcd);

                if (SettingsConfig.ZalrovelDebugEnabled)
                {
                    Log.Debug("Windows.FileSystem", "getSystemStateProvider", "Using volume shadow copy provider id: {0}", gProviderId);
                    Log.Debug("Windows.FileSystem", "getSystemStateProvider", "System State folders: {0}", gSystemStateFolders.Count);
                    Log.Debug("Windows.FileSystem", "getSystemStateProvider", "System State Drives: {0}", String.Join(", ", gSystemStateDrives.ToArray()));
                }

                Log.Debug("Windows.FileSystem", "getSystemStateProvider", "CleanUp Snapshot: {0}", snapshotSetId);
                Log.Debug("FileSystem.Snapshot", "getSystemStateProvider", "CleanUp Waiting for Snapshot lock obtained by SyncID: {0}", syncId);
                lock (gSyncInProgressLock)
                {
                    Log.Info("FileSystem.Snapshot", "getSystemStateProvider", "CleanUp Snapshot lock obtained by SyncID: {0}", syncId);
                    // Ends the set started above; abort and dispose run under the global lock like
                    // the other set operations.
                    vssClient.BackupComponent.AbortBackup();
                    vssClient.BackupComponent.Dispose();
                }

                // Set last, so an exception at any earlier step leaves the probe to be repeated on
                // the next request.
                m_bSystemStateChecksDone = true;
            }
            catch (Exception ex)
            {
                // On any failure the provider ID is cleared and the done flag is not set, so the
                // whole probe reruns on the next request. A set started here is aborted and the
                // backup component disposed, so the rerun can start its own.
                gProviderId = Guid.Empty;
                Log.Debug("Windows.FileSystem", "getSystemStateProvider", "Exception Sync ID: {0}", syncId);
                Log.Debug("Windows.FileSystem", "getSystemStateProvider", ex.ToString());
                if (vssClient != null && vssClient.BackupComponent != null)
                {
                    lock (gSyncInProgressLock)
                    {
                        // AbortBackup errors are swallowed so Dispose still runs and the lock is
                        // released normally.
                        try
                        {
                            vssClient.BackupComponent.AbortBackup();
                        }
                        catch (Exception)
                        {
                        }
                        vssClient.BackupComponent.Dispose();
                    }
                }
            }


            Log.Debug("Windows.FileSystem", "getSystemStateProvider", "End - Sync ID: {0}", syncId);
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Set-in-progress, maximum-reached and provider-veto failures are retried once after a 5
        /// second wait; any other exception ends the loop at once. Example: the first attempt
        /// throws VssSnapshotSetInProgressException, retries goes from 2 to 1 and the thread
        /// sleeps; the second attempt throws again, retries hits 0, the error text goes to
        /// errorCallback and null is returned.
        /// </summary>
        private SnapshotItem createSnapshot(string drive, bool includeDrive, NotifyPathUsageError errorCallback)
        {
            int retries = 2;
            SnapshotItem sn = null;
            do
            {
                bool bHandleError = false;
                Exception except = null;
                try
                {
                    if (gAborting)
                    {
                        // sn is only assigned by a successful attempt, which also ends the loop,
                        // so this returns null.
                        return sn;
                    }
                    sn = doSnapshot(drive, includeDrive);
                    // Zeroing retries ends the do-while after a success.
                    retries = 0;
                }
                catch (VssSnapshotSetInProgressException ex)
                {
                    retries--;
                    bHandleError = true;
                    if (retries > 0)
                    {
                        Thread.Sleep(5000);
                    }
                    else
                    {
                        except = ex;
                    }

                    Log.Info("Windows.FileSystem", "Retrying due to  'VssSnapshotSetInProgressException'. ", ex.Message);
                    Console.WriteLine("VssSnapshotSetInProgressException - " + ex.Message);
                }
                catch (VssMaximumNumberOfSnapshotsReachedException ex)
                {
                    retries--;
                    bHandleError = true;
                    if (retries > 0)
                    {
                        Thread.Sleep(5000);
                    }
                    else
                    {
                        except = ex;
                    }

                    Log.Info("Windows.FileSystem", "Retrying due to 'VssMaximumNumberOfSnapshotsReachedException'. ", ex.Message);
                    Console.WriteLine("VssMaximumNumberOfSnapshotsReachedException - " + ex.Message);
                }
                catch (VssProviderVetoException ex)
                {
                    retries--;
                    bHandleError = true;
                    if (retries > 0)
                    {
                        Thread.Sleep(5000);
                    }
                    else
                    {
                        except = ex;
                    }

                    Log.Info("Windows.FileSystem", "Retrying due to 'VssProviderVetoException'. ", ex.Message);
                    Console.WriteLine("VssProviderVetoException - " + ex.Message);
                }
                catch (Exception ex)
                {
                    // Exceptions other than the three VSS types above get no retry.
                    retries = 0;
                    bHandleError = true;
                    except = ex;

                    Log.Info("Windows.FileSystem", "Retrying due to general exception. ", ex.Message);
                    Console.WriteLine("ex");
                }

                if (except != null)
                {
                    Console.WriteLine(except);
                }

                if (bHandleError)
                {
                    // Only the final failure reaches errorCallback, as "Create Snapshot Error:
                    // <message>" plus "Inner Error: <inner message>" when there is an inner
                    // exception; a retried failure is only logged.
                    if (except != null)
                    {
                        string innerError = (except.InnerException != null) ? String.Format("Inner Error: {0}", except.InnerException.Message) : "";
                        string error = String.Format("Create Snapshot Error: {0} {1}", except.Message, innerError);

                        if (SettingsConfig.ZalrovelDebugEnabled)
                        {
                            Log.Error("Windows.FileSystem", "Snapshot Failed. ", error);
                        }
                        if (errorCallback != null)
                        {
                            errorCallback(error);
                        }
                    }

                    if (sn != null)
                    {
                        Console.WriteLine(" >> doing cleanup from create snapshot attempt");
                        vssErrorCleanup(errorCallback, sn);
                        sn = null;
                    }
                }
            }
            while (retries > 0);
            return sn;
        }

        /// <summary>
        /// Deletes the job's snapshot set and disposes the backup component even if deletion fails;
        /// deletion errors go to errorCallback and are not thrown.
        /// </summary>
        private void vssErrorCleanup(NotifyPathUsageError errorCallback, SnapshotItem sn)
        {
            // Cleanup snapshot if exists, otherwise do nothing
            try
            {
                sn.vssClient.DeleteSnapshotSet(sn.SnapshotSetId);
            }
            catch (Exception ex)
            {
                if (errorCallback != null)
                {
                    errorCallback(String.Format("VSS error cleanup: {0}", ex.Message));
                }
            }
            sn.vssClient.BackupComponent.Dispose();
        }

        /// <summary>
        /// On success the returned item owns its VssClient and backup component, which stay open
        /// until UnregisterDriveUse or vssErrorCleanup releases them. On failure it calls
        /// BackupComplete(false), disposes the component and rethrows the original exception so
        /// createSnapshot can choose whether to retry.
        /// </summary>
        private SnapshotItem doSnapshot(string drive, bool isDrives)
        {
            Exception actualException = null;
            bool bCleanUp = false;
            Log.Debug("Windows.FileSystem", "doSnapshot", "Start - Drive: {0} IsDrive: {1}", drive, isDrives);
            //initialize the snapshot listing
            SnapshotItem sn = new SnapshotItem();
            sn.SnapshotSetId = Guid.Empty;
            sn.IsVss = false;
            sn.Drive = drive;

            sn.vssClient = new VssClient(gSnapshotLog);

            //prepare the vss class to snapshot the drive
            VssVolumeSnapshotAttributes attr = VssVolumeSnapshotAttributes.None;

            try
            {
                sn.vssClient.Initialize(attr, null);

                List<string> shares = sn.vssClient.GetDriveShare(drive);
                // Create the snapshot
                sn.vssClient.CreateSnapshot(shares, string.Empty, new List<string>(), new List<string>());

                // With attr None as set above, the DelayedPostSnapshot bit is clear, so the set ID
                // is recorded and the item marked as VSS.
                if((attr & VssVolumeSnapshotAttributes.DelayedPostSnapshot) == 0)
                {
                    sn.SnapshotSetId = sn.vssClient.SnapshotSetID;
                    sn.IsVss = true;
                    sn.UsingWriters = true;
                }
                else
                {
                    gSnapshotLog.WriteLine("Fast snapshot creation mode.");
                }

                gSnapshotLog.WriteLine("Snapshot creation done. Drive {0}", drive);
            }
            catch (Exception ex)
            {
                gSnapshotLog.WriteError(ex.Message);

                bCleanUp = true;
                actualException = ex;

                // cleanup
                try
                {
                    gSnapshotLog.WriteLine("Calling BackupComplete.");
                    sn.vssClient.BackupComplete(false);
                }
                catch (Exception ex2)
                {
                    gSnapshotLog.WriteError(ex2.Message);
                }
                // Reached even when BackupComplete threw, since that call has its own catch.
                sn.vssClient.BackupComponent.Dispose();
            }

            if (bCleanUp)
            {
                throw actualException;
            }

            return sn;
        }

        /// <summary>
        /// Counts the existing snapshots and throws VssMaximumNumberOfSnapshotsReachedException,
        /// one of the types createSnapshot retries, when the OS version is at most 5.1.26 and any
        /// snapshot already exists.
        /// </summary>
        private void checkNumberOfSnapshots(IVssBackupComponents oVSS)
        {
            int numberOfSnapshots = 0;
            foreach(VssSnapshotProperties properties in oVSS.QuerySnapshots())
            {
                numberOfSnapshots++;
            }

            if (Environment.OSVersion.Version <= new Version(5, 1, 26) && numberOfSnapshots > 0)
            {
                throw new VssMaximumNumberOfSnapshotsReachedException("XP Machine");
            }
        }

        #endregion

        /// <summary>
        /// Looks up the device path once and caches it on the item, so later replacements for the
        /// job reuse it. With a callback, a lookup failure is reported and null returned, which
        /// ReplacementPath treats as turning VSS off; without one, the exception is rethrown.
        /// </summary>
        private string getDevicePath(SnapshotItem sn, NotifyPathUsageError errorCallback)
        {
            try
            {
                if (string.IsNullOrEmpty(sn.DevicePath))
                {
                    sn.DevicePath = sn.vssClient.GetDevicePath(sn.SnapshotSetId);
                }
            }
            catch (Exception ex)
            {
                if(errorCallback != null)
                {
                    errorCallback(String.Format("Get Device Path: {0} (will now use non-vss path)", ex.Message));
                    return null;
                }
                throw;
            }
            return sn.DevicePath;
        }

        #region IDisposable
        /// <summary>
        /// Nothing is released per instance: snapshots live in static state and are freed only
        /// through UnregisterDriveUse.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion

    }


    /// <summary>
    /// Log sink handed to each VssClient and used here for snapshot progress and error messages.
    /// </summary>
    public interface IUIHost
    {
        void WriteLine();
        void WriteHeader(string message, params object[] args);
        void WriteLine(string message, params object[] args);
        void WriteWarning(string message, params object[] args);
        void WriteError(string message, params object[] args);
        void WriteVerbose(string message, params object[] args);
    }

    /// <summary>
    /// Descriptor kinds with fixed numeric values; the default value 0 is Undefined.
    /// </summary>
    enum VssFileDescriptorType
    {
        Undefined = 0,
        ExcludedFile = 1,
        File = 2,
        Database = 3,
        DatabaseLog = 4
    }
}
