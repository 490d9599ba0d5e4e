using System.Threading;
using System.Collections.Generic;
using MeltaLio.Common.Messaging;

namespace MeltaLio.Common.Functions
{
    /// <summary>
    /// Custom made thread event queue
    /// </summary>
    public class ThreadEventQ
    {
        /// <summary>
        /// Declared but not used by anything in this class.
        /// </summary>
        private const int cMaxQLength = 2;
        private ThreadMessaging q;
        private int queueId;
        private AutoResetEvent newItemEvent;
        private bool running;
        /// <summary>
        /// The queue has no length limit; Add never blocks.
        /// </summary>
        private Queue<object> queue = new Queue<object>();

        public ThreadEventQ(int tId, ThreadMessaging queue)
        {
            this.newItemEvent = new AutoResetEvent(false);
            this.queueId = tId;
            this.q = queue;
            this.running = true;
        }

        /// <summary>
        /// This constructor leaves running false and has no owning collection, so calling
        /// Shutdown(true) on it throws.
        /// </summary>
        public ThreadEventQ(AutoResetEvent evnt)
        {
            this.newItemEvent = evnt;
        }

        public object GetNextItem()
        {
            object retval = null;
            // Count is checked outside the lock, so another consumer can empty the queue first and
            // Dequeue then throws.
            if(queue.Count > 0)
            {
                lock (queue)
                {
                    retval = queue.Dequeue();
                }
            }
            return retval;
        }

        public int QueueLength()
        {
            return queue.Count;
        }

        public void Add(object m)
        {
            lock (queue)
            {
                queue.Enqueue(m);
            }
            // The event is signalled after the lock is released; an AutoResetEvent wakes a single
            // waiter, so it can signal once for several queued items.
            newItemEvent.Set();
        }

        public void Shutdown(bool removeFromQ)
        {
            running = false;
            // Wakes the waiting thread so it can see Running is false and exit.
            newItemEvent.Set();
            if (removeFromQ)
                q.Remove(queueId);
        }
        public int QueueId
        {
            get
            {
                return queueId;
            }
            set
            {
                queueId = value;
            }
        }

        public AutoResetEvent WaitEvent
        {
            get
            {
                return newItemEvent;
            }
        }

        public bool Running
        {
            get
            {
                return running;
            }
        }
    }

    /// <summary>
    /// Contains a collection of thread event queues
    /// </summary>
    public class ThreadMessaging
    {
        /// <summary>
        /// What appears in the collection
        /// </summary>
        private class ThreadItem
        {
            /// <summary>
            /// The thread
            /// </summary>
            public Thread SyncThread = null;
            
            /// <summary>
            /// The event queue assocaited with a thread
            /// </summary>
            public ThreadEventQ Queue = null;
        }

        private List<ThreadItem> threads = new List<ThreadItem>();

        /// <summary>
        /// Add a thread ot the collection
        /// </summary>
        /// <param name="t"></param>
        /// <param name="q"></param>
        public void Add(Thread t, ThreadEventQ q)
        {
            ThreadItem i = new ThreadItem();
            i.SyncThread = t;
            i.Queue = q;
            // Waits until any entry with the same id has been removed; if it is never removed,
            // this loop never ends.
            while (qExists(q.QueueId))
                Thread.Sleep(1);
            lock (threads)
            {
                threads.Add(i);
            }
        }

        /// <summary>
        /// Check to see if the queue already exists. This function should be called before adding the queue with
        /// the spcific id.
        /// </summary>
        /// <param name="qId">Thread id</param>
        /// <returns></returns>
        private bool qExists(int qId)
        {
            int index = -1;
            lock (threads)
            {
                index = threads.FindIndex(a => a.Queue.QueueId == qId);
            }

            return index != -1;
        }

        /// <summary>
        /// Shutsdown a thread by its queue id, This should really be use internally when a thread does exit by itself.
        /// </summary>
        /// <param name="queueId"></param>
        public void Shutdown(int queueId)
        {
            lock (threads)
            {
                ThreadItem item = threads.Find(i => i.Queue.QueueId == queueId);
                // Find returns null for an unknown id, which has nothing left to shut down.
                if (item != null)
                {
                    item.Queue.Shutdown(false);
                }
            }
        }

        /// <summary>
        /// Shutdown a thread by its thread object
        /// </summary>
        /// <param name="t"></param>
        public void Shutdown(Thread t)
        {
            lock (threads)
            {
                ThreadItem item = threads.Find(i => i.SyncThread.ManagedThreadId == t.ManagedThreadId);
                item.Queue.Shutdown(false);
            }
        }

        /// <summary>
        /// Shutdown ALL the threads in the thread collection. This should really only be used if we killing the application and not
        /// worried about releasing memory.
        /// </summary>
        public void ShutdownAll()
        {
            lock (threads)
            {
                for (int x = 0; x < threads.Count; x++)
                {
                    threads[x].Queue.Shutdown(false);
                }
            }
        }

        /// <summary>
        /// Post a message to a thread
        /// </summary>
        /// <param name="target">Thread id</param>
        /// <param name="msg">SMsgTransport message</param>
        public void PostMessage(int target, object msg)
        {
            ThreadItem item = null;
            lock (threads)
            {
                item = threads.Find(i => i.Queue.QueueId == target);
            }

            if (item != null)
            {
                item.Queue.Add(msg);
            }
            else
            {
                SMsgTransport m = msg as SMsgTransport;
                if (m != null)
                {
                    // Messages for an unknown target are dropped; reading MsgType here has no
                    // further effect.
                    _ = m.MsgType;
                }
            }
        }

        /// <summary>
        /// Post a message to all the threads.
        /// </summary>
        /// <param name="msg">The message to send</param>
        public void PostMessage(object msg)
        {
            // Holds the collection lock while adding to each queue, so the queue locks are always
            // taken after the collection lock.
            lock (threads)
            {
                foreach (ThreadItem i in threads)
                {
                    i.Queue.Add(msg);
                }
            }
        }

        /// <summary>
        /// Remove a thread from the thread collection.
        /// </summary>
        /// <param name="queueId">Thread id</param>
        public void Remove(int queueId)
        {
            lock (threads)
            {
                ThreadItem item = threads.Find(i => i.Queue.QueueId == queueId);
                // Remove with a null item (unknown id) does nothing.
                threads.Remove(item);
            }
        }

        /// <summary>
        /// Retrieve a thread by its queueId
        /// </summary>
        /// <param name="queueId">Thread id</param>
        /// <returns></returns>
        public Thread GetThread(int queueId)
        {
            Thread retval = null;
            lock (threads)
            {
                ThreadItem item = threads.Find(i => i.Queue.QueueId == queueId);
                if(item != null)
                    retval = item.SyncThread;
            }
            return retval;
        }

        /// <summary>
        /// Get the number of threads currently in the collection
        /// </summary>
        public int ThreadCount
        {
            // Read without the lock, so the value can be out of date straight away.
            get { return threads.Count; }
        }
    }
}
