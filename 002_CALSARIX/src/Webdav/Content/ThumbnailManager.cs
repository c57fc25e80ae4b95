/*
 * Runs thumbnail generation on one background thread fed by a concurrent queue of file paths.
 * While the queue is empty the thread polls it every 500 ms. For each path it calls the accessor's
 * Generate and raises ThumbnailGenerated, through EventsDispatcher if one is set. Stop aborts the
 * thread, whose finally clears generatorThread so that Start can create a new one. The read-only
 * queries go straight to the accessor.
 */
using System;
using System.Windows.Threading;
using log4net;
using System.Threading;
using System.Linq;
using System.Collections.Concurrent;

namespace CALSARIX.Webdav.Content
{
    public class ThumbnailManager
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(ThumbnailManager).Name);

        public event ThumbnailGeneratedDelegate ThumbnailGenerated;

        private ConcurrentQueue<string> filesToGenerate = new ConcurrentQueue<string>();
        private IThumbnailAccessor thumbnailAccessor;
        private Thread generatorThread;

        public ThumbnailManager(IThumbnailAccessor thumbnailAccessor)
        {
            this.thumbnailAccessor = thumbnailAccessor;
        }

        public Dispatcher EventsDispatcher { get; set; }

        public void Start()
        {
            if (generatorThread != null)
            {
                logger.Warn("Start: GeneratorThread is already started");
                return;
            }
            generatorThread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        string file = null;
                        if (!filesToGenerate.TryDequeue(out file))
                        {
                            Thread.Sleep(500);
                            continue;
                        }
                        logger.Debug("GeneratorThread: generating thumbnail for " + file);
                        // The result is ignored, so the event is raised even when Generate failed
                        // and returned null.
                        thumbnailAccessor.Generate(file);
                        if (ThumbnailGenerated != null)
                        {
                            if (EventsDispatcher != null)
                            {
                                // Dispatcher.Invoke runs the handlers on the dispatcher's thread
                                // and blocks this thread until they finish, so generation pauses
                                // meanwhile.
                                EventsDispatcher.Invoke(ThumbnailGenerated, file);
                            }
                            else ThumbnailGenerated(file);
                        }

                    }
                }
                catch (ThreadAbortException e) { }
                finally
                {
                    // Cleared on exit so that a later Start is not refused.
                    generatorThread = null;
                }
            });
            generatorThread.IsBackground = true;
            generatorThread.Start();
        }

        public void Stop()
        {
            if (generatorThread == null)
            {
                logger.Warn("Stop: GeneratorThread is already stopped");
                return;
            }
            // Returns without waiting. generatorThread stays set until the thread's finally runs,
            // and a Start before then only logs and returns.
            generatorThread.Abort();
        }

        public string GetThumbnail(string file)
        {
            return thumbnailAccessor.GetThumbnail(file);
        }

        public bool IsThumbnailRelevant(String file)
        {
            return thumbnailAccessor.IsThumbnailRelevant(file);
        }

        public bool HasThumbnail(string file)
        {
            return thumbnailAccessor.HasThumbnail(file);
        }

        public void GenerateThumbnail(string file)
        {
            // Contains scans the whole queue, so a path that is already waiting is not added
            // again. Once dequeued, the path can be queued anew.
            if (!filesToGenerate.Contains(file)) filesToGenerate.Enqueue(file);
        }

        public string GenerateThumbnailWait(string file)
        {
            // Runs on the caller's thread, bypassing the queue and raising no event.
            return thumbnailAccessor.Generate(file);
        }
    }
}
