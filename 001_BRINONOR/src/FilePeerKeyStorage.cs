/*
 * Keeps paired peers as an XML file of peer elements, each holding a name, a key and a
 * session-opening token. The in-memory dictionary, keyed by peer name, is the shared state, and
 * each method that reads or changes it holds its lock. LoadPeers replaces the dictionary with the
 * file's contents. StorePeer and RemovePeer change the dictionary and then rewrite the whole file
 * from it. LoadPeers should therefore run first: a StorePeer before it rewrites the file with only
 * the peers stored since.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CALSARIX.Security;

namespace BRINONOR
{
    /// <summary>
    /// Keeps the paired peers in an XML file; each change is written at once.
    /// </summary>
    class FilePeerKeyStorage : IPeerKeyStorage
    {
        private const String PEERS = "peers";
        private const String PEER = "peer";
        private const String NAME = "name";
        private const String KEY = "key";
        private const String TOKEN = "token";

        private String path;

        private Dictionary<String, Peer> peers = new Dictionary<String, Peer>();

        public FilePeerKeyStorage(String path)
        {
            this.path = path;
        }

        public Peer[] LoadPeers()
        {
            lock (peers)
            {
                // Cleared first so that peers no longer in the file are dropped; with no file at
                // all, the result is an empty array.
                peers.Clear();
                if (System.IO.File.Exists(path))
                {
                    var doc = new XmlDocument();
                    doc.Load(path);
                    foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    {
                        if (!node.Name.Equals(PEER))
                            continue;
                        Peer peer = new Peer(XMLUtils.LoadValue(node, NAME),
                            Crypto.KeyFromString(XMLUtils.LoadValue(node, KEY)),
                            XMLUtils.LoadValue(node, TOKEN));
                        // When two entries share a name, the later one wins.
                        peers[peer.Name] = peer;
                    }
                }
                return new List<Peer>(peers.Values).ToArray();
            }
        }

        public void StorePeer(Peer peer)
        {
            lock (peers)
            {
                peers[peer.Name] = peer;
                // Save runs under the same lock, so the file written always matches the dictionary
                // at that moment.
                Save();
            }
        }

        public void RemovePeer(Peer peer)
        {
            lock (peers)
            {
                peers.Remove(peer.Name);
                Save();
            }
        }

        public void Close()
        {
        }

        private void Save()
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\""));
            XmlElement root = doc.CreateElement(PEERS);
            doc.AppendChild(root);
            foreach (Peer peer in peers.Values)
            {
                XmlElement peerNode = doc.CreateElement(PEER);
                XMLUtils.SaveValue(doc, peerNode, NAME, peer.Name);
                XMLUtils.SaveValue(doc, peerNode, KEY, Crypto.KeyToString(peer.Key));
                XMLUtils.SaveValue(doc, peerNode, TOKEN, peer.SessionOpeningToken);
                root.AppendChild(peerNode);
            }
            // Overwrites the previous file completely; no other peer data is kept in it.
            doc.Save(path);
        }
    }
}
