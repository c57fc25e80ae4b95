using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using CALSARIX.Webdav;
using CALSARIX.Security.Protocol;
using log4net;

namespace CALSARIX.Security
{
    /// <summary>
    /// Represends local peer or node.
    /// </summary>
    public class LocalPeer
    {
        /// <summary>
        /// This is a predefined string which indicates a currently paired peer.
        /// </summary>
        public const string ALREADY_PAIRED = "AlreadyPaired";

        /// <summary>
        /// This is a predefined string which indicates a session is not found.
        /// </summary>
        public const string SESSION_NOT_FOUND = "SessionNotFound";

        private const string X_SERVICE_TOKEN = "x-service-token";
        
        private const string X_SERVICE_AUTH = "x-service-auth";
        
        private static ILog logger = LogManager.GetLogger("LocalPeer");

        private readonly TimeSpan PEER_PAIRING_CONFIRMATION_TIMEOUT = new TimeSpan(0, 5, 0);

        /// <summary>
        /// Transport unit.
        /// </summary>
        private ITransport transport;
        
        private ILocalPeerRequestListener requestListener;

        private bool started;

        private SessionManager incomingSessionManager = new SessionManager();

        private SessionManager outgoingSessionManager = new SessionManager();

        private Dictionary<string, Peer> peers = new Dictionary<string, Peer>();

        private Dictionary<string, string> peerPairPasswords = new Dictionary<string, string>();

        private Dictionary<IPEndPoint, Service> serviceConnections = new Dictionary<IPEndPoint, Service>();

        private DelayThread<Peer> peerConfirmationCheckThread;

        private HTTPConnectionMonitor httpConnectionMonitor;
        
        /// <summary>
        /// Empty local peer constructor
        /// </summary>
        public LocalPeer() : this(new HTTPTransport())
        {
        }

        /// <summary>
        /// Creates a local peer with a transport unit.
        /// </summary>
        /// <param name="transport"></param>
        public LocalPeer(ITransport transport)
        {
            PeerDescription = new PeerDescription();
            this.transport = transport;
            SocketAddress = new IPEndPoint(IPAddress.Any, 9091);
            httpConnectionMonitor = new HTTPConnectionMonitor(this);

            // A thread for removing an unconfirmed peer after some timeout. An unconfirmed peer is removed
            // and the procedure of pairing should be repeated for adding this peer into LocalPeer.
            peerConfirmationCheckThread = new DelayThread<Peer>((item) =>
            {
                logger.Debug("peerConfirmationCheckThread: removing unconfirmed peer " + item);
                try
                {
                    RemovePeer(item);
                }
                catch (IOException ex)
                {
                    logger.Warn("peerConfirmationCheckThread: exception is occurred", ex);
                }
            });
        }
        
        private IPEndPoint SocketAddress { get; set; }
        
        /// <summary>
        /// The port to which this peer is bound. The value of -1 indicates the peer is not connected yet.
        /// </summary>
        public int Port
        {
            get
            {
                if (!started)
                {
                    return -1;
                }
                return transport.SocketAddress.Port;
            }
        }
        
        /// <summary>
        /// The listener in the local peer which processes the incoming requests.
        /// </summary>
        public ILocalPeerRequestListener RequestListener
        {
            get
            {
                return requestListener;
            }
            set
            {
                this.requestListener = value;
            }
        }
        
        /// <summary>
        /// The name of the local peer.
        /// </summary>
        public string Name
        {
            get
            {
                return PeerDescription.Name;
            }
            set
            {
                this.PeerDescription.Name = value;
            }
        }

        public PeerDescription PeerDescription { get; set; }

        public IPeerKeyStorage PeerKeyStorage { get; set; }

        /// <summary>
        /// Set this value to true to disable tls communication.
        /// </summary>
        public bool DisableTls { get; set; }

        /// <summary>
        /// Starts the execution of the peer. The peer is bound to a port and
        /// start to listen to it for incoming requests
        /// </summary>
        public void Start()
        {
            if (started)
            {
                logger.Warn("Start: already started");
                return;
            }
            logger.Debug("Start: \"" + Name + "\" " + SocketAddress);

            
            if (Name == null)
            {
                logger.Error("Start: LocalPeer name is not set");
                throw new InvalidOperationException("LocalPeer name is not set");
            }
            if (requestListener == null)
            {
                logger.Error("Start: LocalPeer request listener is not set");
                throw new InvalidOperationException("LocalPeer request listener is not set");
            }
            if (SocketAddress == null)
            {
                logger.Error("Start: LocalPeer socket address is not set");
                throw new InvalidOperationException("LocalPeer socket address is not set");
            }
            if (PeerKeyStorage == null)
            {
                logger.Error("Start: LocalPeer peer key storage is not set");
                throw new InvalidOperationException("LocalPeer peer key storage is not set");
            }


            logger.Debug("Start: loading peers from storage");
            Peer[] peers = PeerKeyStorage.LoadPeers();
            if (peers != null)
            {
                foreach (Peer peer in peers)
                {
                    logger.Debug(peer.Name);
                    this.peers[peer.Name] = peer;
                }
            }

            peerConfirmationCheckThread.Start();
            transport.Start(SocketAddress, 100, new TransportCallback(this));
            started = true;
        }

        /// <summary>
        /// Tells the execution of this instance of a peer to stop. The socket listening
        /// is stopped. Future requests for peer invocation will be rejected.
        /// </summary>
        public void Stop()
        {
            logger.Debug("Stop");
            if (!started)
            {
                logger.Warn("Stop: already stopped");
                return;
            }
            
            transport.Stop();
            peerConfirmationCheckThread.Stop();
            started = false;
        }

        /// <summary>
        /// Re-gets the peer description.
        /// </summary>
        /// <param name="peerSocketAddress"></param>
        /// <param name="peerName"></param>
        /// <returns></returns>
        public PeerDescription FetchPeerDescription(IPEndPoint peerSocketAddress, string peerName)
        {
            logger.Debug("FetchPeerDescription: " + peerName + " " + peerSocketAddress);
            SecurityRequest request = new SecurityRequest(SecurityRequestType.Info, peerName);
            SecurityResponse response = SendRequest(request, peerSocketAddress, false);
            PeerDescription description = PeerDescription.Parse(response.Data);

            if (description != null)
            {
                return description;
            }
            else
            {
                logger.Error("FetchPeerDescription: peer " + peerName + " is not available");
                throw new PeerUnavailableException("Peer " + peerName + " is not available");
            }
        }

        /// <summary>
        /// Initiates the pairing with a remote peer. For successful pairing, one needs to provide a password
        /// on the process of pairing. The password is shared by the parties in some non-electronic manner. If
        /// the computation of pairing is greater than a timeout, the process of pairing might be failed.
        /// Invoking this method starts the pairing process and it should be completed in another peer by calling
        /// PairWith(address, name, password) method. Calling PairWith(address, name, password) method requires an
        /// authorization from the client (usually the user logged in into the system). The client is informed
        /// about the process of pairing and shows a dialog where the user has to provide the password and invokes PairWith
        /// if he confirms this pairing. Upon successful completion of the authorisation, the processes of pairing are
        /// completed. The local peer will save a currently paired remote peer under the provided peer's name
        /// in its key storage and is able to establish trusted sessions with it after that.
        /// </summary>
        /// <remarks>
        /// For security reasons the range of values for a password should be large enough. The password should
        /// also be complex enough.
        /// </remarks>
        /// <param name="peerSocketAddress">a remote peer's address</param>
        /// <param name="peerName">a remote peer's name</param>
        /// <returns></returns>
        /// <exception cref="IOException">if communication error happens.</exception>
        public string InitiatePairing(IPEndPoint peerSocketAddress, string peerName)
        {
            logger.Debug("InitiatePairing: " + peerName);

            string token = Crypto.GenerateToken();
            SecurityRequest request = new SecurityRequest(SecurityRequestType.Pair, this.PeerDescription.Name + ":" + Port + "\r\n" + token);
            SecurityResponse response = SendRequest(request, peerSocketAddress, true);

            // If a response is null then it means that the response is pending. This
            // means that the authorisation dialog is shown in the remote peer and the
            // authorisation result is unknown. In this case, we will return null.
            if (response == null)
            {
                logger.Debug("InitiatePairing: pending");
                return null;
            }

            // If the remote peer is already paired then stop the process of pairing. 
            if (ALREADY_PAIRED.Equals(response.Data))
            {
                logger.Warn("InitiatePairing: already paired");
                throw new AlreadyPairedException();

            }
            if (response.Data.Trim().Length == 0)
            {
                // Handle the case when (for some unknown reason) there is no authentication data in the response.
                logger.Warn("InitiatePairing: truncated response");
                throw new IOException("Truncated response");
            }

            return response.Data;
        }

        /// <summary>
        /// Finishes the process of pairing with a remote peer. 
        /// </summary>
        /// <param name="peerSocketAddress"></param>
        /// <param name="peerName"></param>
        /// <param name="password"></param>
        /// <param name="authData"></param>
        /// <exception cref="InvalidPasswordException">
        /// If the provided by this peer password doesn't match a password on a remote peer.
        /// Canceling a pairing process on either of the sides leads to the situation where
        /// the peer has a wrong password and doesn't match the password in a remote peer. 
        /// </exception>
        public void FinishPairing(IPEndPoint peerSocketAddress, string peerName, string password, string authData)
        {
            byte[] key = Crypto.GenerateKey(password);
            string decryptedAuthData = null;
            try
            {
                decryptedAuthData = Crypto.Decrypt(key, authData);
            }
            catch (SecureCommException)
            {
                throw new InvalidPasswordException();
            }

            string[] elements = decryptedAuthData.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            if (elements.Length != 2)
            {
                logger.Warn("FinishPairing: invalid response " + authData);
                throw new InvalidPasswordException();
            }

            // Parse the response for the pairing and add this peer
            byte[] peerKey = Crypto.KeyFromString(elements[0]);
            string sessionOpeningToken = elements[1];

            // After successful authorisation we must add authenticatedPeer
            // to CALSARIX and generate a request with an encrypted token
            // for the completion of the pairing process. This paired
            // peer is added as confirmed and there will be no check for
            // a confirmation response.
            logger.Debug("FinishPairing: sending pair confirmation request");
            SecurityRequest request = new SecurityRequest(SecurityRequestType.PairConfirm,
                this.PeerDescription.Name + "\r\n" + Crypto.Encrypt(peerKey, sessionOpeningToken));

            // If confirmation response isn't valid an exception will be thrown. 
            try
            {
                SendRequest(request, peerSocketAddress, false);
                try
                {
                    Peer peer = new Peer(peerName, peerKey, sessionOpeningToken);
                    AddPeer(peer);
                    PeerKeyStorage.StorePeer(peer);
                }
                catch (IOException ex)
                {
                    logger.Error("FinishPairing: exception is occured in storePeer", ex);
                    throw ex;
                }
            }
            catch (DeniedException ex)
            {
                logger.Error("FinishPairing: unexpected DeniedExceptionr", ex);
                throw new SecureCommException("Unexpected DeniedException");
            }
        }

        /// <summary>
        /// Tries to pair with a remote peer. If a authorization of the process of pairing is completed, a peer will be paired.
        /// </summary>
        /// <param name="peerSocketAddress"></param>
        /// <param name="peerName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool PairWith(IPEndPoint peerSocketAddress, string peerName, string password)
        {
            string authData = InitiatePairing(peerSocketAddress, peerName);
            if (authData == null)
            {
                return false;
            }
            FinishPairing(peerSocketAddress, peerName, password, authData);
            return true;
        }

        /// <summary>
        /// Removes currently paired remote peer from the pair of remote peers. The peer will be removed from corresponding storage.
        /// All sessions with this peer will be canceled.
        /// </summary>
        /// <param name="peerName"></param>
        public void RemovePeer(string peerName)
        {
            Peer peer = GetPeer(peerName);
            if (peer == null)
            {
                logger.Debug("RemovePeer: " + peerName + " is not found");
                return;
            }
            RemovePeer(peer);
        }

        public void RemovePeer(Peer peer)
        {
            logger.Debug("RemovePeer: " + peer);

            peerPairPasswords.Remove(peer.Name);
            peers.Remove(peer.Name);
            PeerKeyStorage.RemovePeer(peer);

            incomingSessionManager.ClosePeerSession(peer.Name);
            outgoingSessionManager.ClosePeerSession(peer.Name);
        }

        /// <summary>
        /// Sends a protected request to remove a peer, to unpair with this peer.
        /// </summary>
        /// <param name="peerAddress"></param>
        /// <param name="peerName"></param>
        public void RemovePairing(IPEndPoint peerAddress, string peerName)
        {
            logger.Debug("RemovePairing: " + peerName);
            Session session = null;
            try
            {
                session = OpenSession(peerAddress, peerName);
                SecurityRequest request = new SecurityRequest(SecurityRequestType.RemovePairing,
                    new SessionPacketPayload(SecurityRequestType.RemovePairing, session, ""));
                SendRequest(request, peerAddress, false);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (session != null)
                {
                    outgoingSessionManager.SessionClose(session);
                }

                RemovePeer(peerName);
            }
        }

        public void SetPeerPairPassword(string name, string password)
        {
            logger.Debug("SetPeerPairPassword: " + name);
            peerPairPasswords[name] = password;
        }

        /// <summary>
        /// Tries to get a remote peer's password with the provided name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private string GetPeerPairPassword(string name)
        {
            if (!peerPairPasswords.ContainsKey(name))
            {
                return null;
            }
            return peerPairPasswords[name];
        }

        /// <summary>
        /// Opens untrusted sessions with the remote peer
        /// </summary>
        /// <param name="destAddress"></param>
        /// <param name="peerName"></param>
        /// <returns></returns>
        public Session OpenUntrustedSession(IPEndPoint destAddress, string peerName)
        {
            logger.Debug("OpenUntrustedSession: " + peerName + " " + destAddress);
            UntrustedPeer peer = new UntrustedPeer(peerName);
            string payload = PeerDescription.Name + ":" + Port;
            SecurityRequest request = new SecurityRequest(SecurityRequestType.UntrustedSessionOpen, payload);
            SecurityResponse response = SendRequest(request, destAddress, true);
            if (response == null)
            {
                throw new ServiceWaitException("Session wait " + peerName);
            }
            SessionPacketPayload responsePayload = SessionPacketPayload.Parse(response.Data);
            byte[] key = Utils.HexStringToBytes(responsePayload.PlaintextData);
            Session session= new Session(key, responsePayload.SessionId, responsePayload.Token, peer, destAddress);
            outgoingSessionManager.AddSession(session);
            return session;
        }

        /// <summary>
        /// Opens a session with a peer using the peer name.
        /// </summary>
        /// <param name="destAddress"></param>
        /// <param name="peerName"></param>
        /// <returns></returns>
        /// <exception cref="UnknownPeerException">if peer name doesn't match any know remote peer</exception>
        public Session OpenSession(IPEndPoint destAddress, string peerName)
        {
            logger.Debug("openSession: " + peerName);
            Peer peer = GetPeer(peerName);
            if (peer == null)
            {
                string msg = "Peer " + peerName + " is unknown";
                logger.Error(msg);
                throw new UnknownPeerException(msg);
            }
            return OpenSession(destAddress, peer);
        }

        /// <summary>
        /// Opens a session with an already paired peer.
        /// </summary>
        /// <param name="peer"></param>
        /// <returns></returns>
        private Session OpenSession(IPEndPoint destAddress, Peer peer)
        {
            string payload = PeerDescription.Name + ":" + Port + "\r\n" + Crypto.Encrypt(peer.Key, peer.SessionOpeningToken);
            SecurityRequest request = new SecurityRequest(SecurityRequestType.SessionOpen, payload);
            SecurityResponse response = SendRequest(request, destAddress, true);
            if (response == null)
            {
                throw new ServiceWaitException("Session wait " + peer.Name);
            }
            SessionPacketPayload responsePayload = SessionPacketPayload.Decrypt(peer.Key, response.Data);
            byte[] key = Utils.HexStringToBytes(responsePayload.ProtectedData);
            Session session = new Session(key, responsePayload.SessionId, responsePayload.Token, peer, destAddress);
            outgoingSessionManager.AddSession(session);
            return session;
        }

        public void CloseSession(Session session)
        {
            logger.Debug("CloseSession: " + session.Peer.Name + " sessionId: " + session.Id);
            SessionPacketPayload payload = new SessionPacketPayload(SecurityRequestType.SessionClose, session);
            SecurityRequest request = new SecurityRequest(SecurityRequestType.SessionClose, payload);
            try
            {
                SendRequest(request, session.SocketAddress, false);
            }
            finally
            {
                outgoingSessionManager.SessionClose(session);
            }
        }

        public void LostSession(Session session)
        {
            logger.Debug("LostSession: " + session.Peer.Name + " sessionId: " + session.Id);
            outgoingSessionManager.SessionClose(session);
        }

        /// <summary>
        /// Marks peer's corresponding session as not valid. 
        /// This peer will be forced to reopen the session with a remote peer at the next request for a session.
        /// </summary>
        /// <param name="peer"></param>
        public void InvalidatePeerSession(Peer peer)
        {
            logger.Debug("InvalidatePeerSession: " + peer.Name);
            Session session = outgoingSessionManager.GetSession(peer.Name);
            if (session != null)
            {
                outgoingSessionManager.SessionClose(session);
            }
        }

        public Service OpenService(Session session, string serviceId)
        {
            logger.Debug("OpenService: " + session.Peer.Name + " serviceId: " + serviceId);

            SecurityRequest request = new SecurityRequest(SecurityRequestType.ServiceOpen, new SessionPacketPayload(SecurityRequestType.ServiceOpen, session, serviceId));
            SecurityResponse response = null;
            try
            {
                response = SendRequest(request, session.SocketAddress, true);
            }
            catch (SecureCommException ex)
            {
                if (ex.Message.Equals(LocalPeer.SESSION_NOT_FOUND))
                {
                    throw new SessionLostException("Session is lost");
                }
                throw;
            }
            if (response == null)
            {
                logger.Debug("OpenService: service wait");
                throw new ServiceWaitException("Service wait " + serviceId);
            }

            SessionPacketPayload payload = SessionPacketPayload.Decrypt(session.Key, response.Data);
            string plaintext = payload.PlaintextData;

            int pos = plaintext.IndexOf("\r\n");
            if (pos < 0)
            {
                logger.Warn("OpenService: invalid payload plaintext data " + plaintext);
                throw new SecureCommException("Invalid payload plaintext data " + plaintext);
            }
            bool encryptTraffic = plaintext[0] == '1';
            string token = plaintext.Substring(1, pos - 1);
            string serviceData = plaintext.Substring(pos + "\r\n".Length);

            Service service = new Service(session, serviceId, token, Utils.HexStringToBytes(payload.ProtectedData));
            service.EncryptTraffic = encryptTraffic;
            service.PlaintextData = serviceData;
            session.AddService(service);
            return service;
        }

        public AccessResponse SendAccessRequest(Service service, AccessRequest accessRequest)
        {
            AccessResponse response = (AccessResponse)SendServiceRequest(service, accessRequest);

            service.AccessResponse = response;

            return response;
        }

        public ServiceResponse SendServiceRequest(Service service, ServiceRequest serviceRequest)
        {
            logger.Debug("SendServiceRequest: " + service + " " + serviceRequest);
            string requestString = serviceRequest.Format();
            string requestHash = Crypto.ComputeHash(service.Token + requestString);
            string requestPayload = Crypto.Encrypt(service.Key, requestHash + "\r\n" + requestString);
            SecurityRequest request = new SecurityRequest(SecurityRequestType.ServiceRequest, service.Token, requestPayload);
            SecurityResponse response = SendRequest(request, service.Session.SocketAddress, true);
            if (response == null)
            {
                throw new ServiceWaitException("Service wait " + service.Id);
            }

            string responseString = Crypto.Decrypt(service.Key, response.Data);
            return ServiceResponse.Parse(RequestAnswer.Allow, responseString);
        }

        /// <summary>
        /// Closes the service to the local or remote service.
        /// </summary>
        /// <param name="service"></param>
        public void CloseService(Service service)
        {
            logger.Debug("CloseService: " + service.Session.Peer.Name + " serviceId: " + service.Id);
            Session session = service.Session;
            IPEndPoint destAddress = session.SocketAddress;
            SecurityRequest request = new SecurityRequest(SecurityRequestType.ServiceClose, new SessionPacketPayload(SecurityRequestType.ServiceClose, session, service.Id));
            try
            {
                SendRequest(request, destAddress, false);
            }
            catch (DeniedException ex)
            {
                logger.Error("CloseService: unexpected DeniedException", ex);
                throw new SecureCommException("unexpected DeniedException");
            }
            finally
            {
                session.RemoveService(service);
            }
        }

        /// <summary>
        /// Sends a request to remote or local peer.
        /// </summary>
        /// <param name="request">request to send to remote peer</param>
        /// <param name="socketAddress">address of remote peer</param>
        /// <param name="keepAlive">keep the connecting after sending request</param>
        /// <returns></returns>
        private SecurityResponse SendRequest(SecurityRequest request, IPEndPoint socketAddress, bool keepAlive)
        {
            logger.Debug("SendRequest: sending request: " + request.ToString());
            SecurityResponse response = transport.SendRequest(request, socketAddress, keepAlive);
            logger.Debug("SendRequest: got response: " + response.ToString());
            switch (response.Result)
            {
                case SecurityResponseResult.Succeeded:
                    return response;
                case SecurityResponseResult.Denied:
                    throw new DeniedException("Denied");
                case SecurityResponseResult.Pending:
                    return null;
                case SecurityResponseResult.Error:
                default:
                    throw new SecureCommException(response.Data);
            }
        }

        // Methods for using by transport
        
        class TransportCallback : ITransportCallback
        {
            private LocalPeer localPeer;
            public TransportCallback(LocalPeer localPeer)
            {
                this.localPeer = localPeer;
            }
            
            public Peer GetPeer(string peerName)
            {
                return localPeer.GetPeer(peerName);
            }

            public string GetPeerPairPassword(string peerName)
            {
                return localPeer.GetPeerPairPassword(peerName);
            }

            public RequestAnswer AcceptPairing(string peerName, IPEndPoint socketAddress)
            {
                logger.Info("AcceptPairing: " + peerName);
                return localPeer.requestListener.AcceptPairing(peerName, socketAddress);
            }

            public void PairingUnconfirmed(Peer peer)
            {
                logger.Debug("PairingUnconfirmed: \"" + peer.Name);
                logger.Debug("PairingUnconfirmed: removing peer pair password and adding peer to the unconfirmed list");
                localPeer.AddPeer(peer);

                localPeer.PeerPairingUnconfirmed(peer);
            }

            public void PairingIsDone(Peer peer)
            {
                logger.Debug("PairingIsDone: \"" + peer.Name);

                localPeer.PeerPairingConfirmed(peer);
                localPeer.requestListener.PairingIsDone(peer);
            }

            public void RemovePairing(Peer peer)
            {
                logger.Info("RemovePairing: " + peer.Name);
                localPeer.RemovePeer(peer);
                localPeer.requestListener.PairingIsRemoved(peer);
            }

            public Session GetSession(int sessionId)
            {
                return localPeer.incomingSessionManager.GetSession(sessionId);
            }

            public RequestAnswer AcceptSessionOpen(Peer peer, IPEndPoint peerAddress)
            {
                logger.Debug("AcceptSessionOpen: " + peer.Name + " from " + peerAddress);
                return localPeer.requestListener.AcceptSessionOpen(peer);
            }

            public Session SessionOpen(Peer peer, IPEndPoint peerAddress)
            {
                logger.Debug("SessionOpen: " + peer.Name + " from " + peerAddress);

                if (!peer.PairingConfirmed)
                {
                    logger.Debug("SessionOpen: peer pairing is confirmed " + peer);
                    logger.Debug("SessionOpen: removing peer pair password");
                    localPeer.peerPairPasswords.Remove(peer.Name);

                    localPeer.PeerPairingConfirmed(peer);
                }

                Session session = localPeer.incomingSessionManager.GetSession(peer.Name);
                if (session == null)
                {
                    session = localPeer.incomingSessionManager.SessionOpen(peer, peerAddress);
                    localPeer.requestListener.SetupSession(session);
                }
                return session;
            }

            public void SessionClose(Session session)
            {
                logger.Debug("SessionClose: " + session.Peer.Name + " address " + session.Address);
                // close all the services created in this session
                foreach (Service service in session.GetServices())
                {
                    ServiceClose(service);
                }
                localPeer.requestListener.SessionClose(session);

                localPeer.incomingSessionManager.SessionClose(session);
            }

            public RequestAnswer AcceptServiceOpen(Session session, string serviceId)
            {
                logger.Debug("AcceptServiceOpen: " + session.Peer.Name + " address " + session.Address + " serviceId: " + serviceId);
                return localPeer.requestListener.AcceptServiceOpen(session, serviceId);
            }

            public Service ServiceOpen(Session session, string serviceId)
            {
                logger.Debug("ServiceOpen: " + session.Peer.Name + " address " + session.Address + " serviceId: " + serviceId);
                
                Service service = new Service(session, serviceId, Crypto.GenerateToken(), Crypto.GenerateKey());
                session.AddService(service);
                localPeer.requestListener.SetupService(service);
                return service;
            }

            public void ServiceClose(Service service)
            {
                logger.Debug("ServiceClose: " + service.Session.Peer.Name + " address " + service.Session.Address + " serviceId: " + service.Id); 

                localPeer.requestListener.ServiceClose(service);

                service.Session.RemoveService(service.Id);
            }

            public bool IsUntrustedSessionAllowed(IPEndPoint socketAddress)
            {
                return localPeer.requestListener.IsUntrustedSessionAllowed(socketAddress);
            }

            public PeerDescription GetLocalPeerDescription()
            {
                return localPeer.PeerDescription;
            }

            public Service FindServiceByToken(string serviceToken)
            {
                return localPeer.FindServiceByToken(serviceToken);
            }

            public AccessResponse ServiceAccessRequest(Service service, AccessRequest accessRequest)
            {
                if (service.AccessResponse != null)
                {
                    if (!service.AccessResponse.IsSameAccessRequest(accessRequest))
                    {
                        logger.Error("ServiceAccessRequest: not same access request, possible an attack " + service.AccessResponse + " " + accessRequest);
                        return new AccessResponse(RequestAnswer.Deny);
                    }
                    return service.AccessResponse;
                }
                AccessResponse response = localPeer.requestListener.ServiceAccessRequest(service, accessRequest);
                if (response.RequestAnswer != RequestAnswer.Wait)
                {
                    service.AccessResponse = response;
                }
                
                if (response.RequestAnswer == RequestAnswer.Allow)
                {
                    response.CopyEntriesFromAccessRequest(accessRequest);

                    localPeer.requestListener.ServiceAccessGranted(service);
                }
                return response;
            }
        }

        internal void AddServiceConnection(Service service, IPEndPoint remoteAddress)
        {
            logger.Debug("AddServiceConnection: connection to service " + service + " from " + remoteAddress);
            serviceConnections[remoteAddress] = service;
            service.Connected = true;
            requestListener.ServiceConnected(service);
        }

        internal void RemoveServiceConnection(IPEndPoint remoteAddress)
        {
            if (!serviceConnections.ContainsKey(remoteAddress))
            {
                logger.Debug("RemoveServiceConnection: no connection from " + remoteAddress);
                return;
            }
            Service service = serviceConnections[remoteAddress];
            if (service == null)
            {
                return;
            }
            logger.Debug("RemoveServiceConnection: remove connection to service " + service + " from " + remoteAddress);
            serviceConnections.Remove(remoteAddress);
            service.Connected = false;
            requestListener.ServiceDisconnected(service);
        }

        internal void AddLocalServiceConnection(Service service)
        {
            logger.Debug("AddLocalServiceConnection: " + service); 
            service.Connected = true;
            requestListener.ServiceConnected(service);
        }

        internal void RemoveLocalServiceConnection(Service service)
        {
            logger.Debug("RemoveLocalServiceConnection: " + service);
            service.Connected = false;
            requestListener.ServiceDisconnected(service);
        }

        
        public Service GetServiceForConnection(IPEndPoint remoteAddress, string serviceId)
        {
            if (DisableTls)
            {
                Session session = incomingSessionManager.GetSession(remoteAddress.Address);
                if (session == null)
                {
                    logger.Warn("GetServiceForConnection: no session for address " + remoteAddress.Address);
                    return null;
                }
                return session.GetService(serviceId);
            }

            if (!serviceConnections.ContainsKey(remoteAddress))
            {
                return null;
            }
            return serviceConnections[remoteAddress];
        }

        public ISocketFilter GetServerServiceSocketFilter(string serviceId, bool encryptTraffic)
        {
            if (DisableTls)
            {
                return new DefaultSocketFilter();
            }
            return new TlsServerServiceSocketFilter(this, serviceId, encryptTraffic);
        }

        public ISocketFilter GetClientServiceSocketFilter(Service service, bool encryptTraffic)
        {
            if (DisableTls)
            {
                return new DefaultSocketFilter();
            }
            return new TlsClientServiceSocketFilter(service, encryptTraffic);
        }

        public Service FindServiceByToken(string serviceToken)
        {
            return incomingSessionManager.FindServiceByToken(serviceToken);
        }

        private void PeerPairingUnconfirmed(Peer peer)
        {
            logger.Debug("PeerPairingUnconfirmed: " + peer);
            peer.PairingConfirmed = false;
            peerConfirmationCheckThread.Enqueue(peer, PEER_PAIRING_CONFIRMATION_TIMEOUT);
        }

        /// <summary>
        /// Removes a peer from unconfirmed list and adds it to confirmed list.
        /// </summary>
        /// <param name="peer"></param>
        private void PeerPairingConfirmed(Peer peer)
        {
            logger.Debug("PeerPairingConfirmed: " + peer);
            peerConfirmationCheckThread.Remove(peer);
            try
            {
                PeerKeyStorage.StorePeer(peer);
            }
            catch (IOException ex)
            {
                logger.Error("PeerPairingConfirmed: exception is occured in storePeer", ex);
                return;
            }
            peer.PairingConfirmed = true;
        }

        /// <summary>
        /// Adds a peer.
        /// </summary>
        /// <param name="peer"></param>
        private void AddPeer(Peer peer)
        {
            peers[peer.Name] = peer;
        }

        /// <summary>
        /// Tries to find a peer by the provided name.
        /// </summary>
        /// <param name="peerName"></param>
        /// <returns></returns>
        public Peer GetPeer(string peerName)
        {
            if (!peers.ContainsKey(peerName))
            {
                return null;
            }
            return peers[peerName];
        }

        public Peer[] GetPeers()
        {
            return peers.Values.ToArray();
        }

        public Session FindSession(Peer peer)
        {
            return FindSession(peer.Name);
        }

        public Session FindSession(string peerName)
        {
            return outgoingSessionManager.GetSession(peerName);
        }

        class HTTPConnectionMonitor : IHTTPConnectionMonitor
        {
            private LocalPeer localPeer;

            internal HTTPConnectionMonitor(LocalPeer localPeer)
            {
                this.localPeer = localPeer;
            }

            public void Request(Uri uri, HTTPMethod method, Dictionary<string, string> headers, IPEndPoint remoteAddress)
            {
                if (!localPeer.DisableTls)
                {
                    return;
                }

                if (!headers.ContainsKey(X_SERVICE_TOKEN))
                {
                    logger.Warn("HTTPConnectionMonitor: no service token");
                    throw new RequestException(HTTPStatus.FORBIDDEN);
                }
                string serviceToken = headers[X_SERVICE_TOKEN];
                Service service = localPeer.FindServiceByToken(serviceToken);
                if (service == null)
                {
                    logger.Warn("HTTPConnectionMonitor: no service for token " + serviceToken);
                    throw new RequestException(HTTPStatus.FORBIDDEN);
                }
                localPeer.AddServiceConnection(service, remoteAddress);
            }

            public void Finished(IPEndPoint remoteAddress)
            {
                // with TLS the socket filter keeps the connection until it closes
                if (!localPeer.DisableTls)
                {
                    return;
                }
                localPeer.RemoveServiceConnection(remoteAddress);
            }
        }

        internal IHTTPConnectionMonitor GetHTTPConnectionMonitor()
        {
            return this.httpConnectionMonitor;
        }

        class HTTPRequestFilter : IRequestFilter
        {
            private LocalPeer localPeer;
            private Service service;
            
            internal HTTPRequestFilter(LocalPeer localPeer, Service service)
            {
                this.localPeer = localPeer;
                this.service = service;
            }

            public Dictionary<string, string> AddHeaders(string method, Dictionary<string, string> headers)
            {
                Dictionary<string, string> newHeaders = new Dictionary<string, string>();
                newHeaders[X_SERVICE_TOKEN] = service.Token;
                return newHeaders;
            }
        }

        internal IRequestFilter GetHTTPRequestFilter(Service service)
        {
            return new HTTPRequestFilter(this, service);
        }

        
    }
}
