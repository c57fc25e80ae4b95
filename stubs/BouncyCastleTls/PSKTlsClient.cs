// Outside code: a small working replacement of a customised BouncyCastle TLS API,
// handing the work to Portable.BouncyCastle (Org.BouncyCastle.Crypto.Tls).

using Org.BouncyCastle.Utilities;

namespace Org.BouncyCastle.Crypto.Tls
{
    /// <summary>A PSK TLS client offering one cipher suite.</summary>
    public class PSKTlsClient : PskTlsClient
    {
        private int cipherSuite;

        public PSKTlsClient(TlsPSKIdentity identity)
            : base(new PskIdentity(identity))
        {
        }

        public void SetCipherSuite(int cipherSuite)
        {
            this.cipherSuite = cipherSuite;
        }

        public override int[] GetCipherSuites()
        {
            return new int[] { cipherSuite };
        }

        private class PskIdentity : TlsPskIdentity
        {
            private TlsPSKIdentity identity;

            internal PskIdentity(TlsPSKIdentity identity)
            {
                this.identity = identity;
            }

            public void SkipIdentityHint()
            {
                identity.SkipIdentityHint();
            }

            public void NotifyIdentityHint(byte[] psk_identity_hint)
            {
                identity.NotifyIdentityHint(psk_identity_hint);
            }

            public byte[] GetPskIdentity()
            {
                return identity.GetPSKIdentity();
            }

            // BouncyCastle wipes the key it is given: hand it a copy
            public byte[] GetPsk()
            {
                return Arrays.Clone(identity.GetPSK());
            }
        }
    }
}
