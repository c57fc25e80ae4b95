/*
 * Produces plain TCP connections for the socket-filter abstraction. DefaultSocketFilter either
 * dials out over IPv4 or wraps a socket that has already been accepted. In both cases it returns a
 * DefaultSocketConnection that pairs the socket with a NetworkStream over it. The connection
 * exposes that stream and maps SoTimeout to the socket's receive timeout. It offers two ways to
 * end: Close releases both objects, while Disconnect flushes and disconnects, swallowing errors,
 * then drops its references.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace CALSARIX
{
    internal class DefaultSocketConnection : ISocketConnection
    {
        private Socket socket;
        private NetworkStream stream;

        internal DefaultSocketConnection(Socket socket, NetworkStream stream)
        {
            this.socket = socket;
            this.stream = stream;
        }

        public void Close()
        {
            Utils.SafeClose(stream);
            Utils.SafeClose(socket);
        }

        public Stream Stream
        {
            get
            {
                return stream;
            }
        }

        public int SoTimeout
        {
            get
            {
                return socket.ReceiveTimeout;
            }
            set
            {
                socket.ReceiveTimeout = value;
            }
        }

        public void Shutdown(SocketShutdown socketShutdown)
        {
            socket.Shutdown(socketShutdown);
        }

        /// <summary>
        /// Both fields are cleared once used, so a repeated call returns at the first check.
        /// </summary>
        public void Disconnect()
        {
            if (socket == null)
            {
                return;
            }

            try
            {
                if (Stream != null)
                {
                    Stream.Flush();
                }
            }
            catch (Exception)
            {
                // Ignore
            }
            stream = null;

            try
            {
                // Passing false tells the socket it will not be reused after the disconnect.
                socket.Disconnect(false);
            }
            catch (Exception)
            {
                // Ignore
            }
            socket = null;
        }
    }

    public class DefaultSocketFilter : ISocketFilter
    {
        public ISocketConnection Connect(string host, int port)
        {
            // InterNetwork limits outgoing connections to IPv4. Connect resolves the host name and
            // blocks until it is connected or throws.
            Socket socket = new Socket(AddressFamily.InterNetwork,
                SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(host, port);
            return new DefaultSocketConnection(socket, new NetworkStream(socket));
        }

        public ISocketConnection Accept(Socket clientSocket)
        {
            return new DefaultSocketConnection(clientSocket, new NetworkStream(clientSocket));
        }
    }
}
