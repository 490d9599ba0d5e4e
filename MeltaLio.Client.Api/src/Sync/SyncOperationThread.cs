/*
 * Base for sync worker threads: holds the connection and the event queue through which the
 * connection's ThreadsMessageQ reaches one worker.
 */
using System.Threading;
using MeltaLio.Client.Api.Channel;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Messaging.Sync;

namespace MeltaLio.Client.Api.Sync
{
    public abstract class SyncOperationThread
    {
        #region fields
        protected Connection gConn;
        protected ThreadEventQ eventQ;

        #endregion

        #region constructor
        public SyncOperationThread(Connection c)
        {
            gConn = c;
            // With a null connection no queue is made, so a subclass that passes null must set
            // eventQ itself.
            if(c != null)
			{
				eventQ = new ThreadEventQ(Thread.CurrentThread.ManagedThreadId, c.ThreadsMessageQ);
			}
        }
        #endregion

        public ThreadEventQ EventQueue
        {
            get { return eventQ; }
        }

        #region Thread Start
        public abstract void Start();
        #endregion

        public void AddMyThreadToConnectionEventQueue(Thread thread)
        {
            gConn.ThreadsMessageQ.Add(thread, EventQueue);
        }
    }
}
