using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using BRINONOR;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A second start hands its message to the running program's IPCNotify on 127.0.0.1. App needs
    /// WPF, so the test sends as App does: IPCNotify.Send with the arguments after -send.
    /// </summary>
    public class IPCNotifyTests
    {
        [Fact]
        public void SentFilesArriveThroughNotifyOnlyAfterDeliverPendingMessages()
        {
            string[] args = Utils.ParseCommandLineArgs("exe -send c d e");
            Assert.Equal(new[] { "exe", "-send", "c", "d", "e" }, args);
            string[] files = args.Skip(Array.IndexOf(args, Settings.SEND) + 1).ToArray();

            IPCNotify ipc = IPCNotify.Get();
            BlockingCollection<string[]> received = new BlockingCollection<string[]>();
            ipc.Notify += (message, a) => received.Add(new[] { message }.Concat(a).ToArray());
            Assert.True(IPCNotify.Send(MainWindow.NOTIFY_SEND, files));
            Assert.True(IPCNotify.Send(MainWindow.NOTIFY_SHOW_WINDOW));
            Thread.Sleep(500);
            Assert.Equal(0, received.Count);

            ipc.DeliverPendingMessages();
            string[] m;
            Assert.True(received.TryTake(out m, 5000));
            Assert.Equal(new[] { "Send", "c", "d", "e" }, m);
            Assert.True(received.TryTake(out m, 5000));
            Assert.Equal(new[] { "ShowWindow" }, m);

            // After delivery, a later message is raised as it arrives.
            Assert.True(IPCNotify.Send(MainWindow.NOTIFY_SEND, "f"));
            Assert.True(received.TryTake(out m, 5000));
            Assert.Equal(new[] { "Send", "f" }, m);
        }
    }
}
