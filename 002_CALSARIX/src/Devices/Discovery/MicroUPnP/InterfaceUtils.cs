/*
 * Collects the IPv4 addresses of network adapters that can carry multicast discovery traffic, so
 * that a search can be bound to each one.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CALSARIX.Devices.Discovery.MicroUPnP
{
    class InterfaceUtils
    {
        internal static List<IPAddress> FindValidMulticastInterfacesAddresses()
        {
            List<IPAddress> list = new List<IPAddress>();

            // Every adapter is filtered the same way: it must be up and report multicast support,
            // and it must be Wi-Fi or Ethernet, which leaves out loopback and tunnel adapters.
            // Only the IPv4 unicast addresses of an adapter that passes are kept.
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var networkInterface in networkInterfaces)
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up &&
                    networkInterface.SupportsMulticast == true)
                {
                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                        networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        foreach (UnicastIPAddressInformation ipInformation in networkInterface.GetIPProperties().UnicastAddresses)
                        {
                            if (ipInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                list.Add(ipInformation.Address);
                            }
                        }
                    }
                }
            }
            // An empty list comes back when no adapter qualifies.
            return list;
        }
    }
}
