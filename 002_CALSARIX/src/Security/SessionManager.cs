/*
 * Keeps open sessions in a list plus two dictionaries indexed by session id and by peer name. The
 * add and remove methods shown update all three collections so lookups agree. SessionOpen refuses
 * a second session for the same peer name, takes the next id from a counter, and builds the
 * session with a newly generated key and token. Lookups by id and peer name use the dictionaries.
 * Lookups by IP address and by service token scan the list in insertion order and return the first
 * match.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace CALSARIX.Security
{
    class SessionManager
    {
        private Dictionary<int, Session> sessionsById = new Dictionary<int, Session>();
        private Dictionary<string, Session> sessionsByPeerName = new Dictionary<string, Session>();
        private List<Session> sessions = new List<Session>();

        /// <summary>
        /// Ids increase from 0 and are not reused after a close; opening, closing and reopening a
        /// session gives ids 0 then 1.
        /// </summary>
        private int nextSessionId = 0;

        internal Session SessionOpen(Peer peer, IPEndPoint socketAddress)
        {
            if (GetSession(peer.Name) != null)
            {
                throw new InvalidOperationException("Session is already open for peer " + peer.Name);
            }
            int id = nextSessionId;

            nextSessionId++;

            byte[] key = Crypto.GenerateKey();
            Session session = new Session(key, id, Crypto.GenerateToken(), peer, socketAddress);
            DoAddSession(session);
            return session;
        }

        internal void SessionClose(Session session)
        {
            sessions.Remove(session);
            sessionsById.Remove(session.Id);
            sessionsByPeerName.Remove(session.Peer.Name);
        }

        /// <summary>
        /// Adds a session built elsewhere without the peer-name check that SessionOpen performs;
        /// the dictionary entries for its id and peer name are overwritten.
        /// </summary>
        internal void AddSession(Session session)
        {
            DoAddSession(session);
        }
        
        private void DoAddSession(Session session)
        {
            sessions.Add(session);
            sessionsById[session.Id] = session;
            sessionsByPeerName[session.Peer.Name] = session;
        }

        internal Session GetSession(int id)
        {
            if (!sessionsById.ContainsKey(id))
            {
                return null;
            }
            return sessionsById[id];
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
            if (!sessionsByPeerName.ContainsKey(peerName))
            {
                return null;
            }
            return sessionsByPeerName[peerName];
        }

        /// <summary>
        /// Returns a copy, so callers can iterate it without being affected by later adds or
        /// removes.
        /// </summary>
        internal Session[] GetSessions()
        {
            return sessions.ToArray();
        }

        /// <summary>
        /// Does nothing if the peer has no session; otherwise removes that session from all three
        /// collections, as SessionClose does.
        /// </summary>
        internal void ClosePeerSession(string peerName)
        {
            if (!sessionsByPeerName.ContainsKey(peerName))
            {
                return;
            }
            Session session = sessionsByPeerName[peerName];
            sessions.Remove(session);
            sessionsById.Remove(session.Id);
            sessionsByPeerName.Remove(peerName);
        }

        /// <summary>
        /// Checks every session's services in order and returns the first whose token matches, or
        /// null if none does.
        /// </summary>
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
