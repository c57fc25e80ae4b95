/*
 * A blocking FIFO queue whose entries can carry a lifetime. Entries past their lifetime are
 * dropped when dequeued rather than returned. Enqueue appends under the items lock, then pulses
 * waitLock. Dequeue takes the head under the items lock and loops past expired heads. It sleeps on
 * waitLock only after seeing the list empty while it holds both locks. Enqueue never holds both
 * locks at once.
 */
using log4net;
using System;
using System.Collections.Generic;

namespace CALSARIX
{
    public class ExpireQueue<T>
    {
        private static readonly ILog logger = LogManager.GetLogger("ExpireQueue");

        private List<ExpireItem> items = new List<ExpireItem>();
        private Object waitLock = new Object();

        private class ExpireItem
        {
            internal ExpireItem(T item, TimeSpan? expire)
            {
                this.Item = item;
                // The lifetime becomes an absolute deadline here. An item given 5 s is expired 5 s
                // after enqueueing, however long it then waits. A null lifetime never expires.
                if (expire != null) this.ExpireTime = DateTime.Now.Add((TimeSpan)expire);
                else this.ExpireTime = null;
            }

            internal T Item { get; set; }

            internal bool IsExpired()
            {
                return this.ExpireTime != null && DateTime.Now > ExpireTime;
            }

            internal DateTime? ExpireTime { get; set; }
        }

        public void Enqueue(T item, TimeSpan? expire)
        {
            ExpireItem expireItem = new ExpireItem(item, expire);
            lock (items)
            {
                items.Add(expireItem);
            }
            lock (waitLock)
            {
                System.Threading.Monitor.Pulse(waitLock);
            }
        }

        public T Dequeue()
        {
            while (true)
            {
                lock (items)
                {
                    T item;
                    // False with a non-empty list means the head was expired and already
                    // discarded, so the next item is tried without waiting.
                    if (DoDequeue(out item)) return item;
                    if (items.Count > 0) continue;
                }
                lock (waitLock)
                {
                    // an item enqueued since the check above was pulsed before this wait: take it
                    lock (items)
                    {
                        if (items.Count > 0) continue;
                    }
                    System.Threading.Monitor.Wait(waitLock);
                    continue;
                }
            }
        }

        public void Clear()
        {
            lock (items)
            {
                items.Clear();
            }
        }

        private bool DoDequeue(out T item)
        {
            item = default(T);
            if (items.Count < 1) return false;
            ExpireItem expireItem = items[0];
            // The head is removed even when it turns out to be expired, so an expired item is
            // discarded by the first dequeue that reaches it.
            items.RemoveAt(0);
            if (expireItem.IsExpired())
            {
                logger.Debug("DoDequeue: item is expired. expireTime " + expireItem.ExpireTime + ", item " + expireItem.Item);
                return false;
            }
            item = expireItem.Item;
            return true;
        }
    }
}
