/*
 * Declares callback signatures for close notices and notify messages with variable string
 * arguments, and IPCNotify, which carries such messages from a second start of the program to the
 * running one over TCP on 127.0.0.1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using log4net;

namespace BRINONOR
{
    internal delegate void CloseNotifyDelegate();

    internal delegate void IPCNotifyDelegate(string message, params string[] args);

    /// <summary>
    /// Receives messages from other starts of the program: one connection per message, carrying
    /// UTF-8 lines, the message name first and then its arguments. Messages are held until
    /// DeliverPendingMessages; after that Notify is raised at once, on the listening thread.
    /// </summary>
    internal class IPCNotify
    {
        private static readonly ILog logger = LogManager.GetLogger("IPCNotify");

        internal const int PORT = 47613;

        private static IPCNotify instance;

        internal event IPCNotifyDelegate Notify;

        private TcpListener listener;
        private List<string[]> pendingMessages = new List<string[]>();
        private bool deliver;
        private bool stopped;

        private IPCNotify()
        {
            listener = new TcpListener(IPAddress.Loopback, PORT);
            try
            {
                listener.Start();
            }
            catch (SocketException e)
            {
                logger.Error("IPCNotify: cannot listen on port " + PORT, e);
                return;
            }
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// The first call starts listening.
        /// </summary>
        internal static IPCNotify Get()
        {
            if (instance == null)
            {
                instance = new IPCNotify();
            }
            return instance;
        }

        /// <summary>
        /// Hands a message to the running program; false when none listens.
        /// </summary>
        internal static bool Send(string message, params string[] args)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, PORT);
                    StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false));
                    writer.WriteLine(message);
                    foreach (string arg in args)
                    {
                        writer.WriteLine(arg);
                    }
                    writer.Flush();
                }
                return true;
            }
            catch (SocketException e)
            {
                logger.Warn("Send: exception is occurred", e);
                return false;
            }
        }

        internal void Stop()
        {
            stopped = true;
            listener.Stop();
        }

        /// <summary>
        /// Raises Notify for the held messages, and for every later one as it arrives.
        /// </summary>
        internal void DeliverPendingMessages()
        {
            List<string[]> messages;
            lock (pendingMessages)
            {
                deliver = true;
                messages = new List<string[]>(pendingMessages);
                pendingMessages.Clear();
            }
            foreach (string[] message in messages)
            {
                FireNotify(message);
            }
        }

        private void Run()
        {
            while (!stopped)
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                        List<string> lines = new List<string>();
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            lines.Add(line);
                        }
                        if (lines.Count > 0)
                        {
                            Receive(lines.ToArray());
                        }
                    }
                }
                catch (Exception e)
                {
                    if (!stopped)
                    {
                        logger.Warn("Run: exception is occurred", e);
                    }
                }
            }
        }

        private void Receive(string[] message)
        {
            lock (pendingMessages)
            {
                if (!deliver)
                {
                    pendingMessages.Add(message);
                    return;
                }
            }
            FireNotify(message);
        }

        private void FireNotify(string[] message)
        {
            string[] args = new string[message.Length - 1];
            Array.Copy(message, 1, args, 0, args.Length);
            if (Notify != null)
            {
                Notify(message[0], args);
            }
        }
    }
}
