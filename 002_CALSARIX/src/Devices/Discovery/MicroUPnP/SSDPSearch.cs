/*
 * Runs a repeating SSDP M-SEARCH from one local IPv4 address and reports the LOCATION of each
 * device that answers. A static factory picks the search target, creates an instance and starts a
 * background thread. That thread binds a UDP socket to the address, then loops: send M-SEARCH,
 * collect replies, call the listener for each location, sleep. The boot and config ids in each
 * reply are checked against a per-search map, so the listener learns whether a device looks new or
 * changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using log4net;

namespace CALSARIX.Devices.Discovery.MicroUPnP
{
    internal class SSDPSearch
    {
        private static readonly ILog logger = LogManager.GetLogger("SSDPSearch");

        /// <summary>
        /// These are static, so the timings are shared by every search. With these values a new
        /// round starts every 3000 ms, each round sends 2 M-SEARCHs and then polls 3 times for 1000
        /// ms each, and mx goes out as the MX header.
        /// </summary>
        internal static int msearchInterval = 3000;
        internal static int msearchSendRetries = 2;
        internal static int mx = 1; // a time in seconds to wait a random time for replies
        internal static int msearchReceiveRetries = 3;
        internal static int responseTimeout = 1000; // millis

        /// <summary>
        /// These fields are set up when the search starts and are used on the search thread, except
        /// searchSocket, which Stop also closes from the caller's thread.
        /// </summary>
        private Thread searchThread;
        private Socket searchSocket;
        private IPAddress address;
        private string st;
        private SSDPSearchDelegate ssdpSearchListener;
        /// <summary>
        /// A new map is made on each search thread, so the ids it has seen are remembered for one
        /// search only.
        /// </summary>
        private BootConfigIdMap bootConfigIdMap;

        /// <summary>
        /// The socket is closed first because the thread spends its time in socket calls or Sleep.
        /// After the close, the next Poll or SendTo throws ObjectDisposedException, which the
        /// thread catches and then exits.
        /// </summary>
        internal void Stop()
        {
            Utils.SafeClose(searchSocket);
            Utils.SafeStopThread(searchThread);
        }

        internal static SSDPSearch SearchForAllDevices(IPAddress address, SSDPSearchDelegate ssdpSearchListener)
        {
            return Search(address, SSDPServer.GetSTForAll(), ssdpSearchListener);
        }

        internal static SSDPSearch SearchForRootDevices(IPAddress address, SSDPSearchDelegate ssdpSearchListener)
        {
            return Search(address, SSDPServer.GetSTForRootDevice(), ssdpSearchListener);
        }

        internal static SSDPSearch SearchForDevice(IPAddress address, string uuid, SSDPSearchDelegate ssdpSearchListener)
        {
            return Search(address, SSDPServer.GetSTForDevice(uuid), ssdpSearchListener);
        }

        internal static SSDPSearch SearchForDevice(IPAddress address, string domain, string deviceType, SSDPSearchDelegate ssdpSearchListener)
        {
            return Search(address, SSDPServer.GetSTForDeviceType(domain, deviceType), ssdpSearchListener);
        }

        internal static SSDPSearch SearchForService(IPAddress address, string domain, string serviceType, SSDPSearchDelegate ssdpSearchListener)
        {
            return Search(address, SSDPServer.GetSTForServiceType(domain, serviceType), ssdpSearchListener);
        }

        /// <summary>
        /// Returns at once. The listener is called on the search thread, not on the caller's
        /// thread.
        /// </summary>
        internal static SSDPSearch Search(IPAddress address, string st, SSDPSearchDelegate ssdpSearchListener)
        {
            SSDPSearch search = new SSDPSearch();
            search.address = address;
            search.st = st;
            search.ssdpSearchListener = ssdpSearchListener;
            search.StartSearchThread();
            return search;
        }

        private void StartSearchThread()
        {
            searchThread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    searchSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    searchSocket.ReceiveTimeout = responseTimeout;
                    // Port 0 lets the system pick a free port on the given address, and replies to
                    // the M-SEARCH arrive on that port.
                    searchSocket.Bind(new IPEndPoint(address, 0));

                    searchSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                        new MulticastOption(SSDPServer.SSDP_MULTICAST_ADDRESS));
                    // A TTL of 2 lets the multicast cross at most one router. Turning loopback off
                    // keeps this socket from reading back its own M-SEARCH.
                    searchSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
                    searchSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, false);

                    bootConfigIdMap = new BootConfigIdMap();

                    // The loop runs until an exception ends it. One round takes about 0.1 s of
                    // sending plus up to 3 s of polling, followed by a 3 s wait. Locations found
                    // in a round are reported again in later rounds, and Updated says whether
                    // their ids changed.
                    while (true)
                    {
                        HashSet<LocationItem> locationList = SendMSearch(st);

                        foreach (LocationItem item in locationList)
                        {
                            ssdpSearchListener(item.Location, item.Updated);
                        }

                        Thread.Sleep(msearchInterval);
                    }

                }
                catch (IOException e)
                {
                    // Only IOException is logged. The other catches end the thread quietly, and
                    // ObjectDisposedException is the usual way out after Stop.
                    logger.Warn("startSearchThread: exception occurred", e);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception)
                {
                }

            }));
            // It is a background thread, so a running search does not keep the process alive.
            searchThread.IsBackground = true;
            searchThread.Start();
        }

        internal class LocationItem
        {
            public LocationItem(String location, bool updated)
            {
                this.Location = location;
                this.Updated = updated;
            }

            public String Location
            {
                get;
                private set;
            }

            public bool Updated
            {
                get;
                private set;
            }

            /// <summary>
            /// The hash is taken from Location alone. ProcessSearchResponse never builds an item
            /// with a null or blank Location.
            /// </summary>
            public override int GetHashCode()
            {
                return Location.GetHashCode();
            }
        }

        /// <summary>
        /// Sends the M-SEARCH twice, 50 ms apart, and then makes 3 polls. Each poll that finds data
        /// reads just one datagram, so a round collects at most 3 replies.
        /// </summary>
        private HashSet<LocationItem> SendMSearch(string st)
        {
            HashSet<LocationItem> locationSet = new HashSet<LocationItem>();

            byte[] msearch = FormatMSearch(st);
            /*
	         * Sending bunch of M-SEARCHs to make sure that we detect all UPnP devices that were available when we
	         * started.
	         */
            for (int i = 0; i < msearchSendRetries; i++)
            {
                searchSocket.SendTo(msearch, SSDPServer.SSDP_MULTICAST_SOCKETADDRESS);
                // the specification recommends we wait 100ms, but we wait 50ms
                Thread.Sleep(50);
            }

            // receiving a reply may take up to mx seconds, so loop for a few mx intervals
            byte[] buffer = new byte[65536];
            for (int i = 0; i < msearchReceiveRetries; i++)
            {
                // Poll takes microseconds: 1000 × 1000 = 1,000,000 µs, which is one second per
                // poll.
                if (searchSocket.Poll(responseTimeout * 1000, SelectMode.SelectRead) == true)
                {
                    try
                    {
                        // The 64 KiB buffer is reused for every datagram. A receive error is
                        // swallowed, and the loop moves on to the next poll.
                        int length = searchSocket.Receive(buffer);
                        if (length == 0)
                        {
                            continue;
                        }
                        try
                        {
                            // A reply that fails here is logged and skipped. One example is a
                            // non-numeric BOOTID.UPNP.ORG value, which makes Convert.ToInt32
                            // throw.
                            LocationItem item = ProcessSearchResponse(Utils.TruncateArray(buffer, length), st);
                            if (item != null)
                            {
                                locationSet.Add(item);
                            }
                        }
                        catch (Exception e)
                        {
                            logger.Warn("exception in processSearchResponse", e);
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }

            return locationSet;
        }

        /// <summary>
        /// Decodes the datagram as ASCII and parses it as an HTTP response. It returns null when
        /// LOCATION is missing or blank, which drops the reply. Otherwise it returns an item whose
        /// Updated flag comes from CheckBootConfigId.
        /// </summary>
        private LocationItem ProcessSearchResponse(byte[] packetData, string st)
        {
            string responseString = Encoding.ASCII.GetString(packetData);

            CALSARIX.Webdav.HTTPResponse response = new CALSARIX.Webdav.HTTPResponse(responseString);

            string st2 = response.GetHeader("ST");

            st.Equals(st2);
            /*
             * LOCATION header is REQUIRED in the response to M-SEARCH
             */
            string location = response.GetHeader("LOCATION");

            if (location == null || location.Trim().Length == 0)
            {
                logger.Debug("ProcessSearchResponse: missing LOCATION header");
                return null;
            }

            if (CheckBootConfigId(response, location) == false)
            {
                return new LocationItem(location, false);
            }
            else
            {
                return new LocationItem(location, true);
            }
        }

        /// <summary>
        /// Returns true when the reply has neither BOOTID.UPNP.ORG nor CONFIGID.UPNP.ORG, so such a
        /// device counts as changed in every round. Otherwise each id that is present is compared
        /// with the map for this location. When the map reports the id as new, it is stored and
        /// true is returned. An id that is absent takes no part in the comparison.
        /// </summary>
        private bool CheckBootConfigId(CALSARIX.Webdav.HTTPResponse response, String location)
        {
            bool updated = false;

            int bootId = -1; // unsupported
            int configId = -1; // unsupported

            string bootIdString = response.GetHeader("BOOTID.UPNP.ORG");
            if (bootIdString != null)
            {
                // A non-numeric value throws FormatException. It propagates up to SendMSearch,
                // which logs it.
                bootId = Convert.ToInt32(bootIdString);
            }

            string configIdString = response.GetHeader("CONFIGID.UPNP.ORG");
            if (configIdString != null)
            {
                configId = Convert.ToInt32(configIdString);
            }

            /*
             * "these fields are compared to the values for this control point." if data is unsupported i.e. -1 then
             * something has changed
             */
            if (bootIdString == null && configIdString == null)
            {
                return true;
            }

            if (bootIdString != null && bootConfigIdMap.IsNewBootId(location, bootId))
            {
                updated = true;
                bootConfigIdMap.UpdateBootId(location, bootId);
            }

            if (configIdString != null && bootConfigIdMap.IsNewConfigId(location, configId))
            {
                updated = true;
                bootConfigIdMap.UpdateConfigId(location, configId);
            }

            return updated;
        }

        /*
         * http://upnp.org/specs/arch/UPnP-arch-DeviceArchitecture-v1.0.pdf, section 1.3.2
         */
        internal byte[] FormatMSearch(string st)
        {
            // Each header line ends with CRLF, a blank line closes the block, and the text is
            // encoded as ASCII. MX carries mx, which is 1 second here.
            StringBuilder builder = new StringBuilder();

            // Request line
            builder.Append("M-SEARCH").Append(" * HTTP/1.1").Append(Webdav.HTTP.CRLF);
            builder.Append("HOST: ").Append(SSDPServer.HOST_PORT).Append(Webdav.HTTP.CRLF);
            builder.Append("ST").Append(": ").Append(st).Append(Webdav.HTTP.CRLF);
            builder.Append("MAN: \"ssdp:discover\"").Append(Webdav.HTTP.CRLF);
            builder.Append("MX").Append(": ").Append(mx).Append(Webdav.HTTP.CRLF);
            builder.Append("USER-AGENT: Windows UPnP/1.1 CALSARIX-microUPnP/1.0").Append(Webdav.HTTP.CRLF);

            // CRLF required after headers
            builder.Append(Webdav.HTTP.CRLF);

            return Encoding.ASCII.GetBytes(builder.ToString());
        }
    }
}
