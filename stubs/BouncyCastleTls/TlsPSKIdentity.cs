// Outside code: a small working replacement of a customised BouncyCastle TLS API,
// handing the work to Portable.BouncyCastle (Org.BouncyCastle.Crypto.Tls).

namespace Org.BouncyCastle.Crypto.Tls
{
    /// <summary>A pre-shared key and the identity that names it.
    /// On a server, NotifyIdentityHint receives the client's identity.</summary>
    public interface TlsPSKIdentity
    {
        byte[] GetPSK();

        byte[] GetPSKIdentity();

        void NotifyIdentityHint(byte[] psk_identity_hint);

        void SkipIdentityHint();
    }
}
