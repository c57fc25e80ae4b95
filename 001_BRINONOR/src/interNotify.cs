/*
 * Declares callback signatures for remote thumbnail arrival, close notices and notify messages
 * with variable string arguments.
 */
using System.Net.Sockets;

namespace BRINONOR
{
    internal delegate void RemoteThumbnailFetchedDelegate(CALSARIX.Devices.Device device, CALSARIX.FileSystem.FileItem fileItem);

    internal delegate void CloseNotifyDelegate();

    internal delegate void IPCNotifyDelegate(string message, params string[] args);
}
