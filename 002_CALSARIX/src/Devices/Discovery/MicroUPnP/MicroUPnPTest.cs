/*
 * Manually exercises SSDP searching from a hard-coded local address: one 30-second search for the
 * PeerService type that counts and prints every response, then five one-minute searches for all
 * devices with MX set to 1 through 5.
 */
using System;

using System.Net;
using System.Threading;
using CALSARIX.Devices.Discovery.MicroUPnP;

namespace CALSARIX.Devices.Discovery.MicroUPnP {
    public class MicroUPnPTest {

        IPAddress address;

        public void Run() {
            address = IPAddress.Parse("192.168.2.7");

            TryVariousResponseTime();
            TryVariousMx();
        }

        private void TryVariousResponseTime() {
            SearchTest test = new SearchTest();
            SSDPSearch search = SSDPSearch.SearchForService(address,
                    "dramedex-com", "PeerService:1", delegate(string location, bool updated) {
                        test.responseCount++;
                        Console.WriteLine(location);
                    });
            Thread.Sleep(30 * 1000);
            search.Stop();
            Console.WriteLine("Got " + test.responseCount + " responses");
        }

        private void TryVariousMx() {
            for (int i = 1; i <= 5; i++) {
                Console.WriteLine("Using MX=" + i);
                // mx is a static field on SSDPSearch, so each value applies to every search
                // created after it and stays at 5 once the loop ends.
                SSDPSearch.mx = i;
                SSDPSearch search = SSDPSearch.SearchForAllDevices(address, delegate(String location, bool updated) {
                    Console.WriteLine(location);
                });
                Thread.Sleep(60000);
                search.Stop();
            }
        }

        /// <summary>
        /// Gives the search callback a shared object whose counter it increments.
        /// </summary>
        internal class SearchTest {
            internal int responseCount = 0;
        }
    }
}
