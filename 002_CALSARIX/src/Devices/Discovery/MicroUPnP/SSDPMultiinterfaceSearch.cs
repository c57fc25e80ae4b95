using System.Collections.Generic;
using System.Net;

namespace CALSARIX.Devices.Discovery.MicroUPnP
{
    /// <summary>
    /// This class contain methods to search for all devices, root devices, certain devices and 
    /// service for different uuid's and types.
    /// </summary>
    class SSDPMultiinterfaceSearch
    {

        internal void Stop()
        {
            foreach (SSDPSearch ssdpSearch in searches)
            {
                ssdpSearch.Stop();
            }
        }

        /// <summary>
        /// Search immediately for all types of devices and services.
        /// </summary>
        /// <param name="ssdpSearchListener">listen to responses</param>
        /// <returns>the search running on every valid multicast interface</returns>
        internal static SSDPMultiinterfaceSearch SearchForAllDevices(SSDPSearchDelegate ssdpSearchListener)
        {
            return Search(SSDPServer.GetSTForAll(), ssdpSearchListener);
        }

        /// <summary>
        /// Search immediately for all root devices.
        /// </summary>
        /// <param name="ssdpSearchListener">listen to responses</param>
        /// <returns>the search running on every valid multicast interface</returns>
        internal static SSDPMultiinterfaceSearch SearchForRootDevices(SSDPSearchDelegate ssdpSearchListener)
        {
            return Search(SSDPServer.GetSTForRootDevice(), ssdpSearchListener);
        }

        /// <summary>
        /// Search immediately for a certain device uuid.
        /// </summary>
        /// <param name="uuid">uuid of the device to search for</param>
        /// <param name="ssdpSearchListener">listen to responses</param>
        /// <returns>the search running on every valid multicast interface</returns>
        internal static SSDPMultiinterfaceSearch SearchForDevice(string uuid, SSDPSearchDelegate ssdpSearchListener)
        {
            return Search(SSDPServer.GetSTForDevice(uuid), ssdpSearchListener);
        }

        /// <summary>
        /// Search immediately for devices of a certain type, domain and version.
        /// </summary>
        /// <param name="domain">the domain of the device</param>
        /// <param name="deviceType">the type of the device</param>
        /// <param name="ssdpSearchListener">listen to responses</param>
        /// <returns>the search running on every valid multicast interface</returns>
        internal static SSDPMultiinterfaceSearch SearchForDevice(string domain, string deviceType, SSDPSearchDelegate ssdpSearchListener)
        {
            return Search(SSDPServer.GetSTForDeviceType(domain, deviceType), ssdpSearchListener);
        }

        /// <summary>
        /// Search immediately for services of a certain type, domain and version.
        /// </summary>
        /// <param name="domain">the domain of the service</param>
        /// <param name="serviceType">the type of the service</param>
        /// <param name="ssdpSearchListener">listen to responses</param>
        /// <returns>the search running on every valid multicast interface</returns>
        internal static SSDPMultiinterfaceSearch SearchForService(string domain, string serviceType, SSDPSearchDelegate ssdpSearchListener)
        {
            return Search(SSDPServer.GetSTForServiceType(domain, serviceType), ssdpSearchListener);
        }

        private static SSDPMultiinterfaceSearch Search(string st, SSDPSearchDelegate ssdpSearchListener)
        {
            SSDPMultiinterfaceSearch searcher = new SSDPMultiinterfaceSearch();
            foreach (IPAddress ip in InterfaceUtils.FindValidMulticastInterfacesAddresses())
            {
                searcher.searches.Add(SSDPSearch.Search(ip, st, ssdpSearchListener));
            }
            return searcher;
        }

        private List<SSDPSearch> searches = new List<SSDPSearch>();


    }
}
