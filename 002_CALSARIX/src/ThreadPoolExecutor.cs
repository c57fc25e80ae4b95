/*
 * Runs submitted actions on a fixed set of background worker threads that pull from a shared
 * ExpireQueue. Actions that wait longer than the optional lifetime are dropped unrun. Submit
 * returns an ActionItem handle that can cancel the action or block until it finishes. Cancelling a
 * running action interrupts its worker and hands the item to hungDetectorThread with a
 * CancelTimeout delay. If the item is still executing when the detector calls back, its list slot
 * gets a new thread, and the old thread exits once its action returns.
 */
using System;
using System.Threading;
using log4net;
using System.Collections.Generic;

namespace CALSARIX
{
    public class ThreadPoolExecutor
    {
        public class ActionItem
        {
            internal ActionItem(ThreadPoolExecutor executor, Action action, String tag, DateTime enqueueTime)
            {
                this.executor = executor;
                this.action = action;
                this.tag = tag;
                this.enqueueTime = enqueueTime;
            }

            public void Cancel()
            {
                if (Cancelled) return;
                this.Cancelled = true;
                // A worker that has not yet reached the action has no thread recorded, so setting
                // Cancelled alone makes that worker skip the action.
                if (thread == null || !Executing) return;
                thread.Interrupt();
                // Hands the item to the detector with a delay of CancelTimeout milliseconds, which
                // is 10000 unless set otherwise.
                executor.hungDetectorThread.Enqueue(this, TimeSpan.FromMilliseconds(executor.CancelTimeout));
            }

            private ThreadPoolExecutor executor;

            internal Action action;

            internal String tag;

            internal DateTime enqueueTime;

            public bool Cancelled { get; internal set; }

            public bool Executing { get; internal set; }

            internal Thread thread;

            internal bool hung;

            private object finishLock = new object();

            private bool finished;

            internal void Finish()
            {
                // Executing is cleared before finished is set, so a waiter woken by PulseAll
                // already sees the action as no longer running.
                Executing = false;
                lock (finishLock)
                {
                    finished = true;
                    Monitor.PulseAll(finishLock);
                }
            }

            public void Wait()
            {
                lock (finishLock)
                {
                    while (!finished) Monitor.Wait(finishLock);
                }
            }

            public override string ToString()
            {
                return "[action=" + action + ", tag=" + tag + ", enqueueTime=" + enqueueTime + "]";
            }
        }

        private static readonly ILog logger = LogManager.GetLogger("ThreadExecutor");

        private const int DEFAULT_CANCEL_TIMEOUT = 10000;
        private int threadCount;
        private List<Thread> threads = new List<Thread>();
        private ExpireQueue<ActionItem> queue = new ExpireQueue<ActionItem>();
        private TimeSpan? actionLifetime;
        private DelayThread<ActionItem> hungDetectorThread;
        private bool started = false;
        private bool shutdown = false;

        public ThreadPoolExecutor(int threadCount)
            : this(threadCount, null)
        { }

        public ThreadPoolExecutor(int threadCount, TimeSpan? actionLifetime)
        {
            this.threadCount = threadCount;
            this.actionLifetime = actionLifetime;
            CancelTimeout = DEFAULT_CANCEL_TIMEOUT;
            this.hungDetectorThread = new DelayThread<ActionItem>(task =>
            {
                if (task.Executing)
                {
                    logger.Warn("hungDetectorThread: restarting worker thread");

                    // Marks the old worker so it leaves its loop once the stuck action returns,
                    // instead of continuing beside its replacement.
                    task.hung = true;
                    lock (threads)
                    {
                        int i = threads.IndexOf(task.thread);
                        // The result is -1 when the worker is no longer in the list, for instance
                        // because its slot was already replaced. Nothing is restarted in that
                        // case.
                        if (i == -1)
                        {
                            logger.Warn("hungDetectorThread: worker thread is not found");
                            return;
                        }
                        threads[i] = CreateThread();
                    }
                }
            });
        }

        public int CancelTimeout { get; set; }

        public void Start()
        {
            if (started)
            {
                logger.Warn("Start: already started");
                return;
            }
            shutdown = false;
            for (int i = 0; i < threadCount; i++) threads.Add(CreateThread());
            hungDetectorThread.Start();
            started = true;
        }

        public void Stop()
        {
            if (!started)
            {
                logger.Warn("Stop: already stopped");
                return;
            }
            shutdown = true;
            // Pending actions are discarded first. Each worker is then interrupted and given 100
            // ms to leave its loop on its own, since shutdown is set, before it is aborted.
            lock (queue) queue.Clear();
            foreach (Thread _thread in threads)
            {
                _thread.Interrupt();
                Thread.Sleep(100);
                _thread.Abort();
            }
            hungDetectorThread.Stop();
            started = false;
        }

        public ActionItem Submit(Action action)
        {
            return Submit(action, null);
        }

        public ActionItem Submit(Action action, String tag)
        {
            ActionItem task = new ActionItem(this, action, tag, DateTime.Now);
            // actionLifetime, null when not given, limits how long the item may wait in the queue,
            // not how long it may run.
            queue.Enqueue(task, actionLifetime);
            return task;
        }

        private Thread CreateThread()
        {
            Thread _thread = new Thread(() =>
            {
                while (!shutdown)
                {
                    try
                    {
                        ActionItem item = null;
                        try
                        {
                            // a cancel's interrupt still pending from the last action: taken here, not by the next
                            Thread.Sleep(0);
                            item = queue.Dequeue();
                            // The continue below still runs the finally, so a cancelled item
                            // skipped here is also finished and its waiters are released.
                            item.Executing = true;
                            if (item.Cancelled) continue;
                            // The thread is recorded only after the cancel check. Cancel can
                            // therefore interrupt this worker only once it is about to run or is
                            // running this action.
                            item.thread = Thread.CurrentThread;
                            item.action();
                        }
                        catch (ThreadInterruptedException e)
                        {
                            // a cancelled action's interrupt may still be pending here: only Stop ends the thread
                            if (shutdown) break;
                        }
                        catch (ThreadAbortException e)
                        {
                            break;
                        }
                        catch (Exception e)
                        {
                            logger.Warn("ThreadProc: exception is occurred while executing action", e);
                        }
                        finally
                        {
                            if (item != null) item.Finish();
                        }
                        // A worker replaced by the hang detector exits here, after its action has
                        // finally returned, leaving its slot to the new thread.
                        if (item != null && item.hung) break;
                    }
                    catch (ThreadAbortException e)
                    {
                        break;
                    }
                }
            });
            // Background threads do not keep the process alive.
            _thread.IsBackground = true;
            _thread.Start();
            return _thread;
        }
    }
}
