namespace CALSARIX.Security
{
	/// <summary>Network peer
	/// 
	/// Network peer is identified by his certificate,
	/// that itself identified as cn to simplify recognition.
	/// 
	/// This class doesn't provide security layer by itself - its
	/// purpose is represent the peer in user interface.
	/// </summary>
	public class UntrustedPeer : Peer
	{
		public UntrustedPeer(string name) : base(name)
		{
		}
	}
}
