/*
 * Connection abstraction that exposes a Stream, an int SoTimeout, and Shutdown, Disconnect and
 * Close operations.
 */
namespace CALSARIX {
	public interface ISocketConnection {
		void Close();

		System.IO.Stream Stream { get; }

		int SoTimeout { get; set; }

		void Shutdown(System.Net.Sockets.SocketShutdown socketShutdown);
		void Disconnect();
	}
}
