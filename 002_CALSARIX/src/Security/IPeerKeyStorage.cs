/*
 * Persistence contract for known peers: load all, store, remove, and close.
 */
namespace CALSARIX
{
	namespace Security
	{
		public interface IPeerKeyStorage
		{
			Peer [] LoadPeers();
			void StorePeer(Peer peer);
			void Close();
			void RemovePeer(Peer peer);
		}
	}
}
