using CALSARIX.FileSystem;
using CALSARIX.Transactions;
using System.Net;


namespace CALSARIX
{
	namespace Security
	{
		public enum RequestAnswer {
			Deny = 0,
			Wait,
			Allow
		}

		public interface ILocalPeerRequestListener
		{
			RequestAnswer AcceptPairing(string peerName, IPEndPoint socketAddress);
			/// <summary>
			/// PairingIsDone method of peer pairing options.
			/// </summary>
			/// -param peer - remote peer
			void PairingIsDone(Peer peer);
			/// <summary>
			/// PairingIsRemoved method of peer pairing options.
			/// </summary>
			/// -param peer - remote peer
			void PairingIsRemoved(Peer peer);

			bool IsUntrustedSessionAllowed(IPEndPoint socketAddress);
			RequestAnswer AcceptSessionOpen(Peer peer);
			void SetupSession(Session session);
			void SessionClose(Session session);

			RequestAnswer AcceptServiceOpen(Session session, string serviceId);
			void SetupService(Service service);
			AccessResponse ServiceAccessRequest(Service service, AccessRequest accessRequest);
			void ServiceAccessGranted(Service service);
			void ServiceClose(Service service);
			void ServiceConnected(Service service);
			void ServiceDisconnected(Service service);
		}
	}
}
