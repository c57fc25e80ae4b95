// Outside code: a small working replacement of a customised BouncyCastle TLS API,
// handing the work to Portable.BouncyCastle (Org.BouncyCastle.Crypto.Tls).

using Org.BouncyCastle.Utilities;

namespace Org.BouncyCastle.Crypto.Tls
{
    /// <summary>A PSK TLS server accepting one cipher suite; the client's identity
    /// goes to the identity object's NotifyIdentityHint, then its GetPSK gives the key.</summary>
    public class PSKTlsServer : PskTlsServer
    {
        private int cipherSuite;

        public PSKTlsServer(TlsPSKIdentity identity)
            : base(new PskIdentityManager(identity))
        {
        }

        public void SetCipherSuite(int cipherSuite)
        {
            this.cipherSuite = cipherSuite;
        }

        protected override int[] GetCipherSuites()
        {
            return new int[] { cipherSuite };
        }

        private class PskIdentityManager : TlsPskIdentityManager
        {
            private TlsPSKIdentity identity;

            internal PskIdentityManager(TlsPSKIdentity identity)
            {
                this.identity = identity;
            }

            public byte[] GetHint()
            {
                return null;
            }

            // BouncyCastle wipes the key it is given: hand it a copy
            public byte[] GetPsk(byte[] clientIdentity)
            {
                identity.NotifyIdentityHint(clientIdentity);
                return Arrays.Clone(identity.GetPSK());
            }
        }
    }
}
