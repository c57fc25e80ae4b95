/*
 * Checks a remote update.xml on a background thread and downloads the update it describes. The
 * check compares the server's Last-Modified time with the cached copy's time. It fetches and
 * caches the xml when the server's copy is newer, and otherwise reads the cached one. Then it
 * compares the update with the product version, which leads to UpdateAvailable, or to
 * DownloadSucceeded when a matching file is already in the temp folder. StartDownload replaces the
 * worker with a download loop that ends in DownloadSucceeded or DownloadFailed. One worker at a
 * time is kept in threadWorker, and it clears the field when it ends.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using CALSARIX;
using CALSARIX.Devices;
using System.Windows.Threading;

namespace BRINONOR
{
    internal class Updater
    {
        public delegate void DelegateSendMessage(Updater updater, Object o);

        /// <summary>
        /// The number of attempts DownloadUpdate makes before it reports DownloadFailed.
        /// </summary>
        private const int DOWNLOAD_ATTEMPTS = 5;

        private const String UPDATE_URL = "https://updates.example/update/update.xml";
        /// <summary>
        /// Address of update.xml; UPDATE_URL unless set otherwise (a test sets a local server).
        /// </summary>
        internal static String UpdateUrl = UPDATE_URL;
        /// <summary>
        /// Wait after a failed download attempt (a test shortens it).
        /// </summary>
        internal static TimeSpan RetryWait = new TimeSpan(0, 0, 30);
        /// <summary>
        /// Dispatcher of the UI, set at start; the events are raised through it. Without one
        /// (in tests) they are raised on the updater's thread.
        /// </summary>
        internal static Dispatcher Dispatcher { get; set; }
/// <summary>
/// The pause between checks. The check loop sleeps only while an update descriptor is present.
/// </summary>
private static readonly TimeSpan CHECK_INTERVAL = new TimeSpan(2, 0, 0);
        private const String UPDATE_XML = "update.xml";
        /// <summary>
        /// The local cached copy of update.xml. Its write time seeds lastUpdate.
        /// </summary>
        private String updateXml = Settings.APP_PATH + "\\" + UPDATE_XML;

        private static Updater instance;
        /// <summary>
        /// When no cached file exists this stays at the default DateTime, so any Last-Modified time
        /// from the server counts as newer.
        /// </summary>
        private DateTime lastUpdate;

        private Thread threadWorker;
        private bool stop;

        private Update update;

        //
        // Constructor
        //
        private Updater()
        {
            // Because the cached file's time is used, a restart does not refetch the xml unless
            // the server copy is newer.
            if (File.Exists(updateXml))
            {
                lastUpdate = File.GetLastWriteTime(updateXml);
            }
        }

        //
        // Control functions
        //

        public void StartCheck()
        {
            // Returns at once if any worker, checking or downloading, is still running.
            if (threadWorker != null) return;

            stop = false;
            threadWorker = new Thread(CheckThread);
            threadWorker.IsBackground = true;
            threadWorker.Start();
        }

        public void Stop()
        {
            if (threadWorker == null) return;

            stop = true;
            threadWorker.Abort();
        }

        /// <summary>
        /// Does nothing before a check has produced an update. Otherwise it stops and joins the
        /// current worker, then starts the download on a new thread.
        /// </summary>
        public void StartDownload()
        {
            if (update == null) return;
            if (threadWorker != null) Stop();
            if (threadWorker != null) threadWorker.Join();
            stop = false;
            threadWorker = new Thread(DownloadThread);
            threadWorker.Start();
        }

        //
        // Properties
        //
        public String UpdateFile { get; private set; }

        //
        // Private methods
        //

        private String GetProductVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            return fileVersionInfo.ProductVersion;
        }

        /// <summary>
        /// Returns true only when a HEAD request answers OK with a Last-Modified later than
        /// lastUpdate. Any exception also counts as unchanged, so the cached copy is used.
        /// </summary>
        private bool IsUpdateXmlChanged()
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(UpdateUrl);
                req.Method = "HEAD";
                req.Headers.Add(HttpRequestHeader.Pragma, "no-cache");
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();        
                if (res.StatusCode != HttpStatusCode.OK)
                {
                    return false;
                }

                return res.LastModified.CompareTo(lastUpdate) > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the whole body, or null for a non-OK status.
        /// </summary>
        private String DownloadUpdateXml()
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(UpdateUrl);
            req.Method = "GET";
            req.Headers.Add(HttpRequestHeader.Pragma, "no-cache");
            HttpWebResponse res = (HttpWebResponse)req.GetResponse();
            if (res.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }
            return new StreamReader(res.GetResponseStream()).ReadToEnd();
        }

        /// <summary>
        /// Keeps checking every CHECK_INTERVAL while an update is found. The loop ends after a
        /// check that leaves update null, and errors from a single check are ignored.
        /// </summary>
        private void CheckThread()
        {
            UpdateFile = null;

            update = null;

            try
            {
                while (!stop)
                {
                    try
                    {
                        CheckForUpdate();
                    }
                    catch (Exception)
                    {
                    }
                    if (stop || update == null) break;

                    Thread.Sleep(CHECK_INTERVAL);
                }
            }
            catch (ThreadAbortException ex)
            {
            }

            // Clearing the field lets StartCheck or StartDownload start a new worker.
            threadWorker = null;
        }

        private void DownloadThread()
        {
            try
            {
                DownloadUpdate();
            }
            catch (ThreadAbortException ex)
            {
            }
            catch (Exception)
            {
            }
            threadWorker = null;
        }

        private void CheckForUpdate()
        {
            // Reset first, so an early return leaves no update from an earlier check.
            update = null;

            if (IsUpdateXmlChanged())
            {
                String xml = DownloadUpdateXml();
                if (xml == null) return;

                update = UpdateXml.Parse(xml);
                if (update == null) return;

                File.WriteAllText(updateXml, xml);
                // lastUpdate becomes the local current time rather than the server's
                // Last-Modified.
                lastUpdate = DateTime.Now;
            }
            else
            {
                // No newer server copy and no cached file means there is nothing to compare.
                if (!File.Exists(updateXml)) return;
                update = UpdateXml.Parse(File.ReadAllText(updateXml));
            }

            String productVersion = GetProductVersion();

            // Only the update object decides, from the product version, whether an update applies.
            if (!update.IsUpdateNeeded(productVersion)) return;

            bool sendUpdate = true;
            String updateFile = GetUpdateFile(update.Url);
            // A file in the temp folder whose hash equals update.Hash is reported as already
            // downloaded, and UpdateAvailable is skipped.
            if (File.Exists(updateFile))
            {
                String hash = CALSARIX.Utils.ComputeHash(updateFile);
                if (hash.Equals(update.Hash))
                {
                    sendUpdate = false;
                    UpdateFile = updateFile;
                    SendMessage(DownloadSucceeded);
                }
            }

            if (sendUpdate)
            {
                SendMessage(UpdateAvailable);
            }
        }

        /// <summary>
        /// A file whose hash does not match is deleted and the attempt repeated. Any exception also
        /// counts as a failed attempt. RetryWait follows every failed attempt, including the last,
        /// so five failures with the default 30 s wait for 150 s before DownloadFailed.
        /// </summary>
        private void DownloadUpdate()
        {
            bool success = false;
            string updateFile = null;
            for (int i = 0; i < DOWNLOAD_ATTEMPTS; i++)
            {
                try
                {
                    updateFile = DownloadUpdate(update.Url);
                    String hash = CALSARIX.Utils.ComputeHash(updateFile);
                    if (hash.Equals(update.Hash))
                    {
                        success = true;
                        break;
                    }
                    File.Delete(updateFile);
                }
                catch (Exception)
                {
                }
                Thread.Sleep(RetryWait);
            }

            if (success)
            {
                UpdateFile = updateFile;
                SendMessage(DownloadSucceeded);
            }
            else
            {
                SendMessage(DownloadFailed);
            }

        }

        /// <summary>
        /// Takes the part of the URL after its last '/' and joins it to the temp path with a
        /// backslash. For example, ".../files/setup.exe" gives the temp path + "\\setup.exe".
        /// </summary>
        private String GetUpdateFile(String url)
        {
            String filename = url.Substring(url.LastIndexOf('/') + 1);
            return Path.GetTempPath() + "\\" + filename;
        }

        /// <summary>
        /// Streams the response into the temp file in 16384-byte chunks until Read returns 0. Both
        /// streams are closed in finally.
        /// </summary>
        private String DownloadUpdate(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Headers.Add(HttpRequestHeader.Pragma, "no-cache");
            HttpWebResponse res = (HttpWebResponse)req.GetResponse();
            if (res.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }

            String tempFile = GetUpdateFile(url);
            Stream stInput = res.GetResponseStream();
            Stream stOutput = null;
            try
            {
                stOutput = new FileStream(tempFile, FileMode.Create, FileAccess.Write);

                byte[] buffer = new byte[16384];
                while (true)
                {
                    int nbytes = stInput.Read(buffer, 0, buffer.Length);
                    if (nbytes <= 0) break;
                    stOutput.Write(buffer, 0, nbytes);
                }
                return tempFile;
            }
            finally
            {
                stInput.Close();
                if (stOutput != null) stOutput.Close();
            }
        }

        //
        // Events
        //
        public event UpdaterUpdateAvailable UpdateAvailable;

        public event UpdaterDownloadProgress DownloadProgress;

        public event UpdaterDownloadSucceeded DownloadSucceeded;

        public event UpdaterDownloadFailed DownloadFailed;

        /// <summary>
        /// Looks up the public static _SendMessage by name through reflection, so renaming it or
        /// making it non-public breaks every event. Dispatcher.Invoke runs it on the UI thread and
        /// waits for it. Without a dispatcher it runs on the worker thread.
        /// </summary>
        private void SendMessage(Object msg)
        {
            MethodInfo method = typeof(Updater).GetMethod("_SendMessage", BindingFlags.Public | BindingFlags.Static);
            DelegateSendMessage delegateSendMessage = (DelegateSendMessage)Delegate.CreateDelegate(typeof(DelegateSendMessage), method);

            if (Dispatcher != null)
                Dispatcher.Invoke(delegateSendMessage, new object[] { this, msg });
            else
                delegateSendMessage(this, msg);
        }

        /// <summary>
        /// msg is the event field's value when SendMessage was called, so an event with no handlers
        /// arrives as null and nothing is raised.
        /// </summary>
        public static void _SendMessage(Updater updater, Object o)
        {
            if (o == null) return;

            updater.DoSendMessage(o);
        }

        /// <summary>
        /// Picks the event by comparing the passed delegate with the current value of each event
        /// field.
        /// </summary>
        private void DoSendMessage(Object o)
        {
            if (o == (object)UpdateAvailable)
            {
                UpdateAvailable();
            }
            else
                if (o == (object)DownloadSucceeded)
                {
                    DownloadSucceeded();
                }
                else if (o == (object)DownloadFailed)
                {
                    DownloadFailed();
                }
        } 

        /// <summary>
        /// Creates the instance on the first call and returns it afterwards.
        /// </summary>
        public static Updater Get()
        {
            if (instance == null)
            {
                instance = new Updater();
            }
            return instance;
        }
    }
}
