/*
 * Receives security protocol requests that arrive as string key/value parameters and routes each
 * to a handler chosen by its SecurityRequestType. Each handler returns a SecurityResponse. A
 * derived transport must call CreatePacketHandlers before HandlePacket; until then every type is
 * unregistered and HandlePacket returns null. Every handler shares the same ITransportCallback,
 * which supplies peers, sessions and services and makes the accept/deny decisions. The protocol
 * runs in stages: Pair and PairConfirm set up a peer key and a session opening token, and
 * SessionOpen proves knowledge of that token to obtain a session. Session-bound requests are
 * decrypted and checked against the session key, token and hash, and ServiceRequest packets are
 * authenticated by a service token and key.
 */
using System;
using System.Collections.Generic;
using System.Net;
using log4net;

namespace CALSARIX.Security.Protocol
{
    public abstract class HTTPTransportBase
    {
        /// <summary>
        /// Parameter names looked up in the parms dictionary that each handler receives; lookups
        /// are case-sensitive dictionary accesses.
        /// </summary>
        protected const string Type = "Type";
        protected const string Data = "Data";
        protected const string SessionId = "SessionId";
        protected const string ServiceId = "ServiceId";
        protected const string ServiceToken = "ServiceToken";

        private ITransportCallback transportCallback;
        /// <summary>
        /// Holds one handler per request type and is filled by CreatePacketHandlers; a second call
        /// overwrites the entries rather than adding duplicates.
        /// </summary>
        private Dictionary<SecurityRequestType, PacketHandler> packetHandlers = new Dictionary<SecurityRequestType, PacketHandler>();

        /// <summary>
        /// Handles one concrete ServiceRequest subtype; ServicePacketHandler picks the instance by
        /// the request's runtime type.
        /// </summary>
        private interface ServiceRequestHandler
        {
            ServiceResponse Handle(Service service, ServiceRequest serviceRequest);
        }

        /// <summary>
        /// Base for all packet handlers; it only keeps the shared callback that subclasses use to
        /// reach peers, sessions and services.
        /// </summary>
        private abstract class PacketHandler
        {
            protected ITransportCallback transportCallback;

            public abstract SecurityResponse Handle(Dictionary<string, string> parms, IPEndPoint socketAddress);

            public PacketHandler(ITransportCallback transportCallback)
            {
                this.transportCallback = transportCallback;
            }
        }

        /// <summary>
        /// Implements the checks that every session-bound request shares. Handle validates the
        /// packet and calls doHandle only after the session lookup, token comparison and hash
        /// comparison all pass.
        /// </summary>
        private abstract class SessionPacketHandler
            : PacketHandler
        {
            public override SecurityResponse Handle(Dictionary<string, string> parms, IPEndPoint socketAddress)
            {
                log.Debug("SessionPacketHandler: " + socketAddress);

                // SessionId, Type and Data are mandatory; ServiceId is optional here and read
                // below only when present.
                if (!parms.ContainsKey(SessionId) ||
                    !parms.ContainsKey(Type) ||
                    !parms.ContainsKey(Data))
                {
                    log.Warn("SessionPacketHandler: missing mandatory fields");
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                string sSessionId = parms[SessionId];
                // A non-numeric or out-of-range SessionId makes Convert.ToInt32 throw; it is not
                // caught here, so the exception leaves Handle and HandlePacket.
                int sessionId = Convert.ToInt32(sSessionId);

                Session session = transportCallback.GetSession(sessionId);
                if (session == null)
                {
                    log.Warn("SessionPacketHandler: session is not found");
                    // Unlike the other error returns in this method, this one carries
                    // "SessionNotFound" as response data.
                    return new SecurityResponse(SecurityResponseResult.Error, "SessionNotFound");
                }

                string type = parms[Type];
                string data = parms[Data];
                string serviceId = null;
                if (parms.ContainsKey(ServiceId))
                {
                    serviceId = parms[ServiceId];
                }

                // Decrypt data
                SessionPacketPayload payload = SessionPacketPayload.Decrypt(session.Key, data);

                // Verify session token
                if (!payload.Token.Equals(session.Token))
                {
                    log.Warn("SessionPacketHandler: session token mismatch");
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                // The hash covers the unencrypted Type, session id and optional ServiceId fields
                // along with both payload parts. Changing any of those outer fields therefore
                // makes this comparison fail.
                string hash = SessionPacketPayload.CalculateHash(type, sessionId, serviceId, payload.PlaintextData, payload.ProtectedData);

                if (!payload.getHash().Equals(hash))
                {
                    log.Warn("SessionPacketHandler: message hash mismatch");
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                // Reached only when the session exists, the token matches and the hash matches.
                return doHandle(session, payload, parms);
            }

            protected abstract SecurityResponse doHandle(Session session, SessionPacketPayload payload, Dictionary<string, string> parms);

            public SessionPacketHandler(ITransportCallback transportCallback)
                : base(transportCallback)
            {
            }
        }

        /// <summary>
        /// Answers a name query: Data must equal the local peer's name, and the reply is the
        /// formatted local peer description. Any other name gets Denied.
        /// </summary>
        private class InfoPacketHandler :
            PacketHandler
        {
            public override SecurityResponse Handle(Dictionary<string, string> parms, IPEndPoint socketAddress)
            {
                if (!parms.ContainsKey(Data))
                {
                    log.Warn("InfoPacketHandler: missing Data field");
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                string peerName = parms[Data];
                if (!peerName.Equals(transportCallback.GetLocalPeerDescription().Name))
                {
                    log.Debug("InfoPacketHandler: different peer is requested " + peerName);
                    return new SecurityResponse(SecurityResponseResult.Denied);
                }

                log.Debug("InfoPacketHandler: sending peer description");
                return new SecurityResponse(SecurityResponseResult.Succeeded, transportCallback.GetLocalPeerDescription().Format());
            }

            public InfoPacketHandler(ITransportCallback transportCallback)
                : base(transportCallback)
            {
            }
        }

        /// <summary>
        /// Handles a pairing request whose Data is "name:port" on its first CRLF line. At least one
        /// more non-empty line is required, but only the first line is read. For example,
        /// "alpha:5000\r\nx" gives peer alpha on port 5000. On success the reply is the peer key
        /// and token, encrypted with a key derived from the pair password.
        /// </summary>
        private class PairPacketHandler :
            PacketHandler
        {
            public override SecurityResponse Handle(Dictionary<string, string> parms, IPEndPoint socketAddress)
            {
                if (!parms.ContainsKey(Data))
                {
                    log.Error("PairPacketHandler: missing Data field");
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                string data = parms[Data];
                string[] items = data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                if (items.Length < 2)
                {
                    log.Error("PairPacketHandler: invalid Data field " + data);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                if (!items[0].Contains(":"))
                {
                    log.Error("PairPacketHandler: invalid Data field " + data);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                // A name that itself contains a colon yields more than two parts and is rejected.
                string[] parts = items[0].Split(':');
                if (parts.Length != 2)
                {
                    log.Error("PairPacketHandler: invalid Data field " + data);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                string peerName = parts[0];

                ushort peerPort = 0;
                try
                {
                    // Convert.ToUInt16 limits the port to 0..65535; "70000" raises
                    // OverflowException and "abc" raises FormatException, and both become Error.
                    peerPort = Convert.ToUInt16(parts[1]);
                }
                catch (FormatException)
                {
                    log.Warn("PairPacketHandler: invalid port " + parts[1]);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }
                catch (OverflowException)
                {
                    log.Warn("PairPacketHandler: invalid port " + parts[1]);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                if (transportCallback.GetLocalPeerDescription().Name.Equals(peerName))
                {
                    log.Warn("PairPacketHandler: requester peer has the same name as this peer " + peerName);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                Peer peer = transportCallback.GetPeer(peerName);
                // A peer whose pairing is already confirmed gets Succeeded with "AlreadyPaired"
                // and no key material, so its existing key is not resent.
                if (peer != null && peer.PairingConfirmed)
                {
                    log.Warn("PairPacketHandler: requester peer is already paired " + peerName);
                    return new SecurityResponse(SecurityResponseResult.Succeeded, "AlreadyPaired");
                }

                // The address comes from the actual socket and only the port comes from the
                // request.
                IPEndPoint peerHost = new IPEndPoint(socketAddress.Address, peerPort);

                RequestAnswer answer = transportCallback.AcceptPairing(peerName, peerHost);
                if (answer == RequestAnswer.Deny)
                {
                    log.Debug("PairPacketHandler: pairing denied " + peerName);
                    return new SecurityResponse(SecurityResponseResult.Denied);
                }

                string peerPassword = transportCallback.GetPeerPairPassword(peerName);
                // Key material is sent only when a password is known and the answer is Allow. A
                // missing password, or an answer that is neither Deny nor Allow, falls through to
                // Pending.
                if (peerPassword != null && answer == RequestAnswer.Allow)
                {
                    // The reply is encrypted with a key derived from the pair password, so only a
                    // requester holding the same password can read the peer key and token.
                    byte[] key = Crypto.GenerateKey(peerPassword);

                    byte[] peerKey = null;
                    string token = null;

                    // A new peer gets a fresh key and token and is registered as unconfirmed. An
                    // existing unconfirmed peer reuses its stored values, so a repeated Pair
                    // request returns the same key and token.
                    if (peer == null)
                    {
                        peerKey = Crypto.GenerateKey();
                        token = Crypto.GenerateToken();

                        peer = Peer.NewUnconfirmedPeer(peerName, peerKey, token);

                        transportCallback.PairingUnconfirmed(peer);
                    }
                    else
                    {
                        peerKey = peer.Key;
                        token = peer.SessionOpeningToken;
                    }

                    // Reply plaintext layout is "<key as string>\r\n<token>".
                    string sessionData = Crypto.KeyToString(peerKey) + "\r\n" + token;
                    string sessionMessage = Crypto.Encrypt(key, sessionData);

                    return new SecurityResponse(SecurityResponseResult.Succeeded, sessionMessage);
                }

                log.Warn("PairPacketHandler: peer password is not set, sending Pending response " + peerName);
                return new SecurityResponse(SecurityResponseResult.Pending);
            }

            public PairPacketHandler(ITransportCallback transportCallback)
                : base(transportCallback)
            {
            }
        }

        private class RemovePairingPacketHandler
            : SessionPacketHandler
        {
            protected override SecurityResponse doHandle(Session session, SessionPacketPayload payload, Dictionary<string, string> parms)
            {
                transportCallback.RemovePairing(session.Peer);
                return new SecurityResponse(SecurityResponseResult.Succeeded);
            }

            public RemovePairingPacketHandler(ITransportCallback transportCallback)
                : base(transportCallback)
            {
            }
        }

        /// <summary>
        /// Completes pairing. Data is "name\r\nmessage", where message is the session opening token
        /// encrypted with the peer key from the Pair reply. A match marks pairing done through
        /// PairingIsDone.
        /// </summary>
        private class PairConfirmPacketHandler :
            PacketHandler
        {
            public override SecurityResponse Handle(Dictionary<string, string> parms, IPEndPoint socketAddress)
            {
                if (!parms.ContainsKey(Data))
                {
                    log.Warn("PairConfirm: missing Data field from " + socketAddress);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                string data = parms[Data];
                string[] items = data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                // Exactly two non-empty lines are required, because empty entries are removed by
                // the split.
                if (items.Length != 2)
                {
                    log.Warn("PairConfirm: invalid data " + data + " from " + socketAddress);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                string peerName = items[0];
                string message = items[1];

                // An unknown name is Denied, while a wrong token below is Error.
                Peer peer = transportCallback.GetPeer(peerName);
                if (peer == null)
                {
                    log.Warn("PairConfirm: request from unknown peer " + peerName + " " + socketAddress);
                    return new SecurityResponse(SecurityResponseResult.Denied);
                }

                string sessionOpeningToken = Crypto.Decrypt(peer.Key, message);
                if (!peer.SessionOpeningToken.Equals(sessionOpeningToken))
                {
                    log.Error("PairConfirm: invalid session opening token: " + socketAddress);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                transportCallback.PairingIsDone(peer);
                return new SecurityResponse(SecurityResponseResult.Succeeded);
            }

            public PairConfirmPacketHandler(ITransportCallback transportCallback)
                : base(transportCallback)
            {
            }
        }

        /// <summary>
        /// Opens a session for a known peer. Data is "name:port\r\nmessage", where message is the
        /// session opening token encrypted with the peer key. The reply carries the new session key
        /// as protected data.
        /// </summary>
        private class SessionOpenPacketHandler :
            PacketHandler
        {
            public override SecurityResponse Handle(Dictionary<string, string> parms, IPEndPoint socketAddress)
            {
                if (!parms.ContainsKey(Data))
                {
                    log.Warn("SessionOpen: missing Data field from " + socketAddress);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                string data = parms[Data];
                string[] items = data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                if (items.Length != 2)
                {
                    log.Warn("SessionOpen: invalid data " + data + " from " + socketAddress);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                string peerNameAndPort = items[0];

                if (!peerNameAndPort.Contains(":"))
                {
                    log.Warn("SessionOpen: invalid data " + data + " from " + socketAddress);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                // Empty pieces are dropped, so "alpha:" or ":5000" leaves one part and is
                // rejected.
                string[] parts = peerNameAndPort.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2)
                {
                    log.Warn("SessionOpen: invalid data " + data + " from " + socketAddress);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                string peerName = parts[0];
                int clientPort = 0;
                try
                {
                    clientPort = (int)Convert.ToUInt32(parts[1]);
                }
                catch (FormatException)
                {
                    log.Warn("SessionOpen: invalid data " + data + " from " + socketAddress);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                string message = items[1];

                Peer peer = transportCallback.GetPeer(peerName);
                if (peer == null)
                {
                    log.Warn("SessionOpen: request from unknown peer " + peerName + " " + socketAddress);
                    return new SecurityResponse(SecurityResponseResult.Denied);
                }

                string sessionOpeningToken = Crypto.Decrypt(peer.Key, message);
                if (!peer.SessionOpeningToken.Equals(sessionOpeningToken))
                {
                    log.Error("SessionOpen: invalid session opening token: " + socketAddress);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                // The session endpoint combines the socket's IP address with the port the
                // requester named.
                IPEndPoint socketHost = new IPEndPoint(socketAddress.Address, clientPort);
                // Opening has two stages: the callback must first answer Allow, and SessionOpen
                // must then return a non-null session. A refusal at the first stage gives Denied
                // and a null session at the second gives Error.
                if (transportCallback.AcceptSessionOpen(peer, socketHost) != RequestAnswer.Allow)
                {
                    log.Warn("SessionOpen: session open denied by client code " + socketAddress);
                    return new SecurityResponse(SecurityResponseResult.Denied);
                }

                Session session = transportCallback.SessionOpen(peer, socketHost);
                if (session == null)
                {
                    log.Warn("SessionOpen: session open denied by client code " + socketAddress);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                SessionPacketPayload payload = new SessionPacketPayload(SecurityRequestType.SessionOpen, session);
                // This reply is keyed with the peer's long-term key, whereas later session packets
                // are decrypted by SessionPacketHandler with session.Key, the value sent here as
                // protected data.
                payload.SetKey(peer.Key);
                payload.SetProtectedData(session.Key);
                return new SecurityResponse(SecurityResponseResult.Succeeded, payload.Encrypt());
            }

            public SessionOpenPacketHandler(ITransportCallback transportCallback)
                : base(transportCallback)
            {
            }
        }

        private class SessionClosePacketHandler
            : SessionPacketHandler
        {
            /// <summary>
            /// Runs only after SessionPacketHandler has validated the session, token and hash.
            /// </summary>
            protected override SecurityResponse doHandle(Session session, SessionPacketPayload payload, Dictionary<string, string> parms) {
                transportCallback.SessionClose(session);

                return new SecurityResponse(SecurityResponseResult.Succeeded);
            }

            public SessionClosePacketHandler(ITransportCallback transportCallback)
                : base(transportCallback)
            {
            }
        }

        private class ServiceOpenPacketHandler
            : SessionPacketHandler
        {
            /// <summary>
            /// ServiceId is optional in the shared session checks, but this request requires it.
            /// </summary>
            protected override SecurityResponse doHandle(Session session, SessionPacketPayload payload, Dictionary<string, string> parms)
            {
                if (!parms.ContainsKey(ServiceId))
                {
                    log.Warn("ServiceOpen: missing ServiceId field");
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                string serviceId = parms[ServiceId];

                RequestAnswer answer = transportCallback.AcceptServiceOpen(session, serviceId);
                // Deny maps to Denied and Wait maps to Pending; only Allow continues to
                // ServiceOpen without an early return.
                if (answer != RequestAnswer.Allow)
                {
                    log.Warn("ServiceOpen: service open denied by client code, service " + serviceId);
                    if (answer == RequestAnswer.Deny)
                    {
                        return new SecurityResponse(SecurityResponseResult.Denied);
                    }
                    else if (answer == RequestAnswer.Wait)
                    {
                        return new SecurityResponse(SecurityResponseResult.Pending);
                    }
                }

                Service service = transportCallback.ServiceOpen(session, serviceId);
                if (service == null)
                {
                    log.Warn("ServiceOpen: service open denied by client code " + serviceId);
                    return new SecurityResponse(SecurityResponseResult.Denied);
                }

                SessionPacketPayload newPayload = new SessionPacketPayload(SecurityRequestType.ServiceOpen, session, serviceId);
                newPayload.SetProtectedData(service.Key);
                // The plaintext is a one-character encryption flag, then the service token, CRLF
                // and the service's plaintext data. For example, EncryptTraffic true with token
                // "T" and data "d" gives "1T\r\nd".
                newPayload.PlaintextData = (service.EncryptTraffic ? "1" : "0") + service.Token + "\r\n" + service.PlaintextData;
                return new SecurityResponse(SecurityResponseResult.Succeeded, newPayload.Encrypt());
            }

            public ServiceOpenPacketHandler(ITransportCallback transportCallback)
                : base(transportCallback)
            {
            }
        }

        /// <summary>
        /// Forwards access requests to the callback; it is registered only for AccessRequest, so
        /// the cast matches the request it is given.
        /// </summary>
        private class AccessRequestHandler : ServiceRequestHandler
        {
            private ITransportCallback transportCallback;

            public AccessRequestHandler(ITransportCallback transportCallback)
            {
                this.transportCallback = transportCallback;
            }

            public ServiceResponse Handle(Service service, ServiceRequest serviceRequest)
            {
                return transportCallback.ServiceAccessRequest(service, (AccessRequest)serviceRequest);
            }
        }

        /// <summary>
        /// Handles requests sent inside an open service; it is not session-bound. The service is
        /// found by ServiceToken and Data is decrypted with the service key. The decrypted text
        /// must be "hash\r\nmessage", and hash must equal ComputeHash(token + message). The parsed
        /// request is then dispatched by its exact runtime type.
        /// </summary>
        private class ServicePacketHandler
            : PacketHandler
        {
            /// <summary>
            /// The handler map is keyed by exact Type, so a subclass of a registered request type
            /// finds no handler.
            /// </summary>
            private Dictionary<System.Type, ServiceRequestHandler> handlers = new Dictionary<System.Type, ServiceRequestHandler>();

            public void AddServiceRequestHandler(System.Type cls, ServiceRequestHandler handler)
            {
                handlers[cls] = handler;
            }

            public override SecurityResponse Handle(Dictionary<string, string> parms, IPEndPoint socketAddress)
            {
                if (!parms.ContainsKey(ServiceToken))
                {
                    log.Debug("ServicePacketHandler: ServiceToken field is missing");
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                string token = parms[ServiceToken];

                if (!parms.ContainsKey(Data))
                {
                    log.Debug("ServicePacketHandler: Data field is missing");
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                string data = parms[Data];

                Service service = transportCallback.FindServiceByToken(token);
                if (service == null)
                {
                    log.Debug("ServicePacketHandler: service for token is not found " + token);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                string decryptedData = Crypto.Decrypt(service.Key, data);

                int pos = decryptedData.IndexOf("\r\n");
                if (pos < 0)
                {
                    log.Debug("ServicePacketHandler: invalid data");
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                string hash = decryptedData.Substring(0, pos);
                // Only the first CRLF splits the text, so the message itself may contain further
                // CRLFs.
                string message = decryptedData.Substring(pos + "\r\n".Length);
                string expectedHash = Crypto.ComputeHash(token + message);
                if (!expectedHash.Equals(hash))
                {
                    log.Debug("ServicePacketHandler: message hash mismatch");
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                try
                {
                    ServiceRequest request = ServiceRequest.Parse(message);
                    if (!handlers.ContainsKey(request.GetType()))
                    {
                        log.Warn("ServicePacketHandler: no service request handler for " + request.GetType());
                        return new SecurityResponse(SecurityResponseResult.Error);
                    }

                    ServiceRequestHandler handler = handlers[request.GetType()];

                    ServiceResponse response = handler.Handle(service, request);

                    string responseMessage = response.Format();

                    // The result code travels unencrypted and the formatted response body is
                    // encrypted with the service key.
                    return new SecurityResponse(response.Result, Crypto.Encrypt(service.Key, responseMessage));
                }
                catch (Exception e)
                {
                    log.Warn("ServicePacketHandler: exception occurred when parsing service request", e);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }
            }

            public ServicePacketHandler(ITransportCallback transportCallback)
                : base(transportCallback)
            {
            }
        }

        private class ServiceClosePacketHandler
            : SessionPacketHandler
        {
            protected override SecurityResponse doHandle(Session session, SessionPacketPayload payload, Dictionary<string, string> parms)
            {
                if (!parms.ContainsKey(ServiceId))
                {
                    log.Warn("ServiceClose: missing ServiceId field");
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                string serviceId = parms[ServiceId];

                Service service = session.GetService(serviceId);
                if (service == null)
                {
                    log.Warn("ServiceClose: invalid service " + serviceId);
                    return new SecurityResponse(SecurityResponseResult.Error);
                }

                transportCallback.ServiceClose(service);

                return new SecurityResponse(SecurityResponseResult.Succeeded);
            }

            public ServiceClosePacketHandler(ITransportCallback transportCallback)
                : base(transportCallback)
            {
            }
        }

        /// <summary>
        /// Returns null, not an error response, for a type with no registered handler, so callers
        /// must expect null.
        /// </summary>
        protected SecurityResponse HandlePacket(SecurityRequestType type, Dictionary<string, string> parms, IPEndPoint socketAddress)
        {
            if (!packetHandlers.ContainsKey(type))
            {
                log.Error("HandlePacket: no packet handler for type " + type);
                return null;
            }

            PacketHandler handler = packetHandlers[type];
            return handler.Handle(parms, socketAddress);
        }

        /// <summary>
        /// Stores the callback and registers one handler per request type. ServiceRequest packets
        /// can dispatch only AccessRequest, since that is the only service request handler added.
        /// </summary>
        protected void CreatePacketHandlers(ITransportCallback transportCallback)
        {
            this.transportCallback = transportCallback;

            packetHandlers[SecurityRequestType.Info] = new InfoPacketHandler(transportCallback);
            packetHandlers[SecurityRequestType.Pair] = new PairPacketHandler(transportCallback);
            packetHandlers[SecurityRequestType.PairConfirm] = new PairConfirmPacketHandler(transportCallback);
            packetHandlers[SecurityRequestType.SessionOpen] = new SessionOpenPacketHandler(transportCallback);
            packetHandlers[SecurityRequestType.RemovePairing] = new RemovePairingPacketHandler(transportCallback);
            packetHandlers[SecurityRequestType.SessionClose] = new SessionClosePacketHandler(transportCallback);
            packetHandlers[SecurityRequestType.ServiceOpen] = new ServiceOpenPacketHandler(transportCallback);
            packetHandlers[SecurityRequestType.ServiceClose] = new ServiceClosePacketHandler(transportCallback);

            ServicePacketHandler servicePacketHandler = new ServicePacketHandler(transportCallback);
            servicePacketHandler.AddServiceRequestHandler(typeof(CALSARIX.Security.AccessRequest), new AccessRequestHandler(transportCallback));

            packetHandlers[SecurityRequestType.ServiceRequest] = servicePacketHandler;
        }

        /// <summary>
        /// Static, so the nested handler classes can log through it without holding a reference to
        /// the outer instance.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("HTTPTransportBase");
    }
}
