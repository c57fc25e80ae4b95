// Outside code: a small working replacement of a customised BouncyCastle TLS API,
// handing the work to Portable.BouncyCastle (Org.BouncyCastle.Crypto.Tls).

using System.IO;

using Org.BouncyCastle.Security;

namespace Org.BouncyCastle.Crypto.Tls
{
    /// <summary>The client end of a TLS connection over a stream.</summary>
    public class TlsClientProtocolHandler
    {
        private TlsClientProtocol protocol;

        public TlsClientProtocolHandler(Stream stream)
        {
            protocol = new TlsClientProtocol(stream, new SecureRandom());
        }

        /// <summary>Runs the handshake.</summary>
        public void Connect(TlsClient tlsClient)
        {
            protocol.Connect(tlsClient);
        }

        /// <summary>The application data stream.</summary>
        public Stream Stream
        {
            get
            {
                return protocol.Stream;
            }
        }

        public void Close()
        {
            protocol.Close();
        }
    }
}
