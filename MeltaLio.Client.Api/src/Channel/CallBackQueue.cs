/*
 * Keeps pending result handlers keyed by message ID, so that a reply can be routed to the handler
 * registered when its message was sent. Add stores a handler, CallBack finds the first entry with
 * the matching ID, fires it with the reply state and then removes it, and Clear drops everything
 * still pending. Each list access is done under a lock on the list itself.
 */
using System.Collections.Generic;
using MeltaLio.Common.Messaging;

namespace MeltaLio.Client.Api.Channel
{
    public class CallBackItem
    {
        private ResultHandler callback;
        public long MsgID;

        public CallBackItem(ResultHandler call, long msgID)
        {
            this.callback = call;
            this.MsgID = msgID;
        }

        public void Fire(object state)
        {
            if (this.callback != null) 
                this.callback(state, MsgID);
        }
    }

    public class CallBackQueue
    {
        private List<CallBackItem> queue;

        public CallBackQueue()
        {
            queue = new List<CallBackItem>();
        }

        public void Add(ResultHandler callback, long msgID)
        {
            CallBackItem item = new CallBackItem(callback, msgID);

            lock (queue)
                queue.Add(item);
        }

        public void CallBack(long msgID, object state)
        {
            // If no entry matches, the state is dropped silently. With duplicate IDs, each call
            // fires and removes only the earliest entry that was added.
            CallBackItem fi = findItemInQueue(msgID);
            if (fi != null)
            {
                // The handler runs outside the lock, so the list is locked only for the lookup and
                // the removal. An entry with a null handler is still removed.
                fi.Fire(state);

                lock (queue)
                    queue.Remove(fi);
            }
        }

        // Find item in queue
        private CallBackItem findItemInQueue(long msgID)
        {
            CallBackItem fi = null;
            lock (queue)
            {
                fi = queue.Find(delegate(CallBackItem i) 
                {
                    return (i.MsgID == msgID);
                });
            }
            
            return fi;
        }

        public void Clear()
        {
            lock (queue)
                queue.Clear();
        }
    }
}
