/*
 * Contract between a security transport and its owner: the transport sends SecurityRequests and
 * returns SecurityResponses, while callbacks let the owner look up peers, sessions and services
 * and decide pairing, session and service requests.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;


namespace CALSARIX
{
	namespace Security
	{
		namespace Protocol
		{
			public interface ITransport
			{
				void Start(IPEndPoint socketAddress, int portRange, ITransportCallback transportCallback);
				void Stop();
				SecurityResponse SendRequest(SecurityRequest request, IPEndPoint destAddress, bool keepAlive);
				IPEndPoint SocketAddress { get; }
			}

			public interface ITransportCallback
			{
				Peer GetPeer(string peerName);
				string GetPeerPairPassword(string peerName);
				RequestAnswer AcceptPairing(string peerName, IPEndPoint socketAddress);
				void PairingUnconfirmed(Peer peer);
				void PairingIsDone(Peer peer);
				void RemovePairing(Peer peer);

				Session GetSession(int sessionId);
				/// <summary>
				/// Each Accept query answers Deny, Wait or Allow, and is separate from the matching
				/// SessionOpen or ServiceOpen that returns the created object.
				/// </summary>
				RequestAnswer AcceptSessionOpen(Peer peer, IPEndPoint peerAddress);
				Session SessionOpen(Peer peer, IPEndPoint peerAddress);
				void SessionClose(Session session);

				RequestAnswer AcceptServiceOpen(Session session, string serviceId);
				Service ServiceOpen(Session session, string serviceId);
				void ServiceClose(Service service);

				PeerDescription GetLocalPeerDescription();
				bool IsUntrustedSessionAllowed(IPEndPoint socketAddress);
				/// <summary>
				/// Services can be found by token as well as through their session.
				/// </summary>
				Service FindServiceByToken(string serviceToken);

				AccessResponse ServiceAccessRequest(Service service, AccessRequest accessRequest);
			}
		}
	}
}
