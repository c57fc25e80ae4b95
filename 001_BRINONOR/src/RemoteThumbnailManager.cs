/*
 * Downloads thumbnails of remote files from paired devices into a local cache, one at a time on a
 * background thread. FetchRemoteThumbnail skips files whose cached copy is current, marks the
 * cache path as in progress and queues the job with no delay. The thread takes jobs from the delay
 * queue, requests each thumbnail through the item's file system, and on failure queues the job
 * again after ten seconds. Success clears the in-progress mark and raises RemoteThumbnailFetched,
 * on EventsDispatcher when one is set; giving up on a job, or an exception, clears the mark too.
 * Start must run before queued jobs are handled, and Get hands out the one shared instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using log4net;
using CALSARIX;
using CALSARIX.Devices;
using CALSARIX.FileSystem;
using CALSARIX.Webdav;

namespace BRINONOR
{
    delegate void RemoteThumbnailFetchedDelegate(Device device, FileItem fileItem);

    class RemoteThumbnaiManager
    {
        private static readonly ILog logger = LogManager.GetLogger("RemoteThumbnailManager");

        private static readonly TimeSpan REFETCH_DELAY = new TimeSpan(0, 0, 10);

        private static readonly string THUMBNAIL_METADATA = "thumbnail";

        private const int REFETCH_RETRIES = 5;

        private class FetchItem
        {
            internal Device device;
            internal IFileSystem fileSystem;
            internal FileItem fileItem;
            internal int refetchCount;

            internal FetchItem(Device device, IFileSystem fileSystem, FileItem fileItem)
            {
                this.device = device;
                this.fileSystem = fileSystem;
                this.fileItem = fileItem;
            }
        }

        private static RemoteThumbnaiManager instance;
      
        private DelayQueue<FetchItem> queue = new DelayQueue<FetchItem>();

        /// <summary>
        /// Cache paths of jobs that are queued or running, locked on itself. It keeps the same file
        /// from being queued twice and answers IsThumbnailInQueue.
        /// </summary>
        private HashSet<string> itemsInProgress = new HashSet<string>();

        /// <summary>
        /// When set, for example to the UI dispatcher, listeners run on that thread through a
        /// synchronous Invoke, so the fetch thread waits for them to finish.
        /// </summary>
        internal Dispatcher EventsDispatcher { get; set; }

        internal event RemoteThumbnailFetchedDelegate RemoteThumbnailFetched;

        private Thread fetchThread;

        private bool shutdown;

        internal void Start()
        {
            if (fetchThread != null)
            {
                logger.Warn("Start: already started");
                return;
            }
            shutdown = false;
            // Each job's exceptions are swallowed so one bad item cannot end the loop. The thread
            // is a background thread and does not keep the process alive.
            fetchThread = new Thread(() =>
            {
                while (!shutdown)
                {
                    var item = queue.Dequeue();
                    try
                    {
                        DoFetchRemoteThumbnail(item);
                    }
                    catch (Exception e)
                    {
                        // nevermind, but a later request may try the item again
                        lock (itemsInProgress)
                        {
                            itemsInProgress.Remove(GetRemoteThumbnailPath(item.device, item.fileItem.RelativeUri));
                        }
                    }
                }
            });
            fetchThread.IsBackground = true;
            fetchThread.Start();
        }

        internal void Stop()
        {
            if (fetchThread == null)
            {
                logger.Warn("Stop: already stopped");
                return;
            }
            shutdown = true;
            fetchThread.Abort();
            fetchThread = null;
        }


        internal void FetchRemoteThumbnail(Device device, IFileSystem fileSystem, FileItem fileItem)
        {
            // Nothing is queued when the cached file is at least as new as the item's
            // LastModified.
            if (!IsRemoteThumbnailFetchRequired(device, fileItem.RelativeUri, fileItem.LastModified))
                return;

            string localPath = GetRemoteThumbnailPath(device, fileItem.RelativeUri);

            lock (itemsInProgress)
            {
                if (itemsInProgress.Contains(localPath))
                    return;
                itemsInProgress.Add(localPath);
            }

            queue.Enqueue(new FetchItem(device, fileSystem, fileItem), TimeSpan.Zero);
        }

        internal bool IsThumbnailInQueue(Device device, string itemUri)
        {
            string localPath = GetRemoteThumbnailPath(device, itemUri);
           
            bool has;
            lock(itemsInProgress)
            {
               has = itemsInProgress.Contains(localPath);
            }  
            return has;
        }

        /// <summary>
        /// The item's own thumbnail property is used when present. Otherwise the URI is built from
        /// RelativeUri minus its first seven characters, so "/browse/a/b.jpg" becomes
        /// "/browse/thumbnails/a/b.jpg". The cache path is keyed by the original RelativeUri, the
        /// same key FetchRemoteThumbnail and IsThumbnailInQueue use.
        /// </summary>
        private void DoFetchRemoteThumbnail(FetchItem fetchItem)
        {
            // Converting uri from http to browse
            string browseUri = fetchItem.fileItem.RelativeUri.Substring("browse".Length + 1);

            // Getting thumbnail uri
            string remoteThumbnailUri = fetchItem.fileItem.GetProp(THUMBNAIL_METADATA);
            if (remoteThumbnailUri == null)
            {
                remoteThumbnailUri = "/browse/thumbnails" + browseUri;
            }
            logger.Debug("DoFetchRemoteThumbnail: " + fetchItem.fileItem.RelativeUri + " " + remoteThumbnailUri);

            // Locating local thumbnail file
            string localPath = GetRemoteThumbnailPath(fetchItem.device, fetchItem.fileItem.RelativeUri);

            // Trying to fetch thumbnail file
            if (fetchItem.fileSystem.GetFile(remoteThumbnailUri, localPath, null) != null)
            {
                // Success
                lock (itemsInProgress)
                {
                    itemsInProgress.Remove(localPath);
                }
                FireRemoteThumbnailFetched(fetchItem);
                return;
            }

            // increasing refetch count
            fetchItem.refetchCount++;
            // If not reached refetch limit
            if (fetchItem.refetchCount < REFETCH_RETRIES)
            {

                // refetchCount starts at 0, so a job gets at most five attempts: four repeats ten
                // seconds apart, and then the warning.
                queue.Enqueue(fetchItem, REFETCH_DELAY);
            }
            else
            {
                logger.Warn("DoFetchRemoteThumbnail: reached max refetch attempts count for " + fetchItem.fileItem);
                lock (itemsInProgress)
                {
                    itemsInProgress.Remove(localPath);
                }
            }
        }

        private void FireRemoteThumbnailFetched(FetchItem fetchItem)
        {
            if (RemoteThumbnailFetched == null)
                return;
            if (EventsDispatcher != null)
                EventsDispatcher.Invoke(RemoteThumbnailFetched, fetchItem.device, fetchItem.fileItem);
            else
                RemoteThumbnailFetched(fetchItem.device, fetchItem.fileItem);

        }

        /// <summary>
        /// The file name hashes the device Id and item URI together, so the same URI on two devices
        /// gets separate cache files.
        /// </summary>
        internal static string GetRemoteThumbnailPath(Device device, string itemUri)
        {
            return ThumbnaiStorage.THUMBNAIL_DIR + "\\" + Utils.ComputeHash(device.Id + itemUri) + ".jpg";
        }

        internal static bool HasRemoteThumbnail(Device device, string itemUri)
        {
            string localPath = GetRemoteThumbnailPath(device, itemUri);
            return File.Exists(localPath);
        }

        internal static bool IsRemoteThumbnailFetchRequired(Device device, string itemUri, long lastModified)
        {
            string localPath = GetRemoteThumbnailPath(device, itemUri);
            if (!File.Exists(localPath))
                return true;
            // lastModified is compared in FILETIME units, the 100-nanosecond ticks that
            // ToFileTimeUtc returns. A fetch is needed only when the remote item is strictly newer
            // than the cached file.
            return lastModified > new FileInfo(localPath).LastWriteTimeUtc.ToFileTimeUtc();
        }


        internal static RemoteThumbnaiManager Get()
        {
            if (instance == null)
            {
                instance = new RemoteThumbnaiManager();
            }
            return instance;
        }

    }
}
