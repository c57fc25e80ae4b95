/*
 * Builds TLS-PSK service connections on BouncyCastle. On the client side,
 * TlsClientServiceSocketFilter.Connect creates a TlsClientServiceSocketConnection, which opens an
 * IPv4 TCP socket and completes the handshake inside its constructor, using a ServicePSKIdentity
 * built from the service's key and token bytes. On the server side,
 * TlsServerServiceSocketFilter.Accept wraps an accepted socket in a
 * TlsServerServiceSocketConnection. Its ServerServicePSKIdentity resolves the service from the
 * token it receives, checks the expected service id, and registers the connection with LocalPeer;
 * Close unregisters it. The encryptTraffic flag chooses between the two TlsSocketProvider suites,
 * and each filter throws InvalidOperationException for the direction it does not serve.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;

using log4net;

using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Security;

using CALSARIX.Security;

namespace CALSARIX.Security
{
    /// <summary>
    /// Hands back the key and identity bytes exactly as given. Both hint callbacks do nothing, so a
    /// hint, or the lack of one, never affects the handshake.
    /// </summary>
    class ServicePSKIdentity : TlsPSKIdentity
    {
        private byte[] psk;
        private byte[] pskIdentity;

        internal ServicePSKIdentity(byte[] psk, byte[] pskIdentity)
        {
            this.psk = psk;
            this.pskIdentity = pskIdentity;
        }

        /// <summary>
        /// The token is turned into bytes with Crypto.TokenToBytes, the same conversion the server
        /// side reverses with TokenFromBytes.
        /// </summary>
        public ServicePSKIdentity(Service service)
            : this(service.Key, Crypto.TokenToBytes(service.Token))
        {
        }

        public byte[] GetPSK()
        {
            return psk;
        }

        public byte[] GetPSKIdentity()
        {
            return pskIdentity;
        }

        public void NotifyIdentityHint(byte[] psk_identity_hint)
        {
        }

        public void SkipIdentityHint()
        {
        }
    }

    /// <summary>
    /// Starts with no service. GetPSK and GetPSKIdentity throw TlsException until
    /// NotifyIdentityHint has resolved one, so that callback must come first in the handshake.
    /// </summary>
    class ServerServicePSKIdentity : TlsPSKIdentity
    {
        private LocalPeer localPeer;
        private string serviceId;
        private Socket clientSocket;

        private Service service;

        internal ServerServicePSKIdentity(LocalPeer localPeer, string serviceId, Socket clientSocket)
        {
            this.localPeer = localPeer;
            this.serviceId = serviceId;
            this.clientSocket = clientSocket;
        }

        public byte[] GetPSK()
        {
            if (service == null)
            {
                throw new TlsException("Service identity didn't received");
            }
            return service.Key;
        }

        public byte[] GetPSKIdentity()
        {
            if (service == null)
            {
                throw new TlsException("Service identity didn't received");
            }
            return Crypto.TokenToBytes(service.Token);
        }

        /// <summary>
        /// Decodes the received bytes as a service token and looks the service up. An unknown token
        /// or a service with another id throws TlsException and aborts the handshake. The
        /// connection is registered under the client's remote endpoint only after both checks pass.
        /// </summary>
        public void NotifyIdentityHint(byte[] psk_identity_hint)
        {
            string token = Crypto.TokenFromBytes(psk_identity_hint);
            service = localPeer.FindServiceByToken(token);
            if (service == null)
            {
                throw new TlsException("No service for token is found: " + token);
            }

            if (!service.Id.Equals(serviceId))
            {
                throw new TlsException("Service has different id. Expected "
                    + serviceId + ", but was " + service.Id);
            }

            localPeer.AddServiceConnection(service, clientSocket.RemoteEndPoint as IPEndPoint);
        }

        /// <summary>
        /// An empty identity is refused outright, since the key depends on knowing which service is
        /// addressed.
        /// </summary>
        public void SkipIdentityHint()
        {
            throw new TlsException("Client must identify himself");
        }

        internal Service Service
        {
            get
            {
                return service;
            }
        }
    }

    class TlsClientServiceSocketConnection : ISocketConnection
    {
        private Socket socket;
        private PSKTlsClient tlsClient;
        private TlsClientProtocolHandler clientProtocolHandler;

        /// <summary>
        /// Blocks through the TCP connect and the whole TLS handshake, so a returned instance is
        /// already secured, and any failure surfaces as an exception from the constructor.
        /// </summary>
        internal TlsClientServiceSocketConnection(Service service, bool encryptTraffic, string host, int port) 
        {
            ServicePSKIdentity pskIdentity = new ServicePSKIdentity(service.Key, Crypto.TokenToBytes(service.Token));

            tlsClient = new PSKTlsClient(pskIdentity);
            tlsClient.SetCipherSuite(encryptTraffic ? TlsSocketProvider.ENCRYPT_CIPHER_SUITE : TlsSocketProvider.MAC_CIPHER_SUITE);

            socket = new Socket(AddressFamily.InterNetwork,
                SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(host, port);

            clientProtocolHandler = new TlsClientProtocolHandler(new NetworkStream(socket));
            clientProtocolHandler.Connect(tlsClient);
        }

        /// <summary>
        /// Errors from closing the TLS handler are swallowed so the socket is still closed.
        /// </summary>
        public void Close()
        {
            try
            {
                clientProtocolHandler.Close();
            }
            catch (System.Exception)
            {
                // Ignore
            }

            Utils.SafeClose(socket);
        }

        public Stream Stream
        {
            get
            {
                return clientProtocolHandler.Stream;
            }
        }

        /// <summary>
        /// The timeout is set on the underlying socket, so it limits blocking reads made through
        /// the TLS stream as well.
        /// </summary>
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

        /// <summary>
        /// Shutdown and Disconnect do nothing here; only Close releases the connection.
        /// </summary>
        public void Shutdown(SocketShutdown socketShutdown)
        {
        }

        public void Disconnect()
        {
        }
    }

    class TlsClientServiceSocketFilter : ISocketFilter
    {
        private Service service;
        private bool encryptTraffic;

        internal TlsClientServiceSocketFilter(Service service, bool encryptTraffic)
        {
            this.service = service;
            this.encryptTraffic = encryptTraffic;
        }

        public ISocketConnection Connect(string host, int port)
        {
            return new TlsClientServiceSocketConnection(service, encryptTraffic, host, port);
        }

        public ISocketConnection Accept(Socket clientSocket)
        {
            throw new System.InvalidOperationException();
        }
    }

    class TlsServerServiceSocketConnection : ISocketConnection
    {
        private LocalPeer localPeer;
        private Socket clientSocket;
        private ServerServicePSKIdentity pskIdentity;

        private PSKTlsServer tlsServer;
        private TlsServerProtocolHandler serverProtocolHandler;

        private int soTimeout;

        /// <summary>
        /// Accept on the handler blocks until the handshake, including the service lookup, has
        /// finished. Each connection gets its own SecureRandom.
        /// </summary>
        public TlsServerServiceSocketConnection(LocalPeer localPeer, string serviceId, Socket clientSocket, bool encryptTraffic)
        {
            this.localPeer = localPeer;
            this.clientSocket = clientSocket;
            this.pskIdentity = new ServerServicePSKIdentity(localPeer, serviceId, clientSocket);
            tlsServer = new PSKTlsServer(pskIdentity);

            tlsServer.SetCipherSuite(encryptTraffic ? TlsSocketProvider.ENCRYPT_CIPHER_SUITE : TlsSocketProvider.MAC_CIPHER_SUITE);

            SecureRandom secureRandom = new SecureRandom();

            serverProtocolHandler = new TlsServerProtocolHandler(new NetworkStream(clientSocket), secureRandom);
            serverProtocolHandler.Accept(tlsServer);
        }

        /// <summary>
        /// Unregisters only when a service was resolved, matching the registration in
        /// NotifyIdentityHint. This happens before the socket is closed, because RemoteEndPoint,
        /// the key used for removal, cannot be read from a closed socket.
        /// </summary>
        public void Close()
        {
            if (pskIdentity.Service != null)
            {
                localPeer.RemoveServiceConnection(clientSocket.RemoteEndPoint as IPEndPoint);
            }
            serverProtocolHandler.Close();
            clientSocket.Close();
        }

        public Stream Stream
        {
            get
            {
                return serverProtocolHandler.Stream;
            }
        }

        public void Shutdown(SocketShutdown socketShutdown)
        {
        }

        public void Disconnect()
        {
        }

        public int SoTimeout
        {
            get
            {
                return soTimeout;
            }
            set
            {
                soTimeout = value;
            }
        }
    }

    class TlsServerServiceSocketFilter : ISocketFilter
    {
        private LocalPeer localPeer;
        private string serviceId;
        private bool encryptTraffic;

        internal TlsServerServiceSocketFilter(LocalPeer localPeer, string serviceId, bool encryptTraffic)
        {
            this.localPeer = localPeer;
            this.serviceId = serviceId;
            this.encryptTraffic = encryptTraffic;
        }

        public ISocketConnection Connect(string host, int port)
        {
            throw new System.InvalidOperationException();
        }

        public ISocketConnection Accept(Socket clientSocket)
        {
            return new TlsServerServiceSocketConnection(localPeer, serviceId, clientSocket, encryptTraffic);
        }
    }

    internal class TlsSocketProvider
    {
        /// <summary>
        /// The MAC suite uses a NULL cipher: records are integrity-protected with SHA-256 but sent
        /// unencrypted. The other suite encrypts with AES-256-CBC.
        /// </summary>
        internal const int ENCRYPT_CIPHER_SUITE = CipherSuite.TLS_PSK_WITH_AES_256_CBC_SHA;
        internal const int MAC_CIPHER_SUITE = CipherSuite.TLS_PSK_WITH_NULL_SHA256;
    }
}
