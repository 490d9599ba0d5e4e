/*
 * Keeps a process-wide registry of backup and restore syncs, keyed by base path, where each Sync
 * gathers file counts, byte totals and per-file transfer progress and raises events as they
 * change. AddSync builds a Sync, stores it, subscribes to its update and completion events and
 * raises SyncAdded. Scan results grow the totals through the UpdateSync overloads, and transfer
 * progress moves totalPosition through AddDataItem, UpdateDataItem and DataItemDone under a lock
 * on the in-flight file list. When SyncDone raises SyncCompleted, the registry drops the entry,
 * raises ASyncCompleted and unsubscribes. The singleton is created on first access of Instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Machine;
using System.IO;
using System.Threading;
using static MeltaLio.Common.Machine.DataInterfaces.FileSystemApi;
using ICSharpCode.SharpZipLib.Zip;
using System.Diagnostics;
using MeltaLio.Client.Api.Channel;

namespace MeltaLio.Client.Api.Sync
{
    public class SyncState
    {
        /// <summary>
        /// One tracked file. The (path, size, modified) constructor is the one AddDataItem uses for
        /// progress tracking, starting at SyncPos 0 with Success false. The (id, pId) constructor
        /// sets only tree identity and leaves the progress fields at their defaults.
        /// </summary>
        public class DataItem
        {
            public Sync Sync;
            public long Id;
            public long ParentId;
            public DataItem Parent;
            public string Name;
            public EnumDataItemType ObjType;
            public string Path;
            public DateTime Modified;
            public DateTime Created;
            public long Size;
            public bool Deleted;
            public long SyncPos;
            public bool Success;
            public string Message;
            public List<DataItemArchive> Archives;
            public List<DataItem> SubItems;

            public DataItem(long id, long pId)
            {
                ParentId = pId;
                Id = id;
                Deleted = false;
            }
            public DataItem(string path, long size, DateTime modified)
            {
                Path = path;
                Size = size;
                Modified = modified;
                SyncPos = 0;
                Success = false;
                Message = "";
                Deleted = false;
            }

            /// <summary>
            /// Fraction of the item reported so far, where a zero-size item counts as complete. For
            /// example, SyncPos 250 of Size 1000 gives 0.25. The value is not clamped, so a
            /// position past Size gives more than 1.
            /// </summary>
            public double SyncPercent
            {
                get
                {
                    if (Size == 0)
                        return 1;
                    return (double)SyncPos / Size;
                }
            }
        }
        public class DataItemArchive
        {
            public long Id;
            public DateTime Modified;
            public long PatchSize;
            public long ItemSize;
            public bool ItemDeleted;
        }

        /// <summary>
        /// One run for a profile and base path. Scanning fills the totals, transfer moves the
        /// position, and every change is pushed to subscribers through the events below.
        /// </summary>
        public class Sync
        {
            public DateTime StartTime;
            /// <summary>
            /// AbortSync sets this so waiting threads can wake. Nothing here resets it.
            /// </summary>
            public ManualResetEvent AbortEvent;

            /// <summary>
            /// Holds only in-flight items. DataItemDone removes each finished item, so path lookups
            /// find only unfinished ones. Every access locks this list.
            /// </summary>
            private List<DataItem> files;
            public long ProfileId;
            public EnumSyncType SyncType;
            public string BasePath;
            public string AltPath;
            public string Message;
            public bool Complete;
            public bool Errors;
            public bool Abort;
            public string AbortMsg;
            public long NFiles;
            public long TotalFileBytes;
            public string OrgName;
            public SyncStatus Status;
            public List<FolderError> FolderErrors = new List<FolderError>();

            private bool gIsRestore;
            /// <summary>
            /// Denominator of PercentProgress. It grows with scan results but has a public setter,
            /// so it can differ from TotalFileBytes.
            /// </summary>
            private long totalBytes;
            /// <summary>
            /// Numerator of PercentProgress. It moves by deltas in UpdateDataItem and DataItemDone,
            /// or is overwritten by SetProcessedBytes.
            /// </summary>
            private long totalPosition;
            private Connection gConn;

            public delegate void FolderErrorHandler(FolderError folder);
            public event SyncChangedHandler SyncUpdated;
            public event SyncChangedHandler SyncCompleted;
            public event ItemChangedHandler SyncDataItemAdded;
            public event ItemChangedHandler SyncDataItemUpdated;
            public event FolderErrorHandler SyncFolderError;

            public enum SyncStatus
            {
                SyncInitiated,   //Represents the initial state of the sync item before any actions are taken.
                CreateSnapshot,
                SnapshotDone,
                Scanning,
                ScanDone,
                Transfer,
                SyncDone,
                SyncAborted
            }

            public Sync(long profileId, EnumSyncType synctype, bool isRestore, string basePath, string altPath)
            {
                ProfileId = profileId;
                SyncType = synctype;
                BasePath = basePath;
                gIsRestore = isRestore;
                Message = "";
                Complete = false;
                Errors = false;
                Abort = false;
                NFiles = 0;
                TotalFileBytes = 0;
                AltPath = altPath;

                AbortEvent = new ManualResetEvent(false);

                files = new List<DataItem>();

                totalBytes = 0;
                totalPosition = 0;

                StartTime = DateTime.UtcNow;

                Status = SyncStatus.SyncInitiated;
            }

            public long TotalBytes
            {
                get { return totalBytes; }
                set { totalBytes = value; }
            }
            public long TotalPosition
            {
                get { return totalPosition; }
            }

            /// <summary>
            /// Stays 0 until some position is reported, which avoids dividing 0 by a zero total.
            /// The result is capped at 1, so a position beyond totalBytes, or a positive position
            /// over a zero total, reads as 100%. For example, 300 of 1200 gives 0.25.
            /// </summary>
            public double PercentProgress
            {
                get
                {
                    double percent = 0;

                    if (totalPosition != 0)
                        percent = (double)totalPosition / totalBytes;
                    if (percent > 1.0)
                    {
                        percent = 1;
                    }

                    return percent;
                }
            }

            public bool IsRestore
            {
                get
                {
                    return gIsRestore;
                }
            }

            public Connection Connection
            {
                get
                {
                    return gConn;
                }
                set
                {
                    gConn = value;
                }
            }
            /// <summary>
            /// Read from the connection, and 0 until Connection is assigned.
            /// </summary>
            public long TotalBytesTransfered
            {
                get
                {
                    if (gConn == null)
                        return 0;
                    return gConn.TotalBytesTransfered;
                }
            }

            public long TotalDataTransfered
            {
                get
                {
                    if (gConn == null)
                        return 0;
                    return gConn.TotalDataTransfered;
                }
            }


            /// <summary>
            /// The flag and event are set before UpdateSync runs, so SyncUpdated handlers already
            /// see Abort true. A message such as "disk full" becomes "Aborting Sync (disk full)
            /// ...", and an empty one gives "Aborting Sync...". Complete is not set and
            /// SyncCompleted is not raised here, so the registry keeps the entry.
            /// </summary>
            public void AbortSync(string message)
            {
                Abort = true;
                AbortEvent.Set();
                AbortMsg = message;
                Log.Debug("Sync", "AbortSync", "Aborting sync. Msg:{0}", message);
                if (message != "")
                {
                    message = String.Format(" ({0}) ", message);
                }
                UpdateSync(String.Format("Aborting Sync{0}...", message), SyncStatus.SyncAborted);
            }

            /// <summary>
            /// Replaces the message and status, then raises SyncUpdated.
            /// </summary>
            public void UpdateSync(string msg, SyncStatus currentStatus)
            {
                Message = msg;
                Status = currentStatus;
                onSyncUpdated(this);
            }
            /// <summary>
            /// Adds one scanned folder. Its file count goes to NFiles, and each file's size goes to
            /// both TotalFileBytes and totalBytes. A folder carrying an error message is recorded
            /// as a FolderError, sets Errors and raises SyncFolderError before SyncUpdated.
            /// </summary>
            public void UpdateSync(FsFolder newFolder)
            {
                NFiles += newFolder.Files.Count;
                foreach (FsFileInfo f in newFolder.Files)
                {
                    TotalFileBytes += f.Size;
                    totalBytes += f.Size;
                }
                if (newFolder.ErrorMesage != null)
                {
                    FolderError fe = new FolderError();
                    fe.RelPath = newFolder.Path;
                    fe.Message = newFolder.ErrorMesage;
                    FolderErrors.Add(fe);
                    Errors = true;
                    onSyncFolderError(fe);
                }

                onSyncUpdated(this);
            }
            /// <summary>
            /// Bulk form of the scan update, adding the given counts directly to the same three
            /// totals.
            /// </summary>
            public void UpdateSync(long nFiles, long nBytes)
            {
                NFiles += nFiles;
                TotalFileBytes += nBytes;
                totalBytes += nBytes;
                onSyncUpdated(this);
            }

            /// <summary>
            /// Logs at Warning when errors is true and at Info otherwise. SyncCompleted is raised
            /// before Complete becomes true, so handlers still see Complete false. The registry's
            /// handler removes the entry during that call.
            /// </summary>
            public void SyncDone(string msg, bool errors)
            {
                string method = "Client.API";
                string operation = IsRestore ? "Restore" : "Backup";
                operation += " - END";

                Message = msg;
                Errors = errors;
                Status = SyncStatus.SyncDone;

                if (Errors)
                {
                    Log.Warning(method, operation, "{0} Ended. Profile ID: {1}. Message: {2}", operation, ProfileId, msg);
                }
                else
                {
                    Log.Info(method, operation, "Profile ID: {0}. Message: {1}", ProfileId, msg);
                }

                onSyncCompleted(this);
                Complete = true;
            }

            /// <summary>
            /// Skips raising when there are no subscribers. The cast passes the same object
            /// through.
            /// </summary>
            private void onSyncUpdated(object state)
            {
                if (SyncUpdated != null)
                    SyncUpdated(state as Sync);
            }
            private void onSyncCompleted(object state)
            {
                if (SyncCompleted != null)
                    SyncCompleted(state as Sync);
            }
            private void onSyncFolderError(object state)
            {
                if (SyncFolderError != null)
                    SyncFolderError(state as FolderError);
            }
            public class FolderError
            {
                public string RelPath;
                public string Message;
            }

            /// <summary>
            /// The item starts at position 0. Its event is raised after the lock is released.
            /// </summary>
            public void AddDataItem(string path, long size, DateTime mod)
            {
                DataItem item = new DataItem(path, size, mod);
                item.Sync = this;

                lock (files)
                {
                    files.Add(item);
                }
                onDataItemAdded(item);
            }

            /// <summary>
            /// Sets an absolute position rather than a delta. Later UpdateDataItem and DataItemDone
            /// calls add their differences on top of this value.
            /// </summary>
            public void SetProcessedBytes(long bytes)
            {
                totalPosition = bytes;
                onSyncUpdated(this);
            }

            /// <summary>
            /// pos is the absolute position within the file, and only the difference from the last
            /// report is added to the total. For example, SyncPos 400 and pos 700 add 300. The
            /// first item whose Path equals the given string is used. An unknown path changes
            /// nothing and raises no event.
            /// </summary>
            public void UpdateDataItem(string path, long pos)
            {
                DataItem item = null;
                lock (files)
                {
                    item = files.Find(f => f.Path == path);
                    if (item != null)
                    {
                        long dif = pos - item.SyncPos;
                        totalPosition += dif;
                        item.SyncPos = pos;
                    }
                }
                if (item != null)
                    onDataItemUpdated(item);
            }

            /// <summary>
            /// Whatever pos says, the total gains exactly the item's unreported remainder. For
            /// example, Size 1000 and SyncPos 700 add 300. Because the item is then removed, later
            /// updates for the same path are ignored.
            /// </summary>
            public void DataItemDone(string path, long pos, bool success, string msg)
            {
                DataItem item = null;
                lock (files)
                {
                    item = files.Find(f => f.Path == path);
                    if (item != null)
                    {
                        // dif is Size minus the last reported position. That is the part of the
                        // item not yet added to the total, added so the overall total reaches the
                        // item's full size.
                        long dif = item.Size - item.SyncPos;
                        item.SyncPos = pos;
                        item.Message = msg;
                        item.Success = success;

                        totalPosition += dif;
                        files.Remove(item);
                    }
                }
                if (item != null)
                {
                    onDataItemUpdated(item);
                }
            }

            private void onDataItemAdded(object state)
            {
                if (SyncDataItemAdded != null)
                    SyncDataItemAdded(state as DataItem);
            }
            private void onDataItemUpdated(object state)
            {
                if (SyncDataItemUpdated != null)
                    SyncDataItemUpdated(state as DataItem);
            }
        }


        /// <summary>
        /// Backing field for Instance, assigned on first access.
        /// </summary>
        private static SyncState instance;

        public delegate void ItemChangedHandler(DataItem item);
        public delegate void SyncChangedHandler(Sync sync);
        public event SyncChangedHandler SyncAdded;
        public event SyncChangedHandler ASyncCompleted;
        public delegate void VoidHandler();

        /// <summary>
        /// Running syncs keyed by base path, so only one entry per path is held.
        /// </summary>
        private ConcurrentDictionary<string, Sync> syncs = new ConcurrentDictionary<string, Sync>();

        public ConcurrentDictionary<long, EnumSyncType> ManualSyncStartsTracker = new ConcurrentDictionary<long, EnumSyncType>();

        /// <summary>
        /// Creates the instance on first read if none exists yet.
        /// </summary>
        public static SyncState Instance
        {
            get
            {
                if (instance == null)
                    return instance = new SyncState();
                return instance;
            }
        }

        public SyncState()
        {

        }

        /// <summary>
        /// Registers a new sync and wires the registry to its events so the entry can be removed
        /// when it finishes.
        /// </summary>
        public Sync AddSync(long profileId, EnumSyncType type, bool isRestore, string basepath, string altPath)
        {
            Sync newSync = new Sync(profileId, type, isRestore, basepath, altPath);
            // If the base path is already present, the earlier entry stays stored. The new Sync is
            // still subscribed and returned.
            syncs.TryAdd(basepath, newSync);
            
            newSync.SyncCompleted += new SyncChangedHandler(SyncCompleted);
            newSync.SyncUpdated += new SyncChangedHandler(SyncUpdated);
            onSyncAdded(newSync);
            return newSync;
        }
        /// <summary>
        /// Empty handler. It is subscribed in AddSync and removed in SyncCompleted.
        /// </summary>
        private void SyncUpdated(Sync sync)
        {
        }

        /// <summary>
        /// Returns null when no sync is stored under that path.
        /// </summary>
        public Sync GetSyncByPath(string basepath)
        {
            Sync value = null;
            syncs.TryGetValue(basepath, out value);
            return value;
        }
        public List<Sync> GetSyncByProfile(long profileId)
        {
            return syncs.Values.Where(s => s.ProfileId == profileId).ToList();
        }
        public List<Sync> GetSyncsByComplete(bool complete)
        {
            return syncs.Values.Where(s => s.Complete == complete).ToList();
        }
        public int GetSyncCount()
        {
            return syncs.Count;
        }

        /// <summary>
        /// Counts stored syncs whose Complete flag is still false.
        /// </summary>
        public int GetSyncRunningCount()
        {
            return (from s in syncs
                    where s.Value.Complete == false
                    select s).Count();
        }

        public void ConnectionLost()
        {

        }

        /// <summary>
        /// True while any unfinished sync of type SystemState is stored.
        /// </summary>
        public bool IsSystemStateSyncRunning()
        {
            return (from s in syncs
                    where s.Value.SyncType == EnumSyncType.SystemState && s.Value.Complete == false
                    select s).Count() > 0;
        }

        /// <summary>
        /// Removes by key and value together, so a different Sync stored under the same path stays,
        /// and a failed removal is only logged. ASyncCompleted is then raised for the finished
        /// sync.
        /// </summary>
        private void SyncCompleted(Sync sync)
        {
            if (((ICollection<KeyValuePair<string, Sync>>)syncs).Remove(new KeyValuePair<string, Sync>(sync.BasePath, sync)) == false)
                Log.Info("SyncState", "SyncCompleted", "Failed to remove sync from running list PID:{0}, Path:{1}", sync.ProfileId, sync.BasePath);
            if (ASyncCompleted != null)
                ASyncCompleted(sync);

            // A newly built delegate unsubscribes the earlier one because delegates compare equal
            // when their target and method match.
            sync.SyncCompleted -= new SyncChangedHandler(SyncCompleted);
            sync.SyncUpdated -= new SyncChangedHandler(SyncUpdated);

        }

        private void onSyncAdded(object state)
        {
            if (SyncAdded != null)
                SyncAdded(state as Sync);
        }

    }

}
