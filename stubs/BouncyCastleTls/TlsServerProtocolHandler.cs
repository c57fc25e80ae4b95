// Outside code: a small working replacement of a customised BouncyCastle TLS API,
// handing the work to Portable.BouncyCastle (Org.BouncyCastle.Crypto.Tls).

using System.IO;

using Org.BouncyCastle.Security;

namespace Org.BouncyCastle.Crypto.Tls
{
    /// <summary>The server end of a TLS connection over a stream.</summary>
    public class TlsServerProtocolHandler
    {
        private TlsServerProtocol protocol;

        public TlsServerProtocolHandler(Stream stream, SecureRandom secureRandom)
        {
            protocol = new TlsServerProtocol(stream, secureRandom);
        }

        /// <summary>Runs the handshake.</summary>
        public void Accept(TlsServer tlsServer)
        {
            protocol.Accept(tlsServer);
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
