/*
 * Runs sharing scenarios between two devices in one process. The Pc shares Photos, Documents and
 * two file folders from a temp root, and the Phone lists and downloads them over WebDAV through
 * FileSystemAsync. Helpers build the shared tree with fixed write times, block on each
 * asynchronous transaction, and compare listings by name, size and time. Other facts test single
 * pieces on their own: HTTP/1.1 body framing, the two-way name map, multistatus parsing,
 * URI-to-file mapping and WebdavClient retransmission.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRINONOR;
using BRINONOR.Share;
using CALSARIX;
using CALSARIX.Devices;
using CALSARIX.Devices.Services;
using CALSARIX.FileSystem;
using CALSARIX.Security;
using CALSARIX.Transactions;
using CALSARIX.Webdav;
using CALSARIX.Webdav.Content;
using Xunit;

namespace Tests
{
    /// <summary>
    /// B (the Pc) shares through the program's ContentSharing classes and serves thumbnails as
    /// CALSARIXObjects.InitServices does; A (the Phone) browses B over /browse/kind with FileSystemAsync.
    /// </summary>
    public class ShareTests
    {
        /// <summary>
        /// Base time for test files: each file's last-write time is set a given number of days
        /// before it, so Describe can tell files apart by time as well as by name and size.
        /// </summary>
        private static readonly DateTime Date = new DateTime(2021, 3, 14, 15, 9, 26, DateTimeKind.Utc);

        /// <summary>
        /// Makes a hard link through the C library; it is called only where the directory separator
        /// is '/'.
        /// </summary>
        [DllImport("libc")]
        private static extern int link(string file, string newName);

        [Fact]
        public void BSharesAListsDownloadsAndGetsThumbnail()
        {
            using (TwoDevices two = new TwoDevices())
            {
                string root = Path.Combine(two.Dir, "share");
                // The 400 by 300 photo is the one whose thumbnail is checked at the end, where 200
                // by 150 is expected.
                string a = Photo(Path.Combine(root, "Photos"), "a.jpg", 400, 300, 1);
                string b = Photo(Path.Combine(root, "Photos"), "b.jpg", 30, 60, 2);
                string report = Write(Path.Combine(root, "Documents"), "report.pdf", "%PDF report", 3);
                // Lies in the Documents folder but must not be listed, because the documents share
                // filters it out.
                Write(Path.Combine(root, "Documents"), "song.mp3", "not a document", 4);
                string readme1 = Write(Path.Combine(root, "Work"), "readme.txt", "work readme", 5);
                string plan = Write(Path.Combine(root, "Work"), "plan.txt", "the plan", 6);
                string deep = Write(Path.Combine(root, "Work", "Sub"), "deep.txt", "deep down", 7);
                // A second readme.txt with longer text, so the two files with the same name differ
                // in size.
                string readme2 = Write(Path.Combine(root, "Home"), "readme.txt", "home readme, longer", 8);
                ThumbnailManager thumbnails = Share(two, root);
                FileSystemAsync fs = new FileSystemAsync(two.Phone, two.PcOnPhone);

                // photos: one folder per parent folder, then its files
                FileItem photos = Assert.Single(Ls(fs, "/browse/photos"));
                Assert.True(photos.IsDirectory);
                Assert.Equal("Photos", photos.DisplayName);
                FileItem[] photoItems = Ls(fs, photos.RelativeUri);
                AssertItems(photoItems, a, b);

                // documents: a share holding one document (song.mp3 is not one)
                FileItem document = Assert.Single(Ls(fs, "/browse/documents"));
                AssertItems(new[] { document }, report);

                // files: two folders merged, the same name in both told apart by a number
                FileItem[] files = Ls(fs, "/browse/files");
                // Ordinal ordering puts the uppercase Sub ahead of lowercase names. readme.txt
                // appears twice because both shared folders hold one.
                Assert.Equal(new[] { "Sub", "plan.txt", "readme.txt", "readme.txt" }, files.Select(i => i.DisplayName).OrderBy(n => n, StringComparer.Ordinal));
                AssertItems(files.Where(i => !i.IsDirectory).ToArray(), plan, readme1, readme2);
                // Each readme is saved under a name built from its size, 11 bytes for the Work one
                // and 19 for the Home one, so the two downloads do not overwrite each other.
                string[] readmes = files.Where(i => i.DisplayName == "readme.txt")
                    .Select(i => File.ReadAllText(Get(fs, i, Path.Combine(two.Dir, "got-" + i.Size))))
                    .OrderBy(t => t).ToArray();
                Assert.Equal(new[] { "home readme, longer", "work readme" }, readmes);

                // downloads: a file, the photos folder and a subfolder of a shared folder
                string got = Get(fs, photoItems.First(i => i.DisplayName == "a.jpg"), Path.Combine(two.Dir, "a.jpg"));
                Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(got));
                // Downloading a folder item writes its files into the given local folder under
                // their listed names.
                Run(fs.GetFolder(photos, Path.Combine(two.Dir, "gotPhotos")));
                Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(Path.Combine(two.Dir, "gotPhotos", "a.jpg")));
                Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(Path.Combine(two.Dir, "gotPhotos", "b.jpg")));
                Run(fs.GetFolder(files.Single(i => i.IsDirectory), Path.Combine(two.Dir, "gotSub")));
                Assert.Equal(File.ReadAllBytes(deep), File.ReadAllBytes(Path.Combine(two.Dir, "gotSub", "deep.txt")));

                // a kept connection lists (chunked) and then serves a range of a document as a 206 of that range
                RemoteServices remote = new RemoteServices(two.Phone, two.PcOnPhone);
                Service service = remote.OpenService(BrowseDeviceService.SERVICE_ID);
                using (HTTPClient client = remote.CreateHTTPClient(service, true))
                {
                    client.Uri = new Uri(RemoteServices.GetServiceUri(service, "/browse/documents"));
                    using (HTTPResponse listing = client.SendMethod(HTTPMethod.PROPFIND))
                    {
                        Assert.Equal("chunked", listing.GetHeader("transfer-encoding"));
                        Assert.Contains("report.pdf", listing.ReadContent());
                    }
                    client.Uri = new Uri(RemoteServices.GetServiceUri(service, document.RelativeUri));
                    // An HTTP byte range includes both ends, so bytes 2 through 5 give a content
                    // length of 4.
                    client.Range = new Range(2, 5);
                    using (HTTPResponse part = client.GET())
                    {
                        Assert.Equal(HTTPStatus.PARTIAL_CONTENT, part.Status);
                        Assert.Equal(4, part.ContentLength);
                    }
                }

                // thumbnail, asked for as RemoteThumbnaiManager.DoFetchRemoteThumbnail does: 202 until made.
                // Mono's libgdiplus saves to the path with its '\' as a plain character, where managed
                // Mono reads '\' as '/'; once made, a link from the one to the other stands in for Windows.
                if (Path.DirectorySeparatorChar == '/')
                    thumbnails.ThumbnailGenerated += file => link(thumbnails.GetThumbnail(file), thumbnails.GetThumbnail(file).Replace('\\', '/'));
                // Drops the leading /browse from the photo's relative URI and puts
                // /browse/thumbnails in front; for example /browse/photos/x/a.jpg becomes
                // /browse/thumbnails/photos/x/a.jpg.
                string uri = "/browse/thumbnails" + photoItems.First(i => i.DisplayName == "a.jpg").RelativeUri.Substring("browse".Length + 1);
                string local = Path.Combine(two.Dir, "thumb.jpg");
                string fetched = null;
                // The loop stops at the first non-null result. With 50 tries 200 ms apart, it
                // waits about ten seconds in all.
                for (int i = 0; i < 50 && fetched == null; i++, Thread.Sleep(200))
                    fetched = fs.FileSystem.GetFile(uri, local, null);
                Assert.NotNull(fetched);
                using (Image image = Image.FromFile(local))
                {
                    Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
                    Assert.Equal(new Size(200, 150), image.Size);
                }
            }
        }

        [Fact]
        public void ChangeInSharedFolderShowsInNextListing()
        {
            using (TwoDevices two = new TwoDevices())
            {
                string root = Path.Combine(two.Dir, "share");
                // Trip is a subfolder of Photos and Memos a subfolder of Documents; both are later
                // moved out of the share.
                string a = Photo(Path.Combine(root, "Photos"), "a.jpg", 40, 30, 1);
                string b = Photo(Path.Combine(root, "Photos"), "b.jpg", 40, 30, 2);
                string t = Photo(Path.Combine(root, "Photos", "Trip"), "t.jpg", 40, 30, 11);
                string report = Write(Path.Combine(root, "Documents"), "report.pdf", "%PDF report", 3);
                string old = Write(Path.Combine(root, "Documents"), "old.txt", "old", 4);
                string memo = Write(Path.Combine(root, "Documents", "Memos"), "memo.txt", "memo", 12);
                string plan = Write(Path.Combine(root, "Work"), "plan.txt", "the plan", 5);
                Directory.CreateDirectory(Path.Combine(root, "Home"));
                Share(two, root);
                FileSystemAsync fs = new FileSystemAsync(two.Phone, two.PcOnPhone);
                FileItem[] folders = Ls(fs, "/browse/photos");
                // The photos share lists one folder item per folder that holds photos, here Photos
                // and Trip.
                string photos = folders.Single(i => i.DisplayName == "Photos").RelativeUri, trip = folders.Single(i => i.DisplayName == "Trip").RelativeUri;
                // Kept so the test can check later that rewriting b.jpg in place leaves its URI
                // unchanged.
                string bUri = Ls(fs, photos).Single(i => i.DisplayName == "b.jpg").RelativeUri;
                AssertItems(Ls(fs, "/browse/documents"), report, old, memo);
                AssertItems(Ls(fs, "/browse/files"), plan);

                // Each change below is made while the share is running, and the listings that
                // follow must show it without sharing again.
                File.Delete(a);
                // a file the filter rejects (created, then changed) and a subfolder moved away
                File.WriteAllText(Path.Combine(root, "Photos", "notes.txt"), "not a photo");
                Directory.Move(Path.GetDirectoryName(t), Path.Combine(two.Dir, "Trip"));
                Directory.Move(Path.GetDirectoryName(memo), Path.Combine(two.Dir, "Memos"));
                string c = Photo(Path.Combine(root, "Photos"), "c.jpg", 50, 50, 6);
                File.Delete(old);
                // song.mp3 must stay out of the documents listing, as in the first test.
                Write(Path.Combine(root, "Documents"), "song.mp3", "not a document", 10);
                string notes = Write(Path.Combine(root, "Documents"), "notes.txt", "new notes", 7);
                File.Delete(plan);
                string added = Write(Path.Combine(root, "Home"), "added.txt", "added", 8);

                // LsUntil compares only non-directory items, so this passes once a.jpg is gone and
                // c.jpg has appeared.
                AssertItems(LsUntil(fs, photos, b, c), b, c);
                // With no files given, LsUntil stops as soon as the moved-away folder lists no
                // files, and the listing must then be empty.
                Assert.Empty(LsUntil(fs, trip));
                AssertItems(LsUntil(fs, "/browse/documents", notes, report), notes, report);
                AssertItems(Ls(fs, "/browse/files"), added);

                // a photo rewritten in place keeps its URI
                File.WriteAllBytes(b, File.ReadAllBytes(Photo(two.Dir, "bigger.jpg", 90, 70, 9)));
                FileItem[] changed = LsUntil(fs, photos, b, c);
                AssertItems(changed, b, c);
                Assert.Equal(bUri, changed.Single(i => i.DisplayName == "b.jpg").RelativeUri);
            }
        }

        // Bodies as HTTP/1.1 frames them, as a device sends them: chunked both ways, cut short, a header twice.
        [Fact]
        public void BodiesAreFramedAsHTTP11()
        {
            MemoryStream written = new MemoryStream();
            HTTPServerResponse response = new HTTPServerResponse(written);
            // Chunked framing writes each piece as its length in hex, a line break, the data and
            // another line break. 600 is 258 in hex and 2 stays 2, and a zero-length chunk
            // followed by an empty line ends the body.
            response.BeginWriteChunked();
            response.WriteChunked(new string('a', 600));
            response.WriteChunked("bc");
            response.WriteLastChunk();
            string text = Encoding.ASCII.GetString(written.ToArray()), body = "258\r\n" + new string('a', 600) + "\r\n2\r\nbc\r\n0\r\n\r\n";
            // Only the end is compared, because the head before the empty line holds the status
            // line and headers.
            Assert.EndsWith("\r\n\r\n" + body, text);
            // The written text is split into head and body, and the body is read back through
            // HTTPResponse's chunked decoding.
            HTTPResponse read = new HTTPResponse(null, text.Substring(0, text.Length - body.Length), new MemoryStream(Encoding.ASCII.GetBytes(body)), false);
            Assert.Equal(new string('a', 600) + "bc", read.ReadContent());
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "transfer-encoding", "chunked" } };
            // The same chunked body sent as a request must decode to the same text through the
            // server request's stream.
            HTTPServerRequest request = new HTTPServerRequest(new Uri("http://127.0.0.1/"), HTTPMethod.POST, headers, null, null, new MemoryStream(Encoding.ASCII.GetBytes(body)));
            Assert.Equal(new string('a', 600) + "bc", new StreamSplitter(request.Stream, Encoding.ASCII).ReadAll());

            string file = Path.GetTempFileName();
            // Two heads followed by a cut body: one declares a content length of 10 and repeats
            // set-cookie, the other is chunked.
            foreach (string head in new[] { "HTTP/1.1 200 OK\r\nset-cookie: a=1\r\nset-cookie: b=2\r\ncontent-length: 10", "HTTP/1.1 200 OK\r\ntransfer-encoding: chunked" })
            {
                // Seven bytes arrive in all. For the first head that is short of the 10 declared;
                // for the chunked head, the chunk size a (10 in hex) is followed by only four
                // bytes.
                HTTPResponse cut = new HTTPResponse(null, head, new MemoryStream(Encoding.ASCII.GetBytes("a\r\nabcd")), false);
                // Runs on a separate task, so a read that never ends fails the test after five
                // seconds instead of hanging it.
                Task<Exception> write = Task.Run(() => Record.Exception(() => cut.WriteToFile(file, null)));
                Assert.True(write.Wait(5000), "reading a cut body does not end");
                // A body that ends early must come out of WriteToFile as an IOException.
                Assert.IsType<IOException>(write.Result);
            }
            File.Delete(file);
        }

        [Fact]
        public void NameGivenAnewDropsItsOldPath()
        {
            // A share's name map: once a name stands for a new path, removing the old path leaves it.
            TwowayMap<string, string> names = new TwowayMap<string, string>();
            // Adding a second path under the same name must replace the first, so removing the old
            // path by value must leave the name mapped to the new path.
            names.Add("photos/a.jpg", "/old/a.jpg");
            names.Add("photos/a.jpg", "/new/a.jpg");
            names.RemoveBackward("/old/a.jpg");
            Assert.Equal("/new/a.jpg", names.GetForward("photos/a.jpg"));
        }

        [Fact]
        public void FilesShareServesNumberedNamesAFolderOfBothAndNothingOutside()
        {
            using (TwoDevices two = new TwoDevices())
            {
                string root = Path.Combine(two.Dir, "share");
                // These names begin with digits before the first dot, and 12345678901 is larger
                // than int.MaxValue; both names must be listed unchanged.
                Write(Path.Combine(root, "Work"), "2023.log", "year log", 1);
                Write(Path.Combine(root, "Work"), "12345678901.txt", "big number", 2);
                Write(Path.Combine(root, "Work", "Sub"), "deep.txt", "deep", 3);
                string other = Write(Path.Combine(root, "Home", "Sub"), "other.txt", "other", 4);
                // Documents belongs to the documents share, not the files share, so it must not be
                // reachable through /browse/files.
                Write(Path.Combine(root, "Documents"), "secret.txt", "not shared here", 5);
                Directory.CreateDirectory(Path.Combine(root, "Photos"));
                Share(two, root);
                FileSystemAsync fs = new FileSystemAsync(two.Phone, two.PcOnPhone);

                // a number before the first dot is the name's own; Sub, in both folders, is listed once
                FileItem[] files = Ls(fs, "/browse/files");
                Assert.Equal(new[] { "12345678901.txt", "2023.log", "Sub" }, files.Select(i => i.DisplayName).OrderBy(n => n, StringComparer.Ordinal));
                foreach (FileItem file in files.Where(i => !i.IsDirectory))
                    Assert.Equal(File.ReadAllText(Path.Combine(root, "Work", file.DisplayName)), File.ReadAllText(Get(fs, file, Path.Combine(two.Dir, file.DisplayName))));

                // ..\ reads and lists nothing outside the shared folders
                WebdavFileSystem web = (WebdavFileSystem)fs.FileSystem;
                // %5C is a percent-encoded backslash, so the path climbs out of a files folder
                // with a Windows-style ..\ and both the read and the listing must fail with
                // IOException.
                Assert.Throws<IOException>(() => web.GetFile("/browse/files/..%5CDocuments%5Csecret.txt", Path.Combine(two.Dir, "out"), null));
                Assert.Throws<IOException>(() => web.Ls("/browse/files/..%5C"));

                // hrefs written whole, with the server's address
                FSDirectoryEntry whole = new FSDirectoryEntry(Path.GetDirectoryName(other));
                ((BrowseDeviceService)two.Pc.GetLocalService(BrowseDeviceService.SERVICE_ID)).AddDirectory("whole", whole);
                whole.BaseUri = web.BaseUri + "/browse/whole";
                Assert.Equal("other", File.ReadAllText(Get(fs, Assert.Single(Ls(fs, "/browse/whole")), Path.Combine(two.Dir, "whole.txt"))));
            }
        }

        [Fact]
        public void ListingReadsMarkersBesideCollectionAndEmptyProps()
        {
            // A multistatus with one response and two propstats. The first has a resourcetype
            // holding both a collection marker and a marker from another namespace; the second has
            // an empty prop with a 404 status.
            Propstat[] props = WebdavProperties.Parse("<D:multistatus xmlns:D=\"DAV:\" xmlns:C=\"urn:c\"><D:response><D:href>/c/</D:href>"
                + "<D:propstat><D:prop><D:resourcetype><D:collection/><C:calendar/></D:resourcetype></D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat>"
                + "<D:propstat><D:prop/><D:status>HTTP/1.1 404 Not Found</D:status></D:propstat></D:response></D:multistatus>").GetPropstats();
            Assert.Equal(new[] { "resourcetype" }, props[0].PropNames);
            // The extra calendar marker beside collection must not stop it from being read as a
            // collection.
            Assert.True(WebdavProperties.IsCollection(props[0].GetProp("resourcetype")));
            // An empty prop element yields no names, but its status is still parsed.
            Assert.Empty(props[1].PropNames);
            Assert.Equal(HTTPStatus.NOT_FOUND, props[1].Status);
        }

        [Fact]
        public void RootHandlerSetAfterTheEndpointMapsItsPaths()
        {
            // Endpoint is set before the root handler is assigned, and the handler's directories
            // are added after that.
            WebdavServer server = new WebdavServer { Endpoint = "browse" };
            FileContentHandler handler = new FileContentHandler();
            server.RootContentHandler = handler;
            handler.AddDirectory("files", Directory.GetCurrentDirectory(), null);
            // A URI under /browse/files maps to the directory given for files, joined by a
            // backslash to the rest of the path, here a.txt.
            Assert.Equal(Directory.GetCurrentDirectory() + "\\a.txt", handler.MapUriToFile(new Uri("http://127.0.0.1/browse/files/a.txt")));
        }

        // WebdavFileSystem's WebdavClient retransmits: a request whose connection drops goes again whole on a new one.
        [Fact]
        public void RetransmittedRequestCarriesItsBody()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
            // below.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<string> server = Task.Run(() =>
            {
                // The first connection receives the request and is closed without an answer, which
                // makes the client send it again on a new connection.
                using (TcpClient dropped = listener.AcceptTcpClient())
                    SendTests.ReadRequest(dropped.GetStream());
                using (TcpClient tcp = listener.AcceptTcpClient())
                {
                    // The second copy of the request is answered with an empty 207 and returned,
                    // so the test can check that it carries the body.
                    string request = SendTests.ReadRequest(tcp.GetStream());
                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 207 Multi-Status\r\nContent-Length: 0\r\n\r\n");
                    tcp.GetStream().Write(answer, 0, answer.Length);
                    return request;
                }
            });
            try
            {
                string uri = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/browse";
                // REPORT sends its body after the empty line that ends the headers, so the
                // retransmitted copy must end with that same body.
                using (new WebdavClient { Retransmit = true }.REPORT(uri, "<report/>"))
                    Assert.EndsWith("\r\n\r\n<report/>", server.Result);
            }
            finally
            {
                // Stopping the listener in finally frees the port even when the request or an
                // assertion fails.
                listener.Stop();
            }
        }

        // The share set-up of CALSARIXObjects.InitServices. SetupBrowseDeviceService holds a WPF error
        // box that Mono cannot compile, so the call it makes, AddDirectoriesToBrowseDeviceService, is used.
        // ThumbnaiStorage holds WPF images, so a ThumbnailManager made as it is stands in for it.
        private static ThumbnailManager Share(TwoDevices two, string root)
        {
            // The directories and the thumbnails handler are added before the service is
            // registered on the Pc and the Phone is paired.
            BrowseDeviceService browse = new BrowseDeviceService();
            Share(browse, ShareContentType.Photo, Path.Combine(root, "Photos"));
            Share(browse, ShareContentType.Document, Path.Combine(root, "Documents"));
            // Work and Home go into one files share, which is why their listings merge.
            Share(browse, ShareContentType.File, Path.Combine(root, "Work"), Path.Combine(root, "Home"));
            ThumbnailManager thumbnails = new ThumbnailManager(new VideoThumbnailAccessor(Path.Combine(root, "thumbnails")));
            browse.AddContentHandler(Paths.THUMBNAILS_PATH, new ThumbnailContentHandler(browse.FileContentHandler, thumbnails));
            two.Pc.AddLocalService(browse);
            two.Pair(two.Phone);
            return thumbnails;
        }

        private static void Share(BrowseDeviceService browse, ShareContentType type, params string[] directories)
        {
            ContentSharing sharing = ContentSharingFactory.Get(type);
            // Clears any earlier elements first, so each share holds only the directories given
            // here.
            sharing.Elements.Clear();
            sharing.AddDirectories(directories);
            sharing.AddDirectoriesToBrowseDeviceService(browse);
        }

        // Names, sizes and dates of the listed files are those of the given files.
        private static void AssertItems(FileItem[] items, params string[] files)
        {
            // Comparing sorted descriptions ignores listing order but still catches a wrong name,
            // size or time.
            Assert.Equal(Describe(files), Describe(items));
        }

        private static string[] Describe(string[] files)
        {
            return files.Select(f => Path.GetFileName(f) + " " + new FileInfo(f).Length + " " + File.GetLastWriteTimeUtc(f)).OrderBy(s => s).ToArray();
        }

        private static string[] Describe(FileItem[] items)
        {
            // LastModified is a Windows file time, converted to UTC so it matches
            // File.GetLastWriteTimeUtc on the local side.
            return items.Select(i => i.DisplayName + " " + i.Size + " " + DateTime.FromFileTimeUtc(i.LastModified)).OrderBy(s => s).ToArray();
        }

        private static FileItem[] Ls(FileSystemAsync fs, string dir)
        {
            return (FileItem[])Run(fs.Ls(dir));
        }

        // Lists until the files listed are the given ones: the folder watchers report late.
        private static FileItem[] LsUntil(FileSystemAsync fs, string dir, params string[] files)
        {
            FileItem[] items = null;
            // Up to 50 tries 200 ms apart, about ten seconds. The last listing is returned even if
            // it never matched, so the caller's assertion reports the difference.
            for (int i = 0; i < 50; i++, Thread.Sleep(200))
            {
                items = Ls(fs, dir).Where(item => !item.IsDirectory).ToArray();
                if (Describe(items).SequenceEqual(Describe(files)))
                    break;
            }
            return items;
        }

        private static string Get(FileSystemAsync fs, FileItem item, string outFile)
        {
            return (string)Run(fs.GetFile(item, outFile));
        }

        private static object Run(OutgoingTransaction transaction)
        {
            // Both the finished and the error handlers set the event, so a failure ends the wait
            // at once instead of after the 15-second timeout.
            ManualResetEvent ended = new ManualResetEvent(false);
            object result = null;
            transaction.TransactionFinished += (t, r) => { result = r; ended.Set(); };
            transaction.TransactionError += (t, e) => ended.Set();
            transaction.Start();
            Assert.True(ended.WaitOne(15000), "transaction did not end");
            // The state check tells a failed transaction from a finished one and puts its
            // exception in the message.
            Assert.True(transaction.State == TransactionState.Finished, "transaction failed: " + transaction.Exception);
            return result;
        }

        // New files are made aside and moved in whole, so that no watcher opens them half made.
        private static string Write(string dir, string name, string text, int days)
        {
            string temp = Path.GetTempFileName();
            File.WriteAllText(temp, text);
            return MoveIn(temp, dir, name, days);
        }

        private static string MoveIn(string temp, string dir, string name, int days)
        {
            // Setting the time before the move means the file appears in the share already
            // carrying its final write time.
            File.SetLastWriteTimeUtc(temp, Date.AddDays(-days));
            Directory.CreateDirectory(dir);
            File.Move(temp, Path.Combine(dir, name));
            return Path.Combine(dir, name);
        }

        private static string Photo(string dir, string name, int width, int height, int days)
        {
            string temp = Path.GetTempFileName();
            using (Bitmap bitmap = new Bitmap(width, height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (FileStream stream = File.Create(temp))
            {
                // The red channel is days times 20, which gives each photo different pixels; it
                // must stay within 255, so days can be at most 12.
                graphics.Clear(Color.FromArgb(days * 20, 90, 200));
                bitmap.Save(stream, ImageFormat.Jpeg);
            }
            return MoveIn(temp, dir, name, days);
        }
    }
}
