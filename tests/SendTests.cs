using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CALSARIX;
using CALSARIX.Devices;
using CALSARIX.Devices.Services;
using CALSARIX.Security;
using CALSARIX.Transactions;
using CALSARIX.Webdav;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Pc sends files to the paired Phone's inbox, as SendPage does; the Phone's InboxDeviceService
    /// is set up as CALSARIXObjects.InitServices sets it up.
    /// </summary>
    public class SendTests
    {
        private class Inbox
        {
            public readonly InboxDeviceService Service = new InboxDeviceService();
            public readonly BlockingCollection<GetServerTransactionBatch> Received = new BlockingCollection<GetServerTransactionBatch>();
            public readonly ConcurrentQueue<GetServerTransaction> Started = new ConcurrentQueue<GetServerTransaction>();
            public readonly ConcurrentQueue<GetServerTransactionBatch> BatchesStarted = new ConcurrentQueue<GetServerTransactionBatch>();

            public Inbox(TwoDevices two, LocalDevice side = null)
            {
                side = side ?? two.Phone;
                Service.InboxDir = Path.Combine(two.Dir, side.DeviceInfo.DeviceId, "inbox");
                Service.AccessRequest += (device, request) => new AccessResponse(RequestAnswer.Allow);
                Service.IncomingTransactionBatchStarted += batch =>
                {
                    BatchesStarted.Enqueue(batch);
                    batch.TransactionBatchFinished += () => Received.Add(batch);
                };
                Service.IncomingTransactionStarted += t => Started.Enqueue(t);
                side.AddLocalService(Service);
            }

            public string this[string name] { get { return Path.Combine(Service.InboxDir, name); } }
        }

        private static string MakeFile(string dir, string name, int size)
        {
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, name);
            byte[] data = new byte[size];
            new Random(size).NextBytes(data);
            File.WriteAllBytes(file, data);
            return file;
        }

        /// <summary>A batch as SendPage.buttonSend_Click builds it, each file under its unique remote name.</summary>
        private static PutClientTransactionBatch Send(TwoDevices two, string[] files, string[] remoteNames, LocalDevice from = null)
        {
            from = from ?? two.Pc;
            PutClientTransactionBatch batch = new PutClientTransactionBatch(from, two.Other(from));
            for (int i = 0; i < files.Length; i++)
                new PutClientTransaction(batch, files[i], remoteNames[i]);
            from.TransactionManager.AddOutgoingTransactionBatch(batch);
            return batch;
        }

        /// <summary>Starts the batch and waits until it has finished.</summary>
        private static void Finishes(PutClientTransactionBatch batch)
        {
            ManualResetEvent ended = new ManualResetEvent(false);
            batch.TransactionBatchFinished += () => ended.Set();
            batch.TransactionBatchError += e => ended.Set();
            batch.Start();
            WaitEnd(ended, batch);
            Assert.Equal(TransactionState.Finished, batch.State);
        }

        private static void WaitEnd(ManualResetEvent ended, OutgoingTransactionBatch batch)
        {
            Assert.True(ended.WaitOne(15000), "batch did not end: " + batch.State + " "
                + string.Join(", ", batch.Transactions.Select(t => t.State + " " + t.Message + " " + t.Exception)));
        }

        // Sends two files with the same name from different folders and a third one; checks both sides.
        private static void SendsAndReceives(TwoDevices two, Inbox inbox)
        {
            string[] files =
            {
                MakeFile(Path.Combine(two.Dir, "a"), "photo.jpg", 100000),
                MakeFile(Path.Combine(two.Dir, "b"), "photo.jpg", 70001),
                MakeFile(Path.Combine(two.Dir, "a"), "notes", 5),
            };
            // The names SendPage.CreateRemoteName gives them.
            string[] names = { "photo.jpg", "photo-1.jpg", "notes" };
            PutClientTransactionBatch batch = Send(two, files, names);
            var progress = new ConcurrentDictionary<Transaction, long>();
            batch.TransactionProgress += (t, value, total) => progress[t] = total;
            Finishes(batch);
            foreach (PutClientTransaction t in batch.Transactions)
            {
                Assert.Equal(TransactionState.Finished, t.State);
                Assert.Equal(new FileInfo(t.File).Length, progress[t]);
            }
            for (int i = 0; i < files.Length; i++)
                Assert.Equal(File.ReadAllBytes(files[i]), File.ReadAllBytes(inbox[names[i]]));

            // The Phone's batch ends (the "files received" balloon) and lists what arrived, as
            // ReceivedFilesContentSource shows it.
            GetServerTransactionBatch received;
            Assert.True(inbox.Received.TryTake(out received, 5000), "no TransactionBatchFinished");
            Assert.Equal(names.Select(n => Path.GetFullPath(inbox[n])).OrderBy(n => n),
                received.ReceivedFiles.Select(Path.GetFullPath).OrderBy(n => n));
            Assert.Equal(TwoDevices.PC_ID, received.Device.Id);
            Assert.All(received.Transactions, t => Assert.Equal(TransactionState.Finished, t.State));
            Assert.Contains(received, inbox.BatchesStarted);
            Assert.Equal(names.OrderBy(n => n), inbox.Started.Where(t => t.TransactionBatch == received)
                .Select(t => t.FileName).OrderBy(n => n));
        }

        private static PutClientTransactionBatch CancelsMidway(TwoDevices two, Inbox inbox, string round, Action<PutClientTransactionBatch> cancel)
        {
            string big = MakeFile(Path.Combine(two.Dir, "c"), "big" + round, 8 << 20);
            string small = MakeFile(Path.Combine(two.Dir, "c"), "small" + round, 1000);
            PutClientTransactionBatch batch = Send(two, new[] { big, small }, new[] { "big" + round, "small" + round });
            ManualResetEvent sending = new ManualResetEvent(false), ended = new ManualResetEvent(false);
            batch.TransactionProgress += (t, value, total) =>
            {
                sending.Set();
                // A slow link: the thread is busy, not waiting, as in a socket write.
                Stopwatch sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 2) { }
            };
            batch.TransactionBatchCancelled += () => ended.Set();
            batch.TransactionBatchFinished += () => ended.Set();
            batch.TransactionBatchError += e => ended.Set();
            batch.Start();
            Assert.True(sending.WaitOne(10000), "no progress");
            cancel(batch);
            WaitEnd(ended, batch);
            Assert.True(SpinWait.SpinUntil(() => batch.Transactions.All(t => t.State == TransactionState.Cancelled), 5000),
                string.Join(", ", batch.Transactions.Select(t => t.State)));
            Assert.False(File.Exists(inbox["small" + round]));
            return batch;
        }

        // Sends a plain HTTP request to the Phone's inbox server; true if an HTTP response comes back.
        private static bool PlainHttpAnswered(TwoDevices two)
        {
            Service service = two.Pc.FindOrOpenDeviceService(two.PhoneOnPc, InboxDeviceService.SERVICE_ID);
            using (TcpClient tcp = new TcpClient("127.0.0.1", int.Parse(service.PlaintextData)))
            {
                tcp.ReceiveTimeout = 2000;
                byte[] request = Encoding.ASCII.GetBytes("GET /inbox HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                tcp.GetStream().Write(request, 0, request.Length);
                byte[] answer = new byte[5];
                int read = 0;
                try { read = tcp.GetStream().Read(answer, 0, answer.Length); } catch (IOException) { }
                return Encoding.ASCII.GetString(answer, 0, read) == "HTTP/";
            }
        }

        [Fact]
        public void SendsFilesIntoInbox_CancelledBatchStops()
        {
            using (TwoDevices two = new TwoDevices(tls: false))
            {
                two.Pair(two.Pc);
                Inbox inbox = new Inbox(two);
                SendsAndReceives(two, inbox);

                // Cancelled while the first file is on its way, as CopyFilesWindow cancels a batch and as
                // ProgressPage's "Cancel all" cancels each transaction, the last first: the rest is not sent.
                Assert.Equal(TransactionState.Cancelled, CancelsMidway(two, inbox, "1", batch => batch.Cancel()).State);
                CancelsMidway(two, inbox, "2", batch => { foreach (Transaction t in Enumerable.Reverse(batch.Transactions)) t.Cancel(); });
                // The Pc goes offline on the Phone (StopTransactionsWhenDeviceOffline), the list not retained: the
                // files both batches still await end in error, and so both batches end.
                two.Phone.TransactionManager.RetainTransactionsInList = false;
                two.Phone.TransactionManager.StopDeviceTransactions(two.PcOnPhone);
                two.Phone.TransactionManager.RetainTransactionsInList = true;
                GetServerTransactionBatch received;
                for (int i = 0; i < 2; i++)
                {
                    Assert.True(inbox.Received.TryTake(out received, 5000), "no TransactionBatchFinished");
                    Assert.All(received.Transactions, t => Assert.Equal(TransactionState.Error, t.State));
                }

                // The Pc's transaction thread still takes the next batch.
                SendsAndReceives(two, inbox);

                // A transaction on its own, outside a batch.
                string alone = MakeFile(Path.Combine(two.Dir, "e"), "alone", 1000);
                PutClientTransaction put = new PutClientTransaction(two.Pc, two.PhoneOnPc, alone);
                ManualResetEvent ended = new ManualResetEvent(false);
                put.TransactionFinished += (t, r) => ended.Set();
                put.TransactionError += (t, e) => ended.Set();
                two.Pc.TransactionManager.AddOutgoingTransaction(put).Start();
                Assert.True(ended.WaitOne(15000) && put.State == TransactionState.Finished, put.State + " " + put.Exception);
                Assert.Equal(File.ReadAllBytes(alone), File.ReadAllBytes(inbox["alone"]));
                Assert.True(inbox.Received.TryTake(out received, 5000), "no TransactionBatchFinished");

                // A shorter file under a name the inbox already holds replaces it whole.
                string shorter = MakeFile(Path.Combine(two.Dir, "d"), "notes", 3);
                PutClientTransactionBatch again = Send(two, new[] { shorter }, new[] { "notes" });
                Finishes(again);
                Assert.Equal(File.ReadAllBytes(shorter), File.ReadAllBytes(inbox["notes"]));
                // Started again, the finished batch runs again (nothing left to send).
                Finishes(again);

                // A file sent by its path alone arrives under its file name.
                RemoteServices services = new RemoteServices(two.Pc, two.PhoneOnPc);
                services.OpenInboxService();
                AccessRequest access = new AccessRequest();
                access.AddContent("by-path", "application/octet-stream", 10);
                services.SendAccessRequest(access);
                services.SendFile(null, MakeFile(Path.Combine(two.Dir, "d"), "by-path", 10), false);
                services.CloseInboxService();
                Assert.Equal(10, new FileInfo(inbox["by-path"]).Length);

                // Restarted as on resume from suspend, the Phone's inbox server takes files again.
                two.Phone.Restart();
                Finishes(Send(two, new[] { shorter }, new[] { "notes" }));

                // The Phone sends to the Pc: the Pc's lists (ProgressPage's) hold each kind apart.
                Inbox pcInbox = new Inbox(two, two.Pc);
                Finishes(Send(two, new[] { shorter }, new[] { "notes" }, two.Phone));
                Assert.Equal(File.ReadAllBytes(shorter), File.ReadAllBytes(pcInbox["notes"]));
                TransactionManager manager = two.Pc.TransactionManager;
                Assert.Equal(new[] { "notes" }, manager.GetIncomingTransactions().Cast<GetServerTransaction>().Select(t => t.FileName));
                Assert.All(manager.GetOutgoingTransactions(), t => Assert.IsAssignableFrom<OutgoingTransaction>(t));
                Assert.Equal(manager.GetTransactions().Count - 1, manager.GetOutgoingTransactions().Count);
                // Without TLS the inbox server answers plain HTTP (the contrast for SendsThroughPskTls).
                Assert.True(PlainHttpAnswered(two));
            }
        }

        private static bool Waits(ThreadPoolExecutor.ActionItem item)
        {
            return System.Threading.Tasks.Task.Run(() => item.Wait()).Wait(5000);
        }

        // The Pc's transaction thread (a ThreadPoolExecutor of one) as TransactionManager cancels what it runs.
        [Fact]
        public void TransactionThreadOutlivesCancels()
        {
            ThreadPoolExecutor executor = new ThreadPoolExecutor(1);
            executor.Start();
            try
            {
                bool slept = false;
                ManualResetEvent started = new ManualResetEvent(false);
                // Cancelled while it waits: interrupted, and the thread goes on to the next.
                ThreadPoolExecutor.ActionItem first = executor.Submit(() => { started.Set(); Thread.Sleep(10000); });
                Assert.True(started.WaitOne(5000));
                started.Reset();
                first.Cancel();
                // Cancelled while busy, as in a socket write: the one queued behind it is not interrupted.
                ThreadPoolExecutor.ActionItem busy = executor.Submit(() =>
                {
                    started.Set();
                    Stopwatch sw = Stopwatch.StartNew();
                    while (sw.ElapsedMilliseconds < 200) { }
                });
                ThreadPoolExecutor.ActionItem next = executor.Submit(() => { Thread.Sleep(100); slept = true; });
                Assert.True(started.WaitOne(5000), "no thread left");
                busy.Cancel();
                Assert.True(Waits(next) && slept);
                // A finished item: Wait returns, Cancel interrupts nothing that runs after it.
                slept = false;
                started.Reset();
                ThreadPoolExecutor.ActionItem last = executor.Submit(() => { started.Set(); Thread.Sleep(100); slept = true; });
                Assert.True(started.WaitOne(5000) && Waits(next));
                next.Cancel();
                Assert.True(Waits(last) && slept);
            }
            finally
            {
                executor.Stop();
            }
        }

        /// <summary>Stores an upload in one file, left open, as the HTTPServer's upload handler.</summary>
        private class OneFile : IUploadHandler
        {
            public string File;
            public HTTPStatus AcceptFile(UploadRequest r) { return HTTPStatus.CREATED; }
            public FileStream StoreFile(UploadRequest r) { return new FileStream(File, FileMode.Create); }
            public void CloseFile(UploadRequest r, FileStream st) { }
            public long GetUploadedSize(UploadRequest r) { return 0; }
            public void FileReceived(UploadRequest r) { }
            public void RequestError(UploadRequest r, Exception e) { }
            public void RequestProgress(UploadRequest r, long delta, long count) { }
        }

        /// <summary>Reads a request as an HTTP server does: the head, then the body its Content-length announces.</summary>
        internal static string ReadRequest(Stream st)
        {
            StreamSplitter splitter = new StreamSplitter(st, Encoding.UTF8);
            string head;
            splitter.ReadUntil("\r\n\r\n", out head);
            Match length = Regex.Match(head, "content-length: *(\\d+)", RegexOptions.IgnoreCase);
            return head + "\r\n\r\n" + (length.Success ? splitter.Read(int.Parse(length.Groups[1].Value)) : "");
        }

        // The resumable PUT of RemoteServices.SendFile: the resume query and the writes of an upload.
        [Fact]
        public void ResumeQueryAndWritesOfAnUpload()
        {
            string dir = Path.Combine(Path.GetTempPath(), "Resume-" + Guid.NewGuid().ToString("N"));
            string file = MakeFile(dir, "f", 10);
            HTTPServer server = new HTTPServer(new IPEndPoint(IPAddress.Loopback, 0)) { UploadHandler = new OneFile { File = file + ".in" } };
            server.Start();
            string uri = server.ServerUri + "f";
            try
            {
                // The query, sent while 4 bytes of a file over 2 GiB have come, is told the last byte stored: 3.
                using (TcpClient tcp = new TcpClient("127.0.0.1", server.Port))
                {
                    byte[] put = Encoding.ASCII.GetBytes("PUT /f HTTP/1.1\r\nHost: " + new Uri(uri).Authority + "\r\nContent-Length: 3000000000\r\n\r\n0123");
                    tcp.GetStream().Write(put, 0, put.Length);
                    long end = 0;
                    Assert.True(SpinWait.SpinUntil(() =>
                    {
                        using (HTTPClient client = new HTTPClient(uri))
                        using (HTTPResponse response = client.GetPutResumeableState(file))
                            return response.Range != null && (end = response.Range.End) != 0;
                    }, 5000));
                    Assert.Equal(3, end);
                }
            }
            finally
            {
                server.Stop();
            }

            // The query has no body: a server that waits for the body its Content-length announces answers it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using (TcpClient tcp = listener.AcceptTcpClient())
                {
                    tcp.ReceiveTimeout = 3000;
                    ReadRequest(tcp.GetStream());
                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 308 Resume\r\nRange: bytes=0-3\r\nContent-Length: 0\r\n\r\n");
                    tcp.GetStream().Write(answer, 0, answer.Length);
                }
            });
            using (HTTPClient client = new HTTPClient("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/f"))
            using (HTTPResponse response = client.GetPutResumeableState(file))
                Assert.Equal(3, response.Range.End);
            listener.Stop();

            // An upload whose write thread has ended with its queue empty takes a later write, as HandlePUT
            // can hand it one before it drops the finished upload.
            Type type = typeof(HTTPServer).GetNestedType("Upload", BindingFlags.NonPublic);
            using (FileStream stored = new FileStream(file + ".direct", FileMode.Create))
            {
                object upload = Activator.CreateInstance(type, new OneFile(), stored);
                IPEndPoint from = new IPEndPoint(IPAddress.Loopback, 1);
                for (int i = 0; i < 2; i++)
                {
                    HTTPServerRequest request = new HTTPServerRequest(new Uri(uri), HTTPMethod.PUT,
                        new Dictionary<string, string> { { "content-length", "3" } }, null, from, new MemoryStream(new byte[3]));
                    Task<object> write = Task.Run(() => type.GetMethod("Write").Invoke(upload,
                        new object[] { request, new UploadRequest(from, request.Uri, HTTPMethod.PUT, "f", null, 3) }));
                    Assert.True(write.Wait(5000), "write " + i + " is not taken");
                    Assert.Equal(HTTPStatus.CREATED, (HTTPStatus?)write.Result);
                }
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SendsThroughPskTls()
        {
            using (TwoDevices two = new TwoDevices())
            {
                two.Pair(two.Pc);
                Inbox inbox = new Inbox(two);
                SendsAndReceives(two, inbox);

                // A send cut midway, then the same file again with another: the cut upload is not handed the new PUT.
                CancelsMidway(two, inbox, "3", batch => batch.Cancel());
                string[] files = { Path.Combine(two.Dir, "c", "big3"), MakeFile(Path.Combine(two.Dir, "c"), "small3b", 1000) };
                string[] names = { "big3", "small3b" };
                Finishes(Send(two, files, names));
                for (int i = 0; i < files.Length; i++)
                    Assert.Equal(File.ReadAllBytes(files[i]), File.ReadAllBytes(inbox[names[i]]));

                // The inbox server speaks PSK-TLS only: a plain HTTP request gets no HTTP answer.
                Assert.False(PlainHttpAnswered(two));
            }
        }
    }
}
