using System;
using System.Collections.Generic;
using System.Net;

namespace CALSARIX.Security
{
    class SessionManager
    {
        private Dictionary<int, Session> sessionIds = new Dictionary<int, Session>();
        private Dictionary<string, Session> sessionPeerNames = new Dictionary<string, Session>();
        private List<Session> sessions = new List<Session>();

        private int sessionId = 0;

        internal Session SessionOpen(Peer peer, IPEndPoint socketAddress)
        {
            if (GetSession(peer.Name) != null)
            {
                throw new InvalidOperationException("Session is already open for peer " + peer.Name);
            }
            int id = sessionId;

            sessionId++;

            byte[] key = Crypto.GenerateKey();
            Session session = new Session(key, id, Crypto.GenerateToken(), peer, socketAddress);
            DoAddSession(session);
            return session;
        }

        internal void SessionClose(Session session)
        {
            sessions.Remove(session);
            sessionIds.Remove(session.Id);
            sessionPeerNames.Remove(session.Peer.Name);
        }

        internal void AddSession(Session session)
        {
            DoAddSession(session);
        }
        
        private void DoAddSession(Session session)
        {
            sessions.Add(session);
            sessionIds[session.Id] = session;
            sessionPeerNames[session.Peer.Name] = session;
        }

        internal Session GetSession(int id)
        {
            if (!sessionIds.ContainsKey(id))
            {
                return null;
            }
            return sessionIds[id];
        }

        internal Session GetSession(IPAddress address)
        {
            foreach (Session session in sessions)
            {
                if (session.Address.Equals(address))
                {
                    return session;
                }
            }
            return null;
        }

        internal Session GetSession(string peerName)
        {
            if (!sessionPeerNames.ContainsKey(peerName))
            {
                return null;
            }
            return sessionPeerNames[peerName];
        }

        internal Session[] GetSessions()
        {
            return sessions.ToArray();
        }

        internal void ClosePeerSession(string peerName)
        {
            if (!sessionPeerNames.ContainsKey(peerName))
            {
                return;
            }
            Session session = sessionPeerNames[peerName];
            sessions.Remove(session);
            sessionIds.Remove(session.Id);
            sessionPeerNames.Remove(peerName);
        }

        internal Service FindServiceByToken(string serviceToken)
        {
            foreach (Session session in GetSessions())
            {
                foreach (Service service in session.GetServices())
                {
                    if (service.Token.Equals(serviceToken))
                    {
                        return service;
                    }
                }
            }
            return null;
        }
    }
}
