/*
 * Keeps process-wide static counters that code across the program bumps through the small
 * increment methods, using Interlocked so concurrent callers don't lose counts. Once StartWatch
 * has started the two-minute timer, each tick logs the counters and clears the per-interval ones.
 * Start and end pairs for long-lived sessions are folded into running totals, so an active count
 * survives from one tick to the next. The sync controller total is replaced from outside, and the
 * client-updating count only moves by increment and decrement. If the platform exposes thread-pool
 * performance counters, their values are logged too.
 */
using System;
using System.Diagnostics;
using System.Timers;
using System.Threading;

namespace MeltaLio.Common.Logging
{
    ///
    /// <summary>
    /// Class takes care of logging stats periodically..
    /// </summary>
    public class NodeStats
    {
        /// <summary>
        /// Static counters for the whole process, logged and partly reset every two minutes by a
        /// timer.
        /// </summary>
        static private Object _lock = new Object();
        /// <summary>
        /// From here through _SyncItemDone, plus the four location counters, the values cover one
        /// interval only: the timer logs them and then writes zero.
        /// </summary>
        static private long _messageCount = 0;
        static private long _threadCount = 0;
        static private long _threadRemoveCount = 0;
        static private long _addFileCount = 0;
        static private long _createFolderCount = 0;
        static private long _deleteFolderCount = 0;
        static private long _deleteFileArchiveCount = 0;
        static private long _deleteFileCount = 0;
        static private long _fileCommandCount = 0;
        static private long _FolderIdCacheHit = 0;
        static private long _FolderIdCacheHitParent = 0;
        static private long _FolderIdCacheReq = 0;
        static private long _FolderIdCacheDel = 0;
        static private long _SyncItemDone = 0;
        /// <summary>
        /// Start and end counters hold only the current interval's events; each tick moves their
        /// difference into the matching Total field below.
        /// </summary>
        static private long _FilesyncStart = 0;
        static private long _FilesyncEnd = 0;
        static private long _ClientHandlerStart = 0;
        static private long _ClientHandlerEnd = 0;
        static private long _WebClientStart = 0;
        static private long _WebClientEnd = 0;
        static private long _MachineClientStart = 0;
        static private long _MachineClientEnd = 0;
        static private long _XdsClientStart = 0;
        static private long _XdsClientEnd = 0;
        static private long _ClientSocketStart = 0;
        static private long _ClientSocketEnd = 0;
        /// <summary>
        /// Net counts built up over all earlier ticks. Only the timer handler changes them, through
        /// Interlocked.Add, and a total goes below zero if more ends than starts are recorded
        /// overall.
        /// </summary>
        static private long _FileSyncTotal = 0;
        static private long _ClientHandlerTotal = 0;
        static private long _MachineClientTotal = 0;
        static private long _ClientSocketTotal = 0;
        static private long _XdsSocketTotal = 0;
        static private long _WebSocketTotal = 0;
        static private long _LocationLookup = 0;
        static private long _LocationHit = 0;
        static private long _LocationDelete = 0;
        static private long _LocationAdd = 0;
        static private long _SyncControllerStart = 0;
        static private long _SyncControllerEnd = 0;
        /// <summary>
        /// Not built up from starts and ends; SetSyncControllerTotal overwrites it.
        /// </summary>
        static private long _SyncControllerTotal = 0;
        /// <summary>
        /// The timer never resets this count.
        /// </summary>
        static private long _ClientUpdatingCount = 0;
        /// <summary>
        /// Stays null until the first StartWatch call; nothing is logged before that, though
        /// counting already works.
        /// </summary>
        static System.Timers.Timer _logNodeStatsTimer = null;

        /// <summary>
        /// Creates the timer only once and restarts it if stopped, so calling this again does not
        /// add a second handler.
        /// </summary>
        public static void StartWatch()
        {
            //Timer used to trigger information logging about active sync sessions.
            if(_logNodeStatsTimer == null)
            {
                TimeSpan timerWait = new TimeSpan(0, 2, 0);
                // The two-minute span is given in milliseconds: 120000.
                _logNodeStatsTimer = new System.Timers.Timer(timerWait.TotalMilliseconds);
                // With AutoReset on, Elapsed fires every two minutes instead of once.
                _logNodeStatsTimer.AutoReset = true;
                // Elapsed is raised on a thread pool thread, so the handler runs while other
                // threads keep incrementing the same counters.
                _logNodeStatsTimer.Elapsed += new ElapsedEventHandler(logNodeStatsTimer_Elapsed);
                _logNodeStatsTimer.Start();
            }
            if(!_logNodeStatsTimer.Enabled)
            {
                _logNodeStatsTimer.Start();
            }
            // Logged on every call, including repeat calls that find the timer already running.
            Log.Info("Info", "Stats", "Started");
        }


        /// <summary>
        /// Logs and clears the per-interval counters, computes and logs the active session counts,
        /// folds starts and ends into the totals, then handles the location cache, updating agents
        /// and platform thread counters.
        /// </summary>
        private static void logNodeStatsTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The placeholders are not in argument order; each index points to its argument, so
            // changing the list means renumbering the format.
            Log.Info("Info", "Stats", "Thread (Mess:{0} Start:{1} Term:{13}), Sync (Cmd:{7} Done:{12}), Folder (Cache(H,P,D),A,D):{8}({9},{11},{10}), {2}, {3}, File(A,D,DArc):{4}, {5}, {6}",
                _messageCount, _threadCount, _createFolderCount, _deleteFolderCount, _addFileCount, _deleteFileCount, _deleteFileArchiveCount, _fileCommandCount
                , _FolderIdCacheReq, _FolderIdCacheHit, _FolderIdCacheDel, _FolderIdCacheHitParent, _SyncItemDone, _threadRemoveCount);

            // These per-interval counters are set to zero with plain writes, so an Interlocked
            // increment made between the log line and this reset is lost.
            _threadRemoveCount = _addFileCount = _threadCount = _messageCount = 0;
            _createFolderCount = _deleteFolderCount = 0;
            _deleteFileArchiveCount = 0;
            _deleteFileCount = 0;
            _fileCommandCount = 0;
            _SyncItemDone = 0;
            _FolderIdCacheHitParent = _FolderIdCacheDel = _FolderIdCacheReq = _FolderIdCacheHit = 0;

            // Active count equals the total carried from earlier intervals plus this interval's
            // starts minus ends; for example 5 + 3 - 2 gives 6.
            System.Int64 activeFileSync = (_FileSyncTotal + _FilesyncStart - _FilesyncEnd);
            System.Int64 activeClientHandler = (_ClientHandlerTotal + _ClientHandlerStart - _ClientHandlerEnd);
            System.Int64 activeMachineClient = (_MachineClientTotal + _MachineClientStart - _MachineClientEnd);
            System.Int64 activeClientSocket = (_ClientSocketTotal + _ClientSocketStart - _ClientSocketEnd);
            System.Int64 activeXdsSocket = (_XdsSocketTotal + _XdsClientStart - _XdsClientEnd);
            System.Int64 activeWebSocket = (_WebSocketTotal + _WebClientStart - _WebClientEnd);
            // The active figure for the sync controller is just the externally set total; its
            // start and end counts are shown but never added in.
            System.Int64 activeSyncController = _SyncControllerTotal;

            // XDS values ({9}-{11}) appear in the text before ClientSocket ({6}-{8}), although the
            // argument list passes them after it.
            Log.Info("Info", "Stats", "Filesync:(st,en,tot) {0}, {1}, {2}, MClient:(st,en,tot) {3}, {4}, {5}, XDS:(st,en,tot) {9}, {10}, {11} ClientSocket:(st,en,tot) {6}, {7}, {8} ClientHanlder:(st,en,tot) {12}, {13}, {14}",
                _FilesyncStart, _FilesyncEnd, activeFileSync,
                _MachineClientStart, _MachineClientEnd, activeMachineClient,
                _ClientSocketStart, _ClientSocketEnd, activeClientSocket, _XdsClientStart, _XdsClientEnd, activeXdsSocket,
                _ClientHandlerStart, _ClientHandlerEnd, activeClientHandler);

            Log.Info("Info", "Stats", "WebSocket:(st,en,tot): {0}, {1}, {2}, SyncController:(st,en,tot): {3}, {4}, {5}",
            _WebClientStart, _WebClientEnd, activeWebSocket, _SyncControllerStart, _SyncControllerEnd, activeSyncController);

            // Adds this interval's net change into the running total, reading and clearing each
            // start and end counter in one step, so the active count carries over and an
            // increment made meanwhile counts in the next interval.
            Interlocked.Add(ref _ClientHandlerTotal, Interlocked.Exchange(ref _ClientHandlerStart, 0) - Interlocked.Exchange(ref _ClientHandlerEnd, 0));

            // Example: a total of 4 with 0 starts and 1 end becomes 3, and the next tick's active
            // count starts from 3.
            Interlocked.Add(ref _ClientSocketTotal, Interlocked.Exchange(ref _ClientSocketStart, 0) - Interlocked.Exchange(ref _ClientSocketEnd, 0));

            // Same carry-over as above.
            Interlocked.Add(ref _FileSyncTotal, Interlocked.Exchange(ref _FilesyncStart, 0) - Interlocked.Exchange(ref _FilesyncEnd, 0));

            Interlocked.Add(ref _MachineClientTotal, Interlocked.Exchange(ref _MachineClientStart, 0) - Interlocked.Exchange(ref _MachineClientEnd, 0));

            // Sync controller has no carried total; its total is set from outside through
            // SetSyncControllerTotal.
            _SyncControllerStart = _SyncControllerEnd = 0;

            Interlocked.Add(ref _XdsSocketTotal, Interlocked.Exchange(ref _XdsClientStart, 0) - Interlocked.Exchange(ref _XdsClientEnd, 0));

            Interlocked.Add(ref _WebSocketTotal, Interlocked.Exchange(ref _WebClientStart, 0) - Interlocked.Exchange(ref _WebClientEnd, 0));

            // Shown in the order lookup, hit, add, delete, which differs from the field order.
            Log.Info("Info", "Stats", "LocCache (look,hit,add,delete): {0},{1},{2},{3}", _LocationLookup, _LocationHit, _LocationAdd, _LocationDelete);
            // Cleared after logging, so each line covers one two-minute interval.
            _LocationAdd = _LocationDelete = _LocationHit = _LocationLookup = 0;

            // Not reset here; it only changes through increment and decrement.
            System.Int64 nrUpdatingAgents = GetClientUpdatingCount();

            // A line appears only for a positive count; zero and negative counts are silent.
            if(nrUpdatingAgents > 0)
            {
                Log.Info("Info", "Stats", "Number of agents upgrading currently: {0}", nrUpdatingAgents);
            }

            //Check if Mono threadpool is around
            try
            {
                // Each category is logged only if it exists on this machine; the counters are
                // opened read-only.
                if(PerformanceCounterCategory.Exists("Mono Threadpool"))
                {
                    // New counter objects are made and read once per tick; RawValue gives the
                    // current sample without computing a rate.
                    PerformanceCounter monoTPWorkItemAdded = new PerformanceCounter("Mono Threadpool", "Work Items Added", true);
                    PerformanceCounter monoTPNumThreads = new PerformanceCounter("Mono Threadpool", "# of Threads", true);
                    Log.Info("Info", "Stats", "Mono Threadpool Items:{0}, Threads:{1}", monoTPWorkItemAdded.RawValue.ToString(), monoTPNumThreads.RawValue.ToString());
                }

                if(PerformanceCounterCategory.Exists(".NET CLR LocksAndThreads"))
                {
                    PerformanceCounter monoTPLogThreads = new PerformanceCounter(".NET CLR LocksAndThreads", "# of current logical Threads");
                    PerformanceCounter monoTPPhysicalThreads = new PerformanceCounter(".NET CLR LocksAndThreads", "# of current physical Threads");

                    Log.Info("Info", "Stats", "LocksAndThreads Logical Threads:{0}, Physical:{1}", monoTPLogThreads.RawValue.ToString(), monoTPPhysicalThreads.RawValue.ToString());


                    // The queue length gets its own log line after the thread counts.
                    PerformanceCounter monoTPCurrentQueue = new PerformanceCounter(".NET CLR LocksAndThreads", "Current Queue Length");

                    Log.Info("Info", "Stats", "LocksAndThreads Queue:{0}", monoTPCurrentQueue.RawValue.ToString());
                }
            }
            catch(InvalidOperationException ex)
            {
                // Only InvalidOperationException is caught. It is logged under the TCPServer tag,
                // and any counters after the failing one in this block are skipped for this tick.
                Log.Exception("TCPServer", ex);
            }
        }

        /// <summary>
        /// The id is not used; only the count goes up.
        /// </summary>
        public static void AddMessage(UInt16 id)
        {
            Interlocked.Increment(ref _messageCount);
        }
        /// <summary>
        /// Counts threads added in the interval, logged as Start; it is not an active count.
        /// </summary>
        public static void AddThread()
        {
            Interlocked.Increment(ref _threadCount);
        }
        /// <summary>
        /// Increments a separate counter instead of decrementing _threadCount, so Term shows
        /// removals in the interval.
        /// </summary>
        public static void RemoveThread()
        {
            Interlocked.Increment(ref _threadRemoveCount);
        }
        public static void AddFile()
        {
            Interlocked.Increment(ref _addFileCount);
        }
        public static void CreateFolder()
        {
            Interlocked.Increment(ref _createFolderCount);
        }
        public static void DeleteFolder()
        {
            Interlocked.Increment(ref _deleteFolderCount);
        }
        public static void DeleteFileArchive()
        {
            Interlocked.Increment(ref _deleteFileArchiveCount);
        }
        public static void DeleteFile()
        {
            Interlocked.Increment(ref _deleteFileCount);
        }
        /// <summary>
        /// Feeds _fileCommandCount, logged as Sync Cmd.
        /// </summary>
        public static void SyncCommand()
        {
            Interlocked.Increment(ref _fileCommandCount);
        }

        /// <summary>
        /// The folder-id cache counters appear as Req(Hit, HitParent, Del) in the first stats line.
        /// </summary>
        public static void FolderIdCacheHit()
        {
            Interlocked.Increment(ref _FolderIdCacheHit);
        }

        public static void FolderIdCacheHitParent()
        {
            Interlocked.Increment(ref _FolderIdCacheHitParent);
        }

        /// <summary>
        /// Logged as the leading number, before the parenthesised hit and delete counts.
        /// </summary>
        public static void FolderIdCacheReq()
        {
            Interlocked.Increment(ref _FolderIdCacheReq);
        }

        public static void FolderIdCacheDel()
        {
            Interlocked.Increment(ref _FolderIdCacheDel);
        }

        /// <summary>
        /// Logged as Sync Done and cleared each tick.
        /// </summary>
        public static void SyncItemDone()
        {
            Interlocked.Increment(ref _SyncItemDone);
        }

        /// <summary>
        /// Each start should be matched by a FileSyncEnd; the difference carries into
        /// _FileSyncTotal at the next tick.
        /// </summary>
        public static void FileSyncStart()
        {
            Interlocked.Increment(ref _FilesyncStart);
        }

        public static void FileSyncEnd()
        {
            Interlocked.Increment(ref _FilesyncEnd);
        }

        /// <summary>
        /// Net active file syncs carried from earlier intervals, not counting the current interval.
        /// </summary>
        public static Int64 FileSyncTotal()
        {
            // Example: after a tick leaves the total at 6, two more FileSyncStart calls still
            // return 6 until the next tick folds them in.
            return Interlocked.Read(ref _FileSyncTotal);
        }

        /// <summary>
        /// Replaces the total instead of adding to it.
        /// </summary>
        public static void SetSyncControllerTotal(Int64 syncCount)
        {
            // The new value shows as the SyncController total on the next tick and stays until
            // replaced.
            Interlocked.Exchange(ref _SyncControllerTotal, syncCount);
        }
        /// <summary>
        /// Feeds _MachineClientStart, logged in the MClient group and carried into
        /// _MachineClientTotal.
        /// </summary>
        public static void MachineHandlerStart()
        {
            Interlocked.Increment(ref _MachineClientStart);
        }

        public static void MachineHandlerEnd()
        {
            Interlocked.Increment(ref _MachineClientEnd);
        }

        /// <summary>
        /// Paired with ClientHandlerEnd; their difference carries into _ClientHandlerTotal each
        /// tick.
        /// </summary>
        public static void ClientHandlerStart()
        {
            Interlocked.Increment(ref _ClientHandlerStart);
        }
        public static void ClientHandlerEnd()
        {
            Interlocked.Increment(ref _ClientHandlerEnd);
        }

        /// <summary>
        /// Web client counts go to the separate WebSocket line together with the sync controller.
        /// </summary>
        public static void WebClientStart()
        {
            Interlocked.Increment(ref _WebClientStart);
        }
        public static void WebClientEnd()
        {
            Interlocked.Increment(ref _WebClientEnd);
        }
        /// <summary>
        /// Logged in the XDS group and carried into _XdsSocketTotal.
        /// </summary>
        public static void XdsClientStart()
        {
            Interlocked.Increment(ref _XdsClientStart);
        }
        public static void XdsClientEnd()
        {
            Interlocked.Increment(ref _XdsClientEnd);
        }

        /// <summary>
        /// Logged in the ClientSocket group and carried into _ClientSocketTotal.
        /// </summary>
        public static void ClientSocketStart()
        {
            Interlocked.Increment(ref _ClientSocketStart);
        }
        public static void ClientSocketEnd()
        {
            Interlocked.Increment(ref _ClientSocketEnd);
        }

        /// <summary>
        /// Lookup, hit, delete and add are independent counters; nothing here checks that hits stay
        /// at or below lookups.
        /// </summary>
        public static void LocationLookup()
        {
            Interlocked.Increment(ref _LocationLookup);
        }
        public static void LocationHit()
        {
            Interlocked.Increment(ref _LocationHit);
        }
        public static void LocationDelete()
        {
            Interlocked.Increment(ref _LocationDelete);
        }
        public static void LocationAdd()
        {
            Interlocked.Increment(ref _LocationAdd);
        }

        /// <summary>
        /// Sync controller starts and ends are zeroed each tick without being added to any total.
        /// </summary>
        public static void SyncControllerStart()
        {
            Interlocked.Increment(ref _SyncControllerStart);
        }
        public static void SyncControllerEnd()
        {
            Interlocked.Increment(ref _SyncControllerEnd);
        }

        /// <summary>
        /// Adds one agent currently updating; the timer reports the running value but never clears
        /// it.
        /// </summary>
        public static void ClientUpdateIncrement()
        {
            Interlocked.Increment(ref _ClientUpdatingCount);
        }
        /// <summary>
        /// Paired with ClientUpdateIncrement; a decrement without an increment makes the count go
        /// below zero.
        /// </summary>
        public static void ClientUpdateDecrement()
        {
            Interlocked.Decrement(ref _ClientUpdatingCount);
        }

        public static Int64 GetClientUpdatingCount()
        {
            // Interlocked.Read gives an untorn 64-bit value even on 32-bit platforms.
            return Interlocked.Read(ref _ClientUpdatingCount);
        }
    }
}
