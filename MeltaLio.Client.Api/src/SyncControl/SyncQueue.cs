/*
 * Holds pending syncs in a list, oldest first, with one ordering rule: GetNextPath hands out the
 * earliest item that is not system-state and leaves system-state items to last. Changes happen
 * under a lock on the list, while Size and IsEmpty read the count without it.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Logging;

namespace MeltaLio.Client.Api.SyncControl
{
    public class SyncQueue
    {
        private List<PathItem> gQueue;

        public SyncQueue()
        {
            gQueue = new List<PathItem>();
        }

        /// <summary>
        /// There is no duplicate check, so the same profile, type and path can be queued more than
        /// once.
        /// </summary>
        public void AddPath(long id, EnumSyncType type, string fFilt, string pFilt, string path, bool sRetry = false, string pName = "")
        {
            PathItem item = new PathItem();
            item.ProfileId = id;
            item.FileFilters = fFilt;
            item.PathFilters = pFilt;
            item.SyncType = type;
            item.Path = path;
            item.retrySync = sRetry;
            item.ProfileName = pName;
            lock (gQueue)
            {
                gQueue.Add(item);
            }
        }


        public int Size()
        {
            return gQueue.Count;
        }


        /// <summary>
        /// With systemState false a system-state item is not handed out; null is returned when
        /// only such items wait.
        /// </summary>
        public PathItem GetNextPath(bool systemState = true)
        {
            // The count is checked before locking; if the list empties in between, the code inside
            // still yields null.
            if (gQueue.Count > 0)
            {
                lock (gQueue)
                {                     
                    PathItem nextPath = null;
                    // A lone item is returned unless it is system-state and systemState is false.
                    if (gQueue.Count == 1 && (systemState || gQueue[0].SyncType != EnumSyncType.SystemState))
                    {
                        nextPath = gQueue[0];
                        gQueue.Remove(nextPath);
                    }
                    else {
                        //Last in systemstate always
                        //Find first item that is not EnumSyncType.SystemState
                        var index = -1;
                        try
                        {
                            // Example: [SystemState, File] gives the File item. The next call, on
                            // the lone SystemState item, returns it only when systemState is true,
                            // else null.
                            index = gQueue.FindIndex(pItem => pItem.SyncType != EnumSyncType.SystemState );
                            if (index >= 0)
                            {
                                nextPath = gQueue[index];
                                gQueue.RemoveAt(index);
                            }
                        }
                        catch (ArgumentNullException e)
                        {
                            Log.Error("Client.API", "SyncQueue.GetNextPath", "Exception: {0}", e.Message);
                        }

                        // With no other item left, the first system-state item is taken, but only
                        // when allowed.
                        if (nextPath == null && systemState && gQueue.Count > 0)
                        {
                            nextPath = gQueue[0];
                            gQueue.Remove(nextPath);
                        }
                    }
                    return nextPath;
                }
            }
            return null;
        }

       

        public bool IsEmpty
        {
            get
            {
                return gQueue.Count == 0;
            }
        }

        public bool IsPathQueued(long profileId, EnumSyncType type, string path)
        {
            lock (gQueue)
            {
                // Exact match on path, type and profile.
                return gQueue.Exists(obj => obj.Path == path && obj.SyncType == type && obj.ProfileId == profileId);
            }
        }


        public bool AbortProfile(long profileId)
        {
            lock (gQueue)
            {
                // Returns whether anything was removed.
                return gQueue.RemoveAll(obj => obj.ProfileId == profileId) > 0;
            }
        }


        public void Clear()
        {
            lock (gQueue)
            {
                gQueue.Clear();
            }
        }



        /// <summary>
        /// One queued sync, with the filters and profile name captured when it was queued.
        /// </summary>
        public class PathItem
        {
            public long ProfileId;
            public EnumSyncType SyncType;
            public string FileFilters;
            public string PathFilters;
            public string Path;
            /// <summary>
            /// Marks a retry of a failed sync; the Controller logs it when the item is dequeued.
            /// </summary>
            public bool retrySync; 
            public string ProfileName;
        }
    };
}
