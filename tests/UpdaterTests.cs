/*
 * Runs the updater end to end against a local HTTP server. A check finds a newer version and saves
 * update.xml under APP_PATH, then a download writes the installer, whose SHA-256 matches the
 * advertised hash. A second download, made after the served bytes change, fails and leaves no temp
 * file. The request handler reads installer and xml each time a request arrives, so reassigning
 * them changes what later requests receive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BRINONOR;
using CALSARIX.Webdav;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Updater against the project's HTTPServer on 127.0.0.1 serving update.xml and the installer.
    /// With no Dispatcher set, handlers run on the updater's thread; APP_PATH is a temp dir.
    /// </summary>
    [Collection("Settings")]
    public class UpdaterTests
    {
        [Fact]
        public void UpdateIsFoundAndDownloadedAndAWrongHashFails()
        {
            string dir = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Settings.APP_PATH = dir;
            // No pause between download attempts, so the failing download reports within the
            // 15-second wait.
            Updater.RetryWait = TimeSpan.Zero;

            string name = "setup-" + Guid.NewGuid().ToString("N") + ".exe", installer = "installer", xml = null;
            // Port 0 lets the OS pick a free port, read back through server.Port.
            HTTPServer server = new HTTPServer(new IPEndPoint(IPAddress.Loopback, 0));
            server.HandleRequest += (request, response) =>
            {
                // A HEAD request gets an empty body; every other path, including the installer
                // name, gets the installer string.
                if (request.Uri.AbsolutePath == "/update.xml")
                    response.Write(HTTPStatus.OK, "text/xml", request.Method == HTTPMethod.HEAD ? "" : xml);
                else
                    response.Write(HTTPStatus.OK, "application/octet-stream", installer);
            };
            server.Start();
            // Lowercase hex of the SHA-256 of the UTF-8 bytes, with BitConverter's dashes removed,
            // so "AB-CD" becomes "abcd".
            string hash = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(installer))).Replace("-", "").ToLower();
            // Built after Start because the URLs need the bound port; the handler captured xml, so
            // it sees this value.
            xml = "<update><version>99.0.0.0</version><url>http://127.0.0.1:" + server.Port + "/" + name +
                "</url><hash>" + hash + "</hash></update>";
            Updater.UpdateUrl = "http://127.0.0.1:" + server.Port + "/update.xml";

            Updater updater = Updater.Get();
            AutoResetEvent available = new AutoResetEvent(false), succeeded = new AutoResetEvent(false), failed = new AutoResetEvent(false);
            updater.UpdateAvailable += () => available.Set();
            updater.DownloadSucceeded += () => succeeded.Set();
            updater.DownloadFailed += () => failed.Set();
            // The asserts below expect the download to land in the temp directory under the name
            // from the update URL.
            string tempFile = Path.Combine(Path.GetTempPath(), name);
            try
            {
                updater.StartCheck();
                Assert.True(available.WaitOne(15000));
                Assert.Equal(xml, File.ReadAllText(Path.Combine(dir, "update.xml")));

                updater.StartDownload();
                Assert.True(succeeded.WaitOne(15000));
                Assert.Equal(installer, File.ReadAllText(updater.UpdateFile));
                Assert.True(File.Exists(tempFile));

                // The server now hands out other bytes: every attempt fails its hash check.
                installer = "tampered";
                Thread.Sleep(500); // lets the download thread end before the next StartDownload
                updater.StartDownload();
                Assert.True(failed.WaitOne(15000));
                // The failed download removes its temp file.
                Assert.False(File.Exists(tempFile));

                // The running version (1.0.0, as the updater reads it), written with four parts, is not offered.
                string running = FileVersionInfo.GetVersionInfo(typeof(Updater).Assembly.Location).ProductVersion;
                Assert.False(UpdateXml.Parse(xml.Replace("99.0.0.0", "1.0.0.0")).IsUpdateNeeded(running));
            }
            finally
            {
                // Runs even when an assert fails, so the server port and temp directory are
                // released.
                updater.Stop();
                server.Stop();
                File.Delete(tempFile);
                Directory.Delete(dir, true);
            }
        }
    }
}
