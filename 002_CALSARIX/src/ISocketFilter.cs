/*
 * Produces ISocketConnection objects, either by connecting to a host and port or by wrapping an
 * accepted Socket.
 */
namespace CALSARIX {
	public interface ISocketFilter {
		ISocketConnection Connect(string host, int port);

		ISocketConnection Accept(System.Net.Sockets.Socket clientSocket);
	}
}
