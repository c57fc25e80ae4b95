namespace CALSARIX.Security
{
    /// <summary>
    /// A remote peer: its name, and once paired, the shared key and the session opening token.
    /// </summary>
    public class Peer
    {
        public Peer(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// A paired (confirmed) peer, as loaded from or stored in the peer key storage.
        /// </summary>
        public Peer(string name, byte[] key, string sessionOpeningToken)
        {
            this.Name = name;
            this.Key = key;
            this.SessionOpeningToken = sessionOpeningToken;
            this.PairingConfirmed = true;
        }

        /// <summary>
        /// A peer whose pairing the other side has still to confirm.
        /// </summary>
        public static Peer NewUnconfirmedPeer(string name, byte[] key, string sessionOpeningToken)
        {
            Peer peer = new Peer(name, key, sessionOpeningToken);
            peer.PairingConfirmed = false;
            return peer;
        }

        public string Name { get; private set; }

        public byte[] Key { get; private set; }

        public string SessionOpeningToken { get; private set; }

        public bool PairingConfirmed { get; set; }

        public override string ToString()
        {
            return "Peer [name=" + Name + ", pairingConfirmed=" + PairingConfirmed + "]";
        }
    }
}
