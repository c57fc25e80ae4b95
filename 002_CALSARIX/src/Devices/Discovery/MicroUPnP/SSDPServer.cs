/*
 * Runs an SSDP endpoint for UPnP discovery on one local IPv4 address. A server thread joins the
 * multicast group, reads datagrams and hands each to a thread pool, where ProcessPacket routes
 * NOTIFY packets to typed events and answers M-SEARCH requests for registered devices. A notify
 * thread repeats alive advertisements for the registered devices and sends byebye messages as it
 * ends. Both threads share the devices dictionary, which is also the monitor that wakes the notify
 * thread. Address must be set before Start, because both threads bind their sockets to it.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Threading;
using CALSARIX.Webdav;
using System.IO;

namespace CALSARIX.Devices.Discovery.MicroUPnP
{
    internal class SSDPServer
    {
        public const string CACHE_CONTROL = "CACHE-CONTROL";
        /// <summary>
        /// HTTP header key representing the notification type of the notify packet.
        /// </summary>
        public const string NT = "NT";
        /// <summary>
        /// HTTP header key representing the notification sub type of the notify packet.
        /// </summary>
        public const string NTS = "NTS";
        /// <summary>
        /// HTTP header key representing the unique service name of the notify packet.
        /// </summary>
        public const string USN = "USN";
        /// <summary>
        /// HTTP header key representing the boot advertisement id.
        /// </summary>
        public const string BOOTID_UPNP_ORG = "BOOTID.UPNP.ORG";
        /// <summary>
        /// HTTP header key representing the configuration advertisement id.
        /// </summary>
        public const string CONFIGID_UPNP_ORG = "CONFIGID.UPNP.ORG";
        /// <summary>
        /// HTTP header key representing the root device description document of a UPnP device.
        /// </summary>
        public const string LOCATION = "LOCATION";
        public const string UPNP_ROOTDEVICE = "upnp:rootdevice";
        public const string UPNP_DEVICE_UUID = "uuid:device-UUID";
        /// <summary>
        /// HTTP value of the <code>NTS</code> header indicating the notification packet is an alive packet.
        /// </summary>
        public const string SSDP_ALIVE = "ssdp:alive";
        /// <summary>
        /// HTTP value of the <code>NTS</code> header indicating the notification packet is an byebye packet.
        /// </summary>
        public const string SSDP_BYEBYE = "ssdp:byebye";
        public const string SSDP_DISCOVER = "\"ssdp:discover\"";
        public const string MAN = "MAN";
        public const string MX = "MX";
        /// <summary>
        /// HTTP header key representing the extent of the search sent.
        /// This can be a UPnP device domain, type, version or uuid.
        /// </summary>
        public const string ST = "ST";
        public const string SSDP_ALL = "ssdp:all";
        /// <summary>
        /// HTTP value of the <code>ST</code> header used when searching for all root device.
        /// </summary>
        public const string SSDP_ROOTDEVICE = "upnp:rootdevice";
        /// <summary>
        /// Standard UPnP domain name.
        /// </summary>
        public const string SCHEMAS_UPNP_ORG = "schemas-upnp-org";
        public const string SERVER_LINE = "SERVER: Windows UPnP/1.1 CALSARIX-microUPnP/1.0";
        public const string USER_AGENT_LINE = "USER-AGENT: Windows UPnP/1.1 CALSARIX-microUPnP/1.0";


        private const string HOST = "239.255.255.250";
        private const int SSDP_PORT = 1900;
        internal static readonly string HOST_PORT = HOST + ":" + SSDP_PORT;
        internal const int DEFAULT_NOTIFY_DELAY = 60000;
        internal static System.Net.IPAddress SSDP_MULTICAST_ADDRESS;
        internal static System.Net.IPEndPoint SSDP_MULTICAST_SOCKETADDRESS;

        static SSDPServer() {
            try {
                SSDP_MULTICAST_ADDRESS = IPAddress.Parse(HOST);
            }
            catch (Exception) { // Impossible
            }

            // If parsing failed the address would stay null, but HOST is a constant literal, so
            // the endpoint is always built from a valid address.
            SSDP_MULTICAST_SOCKETADDRESS = new IPEndPoint(SSDP_MULTICAST_ADDRESS, SSDP_PORT);
        }

        /// <summary>
        /// Raised on a pool thread from HandleNotify, one event per NT kind: root device, uuid,
        /// device type and service type.
        /// </summary>
        internal event NotifyRootDeviceDelegate NotifyRootDevice;
        internal event NotifyDeviceDelegate NotifyDevice;
        internal event NotifyDeviceTypeDelegate NotifyDeviceType;
        internal event NotifyServiceTypeDelegate NotifyServiceType;

        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger("SSDPServer");

        /// <summary>
        /// Local address traffic gets sent and received to/from.
        /// </summary>
        public IPAddress Address { get; set; }

        private Random random = new Random();
        /// <summary>
        /// Sent as the CACHE-CONTROL value of M-SEARCH responses. NOTIFY packets use maxAge
        /// instead.
        /// </summary>
        private int cacheControl = 60; // seconds
        private int maxAge = 100; // seconds
        /// <summary>
        /// Number of passes over all devices in each alive round of the notify thread.
        /// </summary>
        private int notifyRetries = 2;
        /// <summary>
        /// Size of the request thread pool, so this many packets can be handled at once, including
        /// the delayed M-SEARCH replies.
        /// </summary>
        private int requestThreadCount = 5;
        private int notifyByebyeRetries = 3;
        private TimeSpan requestLifetime = new TimeSpan(0, 0, 0, 0, 1500);

        /// <summary>
        /// Remembers the last boot and config id seen per location and NT or USN key. HandleNotify
        /// uses it to decide the updated flag of alive events. It is recreated when the server
        /// thread starts and cleared when it ends.
        /// </summary>
        private BootConfigIdMap bootConfigIdMap = new BootConfigIdMap();
        private Socket socket;
        private Socket notifySocket;
        private Socket msearchResponseSocket;
        private Thread serverThread;
        private Thread notifyThread;
        private ThreadPoolExecutor requestHandlerExecutorService;
        /// <summary>
        /// Keyed by device Uuid, so each Uuid is registered once. It is also the lock and the
        /// Wait/Pulse monitor shared with the notify thread.
        /// </summary>
        private Dictionary<string, CALSARIX.Devices.Discovery.MicroUPnP.UPnPDevice> devices = new Dictionary<string, CALSARIX.Devices.Discovery.MicroUPnP.UPnPDevice>();
        /// <summary>
        /// Checked by both thread loops. The notify thread also passes it as the byebye flag, so
        /// its value decides whether alive or byebye packets go out.
        /// </summary>
        private bool shutdown;

        public int NotifyDelay { get; set; }
        public bool DebugRequests { get; set; }

        /// <summary>
        ///  Starts the SSDP server.
        /// </summary>
        public void Start()
        {
            // serverThread only becomes null again in the server thread's finally block, so Start
            // can be called again once that thread has ended.
            if (serverThread != null) {
                logger.Warn("Start: already started");
                return;
            }
            shutdown = false;
            StartServerThread();
            StartNotifyThread();

            // Pool of requestThreadCount workers that run ProcessPacket for each received
            // datagram.
            requestHandlerExecutorService = new ThreadPoolExecutor(requestThreadCount, requestLifetime);
            requestHandlerExecutorService.Start();
        }

        /// <summary>
        ///  Stops the SSDP server.
        /// </summary>
        public void Stop()
        {
            if (serverThread == null) {
                logger.Warn("stop: already stopped");
                return;
            }
            // Setting the flag first means the notify thread's finally block sends byebye rather
            // than alive packets.
            shutdown = true;
            notifyThread.Abort();
            // Closing the sockets only after this pause leaves the notify socket open while the
            // byebye packets go out.
            Thread.Sleep(500); // Give notify thread chance to send byebye messages
            Utils.SafeClose(socket);
            Utils.SafeClose(notifySocket);
            Utils.SafeClose(msearchResponseSocket);
            Utils.SafeStopThread(notifyThread);
            Utils.SafeStopThread(serverThread);
            requestHandlerExecutorService.Stop();
        }

        /// <summary>
        /// Is the server running?
        /// </summary>
        public bool Started
        {
            get {
                return serverThread != null;
            }
        }

        private void StartNotifyThread()
        {
            notifyThread = new Thread(() =>
            {
                try
                {
                    // Separate unbound-port socket used only for outgoing multicast NOTIFY
                    // packets. It is bound to Address, port 0, so the system picks the source
                    // port.
                    notifySocket = new Socket(AddressFamily.InterNetwork,
                                                     SocketType.Dgram,
                                                     ProtocolType.Udp);
                    notifySocket.Bind(new IPEndPoint(Address, 0));
                    while (!shutdown)
                    {
                        // Waits while no devices are registered. AddDevice pulses the same monitor
                        // to wake this thread, and the lock is released before the send pass takes
                        // it again.
                        lock (devices)
                        {
                            if (devices.Count == 0) {
                                Monitor.Wait(devices);
                            }
                        }
                        lock (devices)
                        {
                            // Each round sends notifyRetries passes. With the defaults, one device
                            // with two services gives 2 × 5 = 10 packets, with 10 ms after each
                            // packet and 50 ms after each device.
                            for (int i = 0; i < notifyRetries; i++)
                            {
                                foreach (UPnPDevice device in devices.Values)
                                {
                                    // Inside the loop shutdown is false, so these are alive
                                    // advertisements.
                                    SendNotify(device, shutdown);
                                    // Sending the notifies at once makes it more likely that packets will get lost.
                                    // We want all clients to get at least one of the notifies.
                                    Thread.Sleep(50);
                                }
                            }
                        }

                        // The gap between rounds, in milliseconds, comes from the NotifyDelay
                        // property.
                        Thread.Sleep(NotifyDelay);
                    }
                }
                catch (System.IO.IOException) { }// this can happen during shutdown.
                catch (ObjectDisposedException) { }// this can happen when the socket is being closed during shutdown.
                catch (ThreadAbortException) { } // this can happen when the server is stopped
                catch (Exception) { }
                finally
                {
                    // send byebye messages
                    try
                    {
                        // Runs however the loop ended. After Stop, shutdown is true, so each
                        // device is announced as byebye notifyByebyeRetries (3) times.
                        for (int i = 0; i < notifyByebyeRetries; i++)
                        {
                            foreach (UPnPDevice device in devices.Values)
                            {
                                SendNotify(device, shutdown);
                                Thread.Sleep(50);
                            }
                        }
                    }
                    catch { }
                }
            });
            notifyThread.IsBackground = true;
            notifyThread.Start();
        }

        private void StartServerThread()
        {
            serverThread = new Thread(() =>
            {
                try
                {
                    MulticastOption option;

                    // join multicast group, for recieving notifications
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    // ReuseAddress lets this socket bind to port 1900 even when other SSDP
                    // listeners on the host already use it.
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    // Bound to the SSDP port on the local address, so both multicast NOTIFY
                    // traffic and M-SEARCH requests arrive here.
                    socket.Bind(new IPEndPoint(Address, SSDPServer.SSDP_PORT));

                    option = new MulticastOption(SSDP_MULTICAST_ADDRESS, Address);
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, option);
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, false); 
                    // Unicast replies to M-SEARCH leave from this second socket on an ephemeral
                    // port, not from the shared 1900 socket.
                    msearchResponseSocket = new Socket(AddressFamily.InterNetwork,
                                                 SocketType.Dgram,
                                                 ProtocolType.Udp);

                    msearchResponseSocket.Bind(new IPEndPoint(Address, 0));


                    // 65536 bytes is enough for any single UDP datagram, so a packet is never cut
                    // short by the buffer.
                    byte[] buf = new byte[65536];
                    int len = 0;

                    bootConfigIdMap = new BootConfigIdMap();
                    while (!shutdown)
                    {
                        try
                        {
                            // Declared inside the loop, so each submitted closure captures its own
                            // sender endpoint and not one that the next ReceiveFrom overwrites.
                            EndPoint remoteAddr = new IPEndPoint(IPAddress.Any, 0);
                            len = socket.ReceiveFrom(buf, ref remoteAddr);
                            // when null bytes are sent. HttpWebRequest sends null bytes for proxy autodetection.
                            if (len == 0) {
                                continue;
                            }
                            // buf is reused by the next ReceiveFrom while the handler may still be
                            // running on a pool thread. Only this len-sized packet is passed on.
                            byte[] packet = Utils.TruncateArray(buf, len);
                            requestHandlerExecutorService.Submit(() =>
                            {
                                try
                                {
                                    // Exceptions from parsing or handling, such as a non-numeric
                                    // BOOTID, end here and are only logged at debug level.
                                    ProcessPacket(packet, (IPEndPoint)remoteAddr);
                                }
                                catch (Exception e)
                                {
                                    logger.Debug("ServerThread: exception occurred when processing packet, data: " + Encoding.ASCII.GetString(packet), e);
                                }
                            }, "request from " + remoteAddr);

                        }
                        catch (Exception e)
                        {
                            // After Stop closes the socket, ReceiveFrom throws. The flag
                            // suppresses logging for that expected case, and the loop condition
                            // then ends the thread.
                            if (!shutdown) {
                                logger.Debug("ServerThread: exception occurred when processing packet", e);
                            }
                            continue;
                        }
                    }
                }
                catch (ThreadAbortException) { } // this can happen when the server is stopped
                catch (Exception e) {
                    logger.Error("ServerThread: exception occurred", e);
                }
                finally
                {
                    // Resetting the field marks the server as stopped for Started and Start.
                    serverThread = null;
                    bootConfigIdMap.Clear();
                }
            });
            serverThread.IsBackground = true;
            serverThread.Start();
        }

        public void AddDevice(CALSARIX.Devices.Discovery.MicroUPnP.UPnPDevice device)
        {
            lock (devices)
            {
                // A second registration with the same Uuid is rejected with ArgumentException;
                // ReplaceDevice is the way to swap one in.
                if (devices.ContainsKey(device.Uuid)) {
                    throw new ArgumentException("Device with " + device.Uuid + " already added");
                }
                devices[device.Uuid] = device;
                // Wakes the notify thread if it is waiting on an empty device set.
                Monitor.PulseAll(devices);
            }
        }

        public void ReplaceDevice(CALSARIX.Devices.Discovery.MicroUPnP.UPnPDevice device)
        {
            lock (devices)
            {
                if (devices.ContainsKey(device.Uuid))
                {
                    CALSARIX.Devices.Discovery.MicroUPnP.UPnPDevice oldDevice = devices[device.Uuid];
                    // Keeps the boot id and raises the config id by one. For example, an old
                    // ConfigId of 4 makes the replacement advertise 5, so listeners can tell the
                    // description changed.
                    device.BootId = oldDevice.BootId;
                    device.ConfigId = oldDevice.ConfigId + 1;
                    lock (devices)
                    {
                        devices[device.Uuid] = device;
                    }
                    return;
                }
            }
            // Reached only when no device with this Uuid exists. This is done outside the lock,
            // and AddDevice takes the lock again.
            AddDevice(device);
        }

        public void RemoveDevice(CALSARIX.Devices.Discovery.MicroUPnP.UPnPDevice device)
        {
            lock (devices)
            {
                // Removing an unknown Uuid does nothing. The device simply drops out of later
                // notify rounds and search replies; no byebye is sent for it here.
                devices.Remove(device.Uuid);
            }
        }

        public CALSARIX.Devices.Discovery.MicroUPnP.UPnPDevice[] Devices
        {
            get
            {
                CALSARIX.Devices.Discovery.MicroUPnP.UPnPDevice[] result;
                lock (devices)
                {
                    // Returns a snapshot copy taken under the lock, so callers can iterate it
                    // while devices change.
                    result = new List<CALSARIX.Devices.Discovery.MicroUPnP.UPnPDevice>(devices.Values).ToArray();
                }
                return result;
            }
        }

        public void SendNotify(CALSARIX.Devices.Discovery.MicroUPnP.UPnPDevice device, bool byebye)
        {
            String nts = byebye ? SSDP_BYEBYE : SSDP_ALIVE;
            // Each device gets three fixed advertisements (root device, uuid and device type) plus
            // one per service. A device with two services gives five packets per call.
            SendNotify(UPNP_ROOTDEVICE, nts, GetUSNRootDevice(device), GetDeviceLocation(device), device.BootId, device.ConfigId);
            SendNotify("uuid:" + device.Uuid, nts, GetUSNDevice(device), GetDeviceLocation(device), device.BootId, device.ConfigId);
            SendNotify("urn:" + device.Domain + ":device:" + device.DeviceType, nts, GetUSNDeviceType(device), GetDeviceLocation(device), device.BootId, device.ConfigId);

            foreach (CALSARIX.Devices.Discovery.MicroUPnP.UPnPService service in device.Services)
            {
                SendNotify("urn:" + service.Domain + ":service:" + service.ServiceType, nts, GetUSNServiceType(device, service), GetDeviceLocation(device), device.BootId, device.ConfigId);
            }
        }

        /// <summary>
        /// The USN for a service NT has the form
        /// "uuid:&lt;Uuid&gt;::urn:&lt;domain&gt;:service:&lt;type&gt;".
        /// </summary>
        private String GetUSNServiceType(CALSARIX.Devices.Discovery.MicroUPnP.UPnPDevice device, CALSARIX.Devices.Discovery.MicroUPnP.UPnPService service)
        {
            return GetUSNServiceType(device, service.Domain, service.ServiceType);
        }

        private String GetUSNServiceType(CALSARIX.Devices.Discovery.MicroUPnP.UPnPDevice device, String domain, String serviceType)
        {
            return "uuid:" + device.Uuid + "::urn:" + domain + ":service:" + serviceType;
        }
        
        private String GetUSNDeviceType(CALSARIX.Devices.Discovery.MicroUPnP.UPnPDevice device)
        {
            return "uuid:" + device.Uuid + "::urn:" + device.Domain + ":device:" + device.DeviceType;
        }

        private String GetUSNDevice(CALSARIX.Devices.Discovery.MicroUPnP.UPnPDevice device)
        {
            return "uuid:" + device.Uuid;
        }

        private String GetUSNRootDevice(CALSARIX.Devices.Discovery.MicroUPnP.UPnPDevice device)
        {
            // For example, Uuid "abc" gives "uuid:abc::upnp:rootdevice". HandleNotify expects
            // root-device USNs to split into five colon tokens like this.
            return "uuid:" + device.Uuid + "::" + UPNP_ROOTDEVICE; 
        }

        private void SendNotify(string nt, string nts, string usn, string location, int bootId, int configId)
        {
            byte[] data = FormatNotify(nt, nts, usn, location, bootId, configId);
            // notifySocket is created by the notify thread, so this only works once that thread
            // has bound it.
            notifySocket.SendTo(data, SSDP_MULTICAST_SOCKETADDRESS);
            // A short pause after each packet spreads the burst. Together with the 50 ms per
            // device in the notify loop, this lowers the chance of packet loss.
            Thread.Sleep(10);
        }

        internal byte[] FormatNotify(string nt, string nts, string usn, string location, int bootId, int configId)
        {
            StringBuilder builder = new StringBuilder();
            // Lines end in CRLF, and the empty line appended last ends the header block, as
            // HTTP-over-UDP requires.
            builder.Append(HTTPMethod.NOTIFY).Append(" * HTTP/1.1").Append("\r\n");
            builder.Append("HOST: ").Append(HOST_PORT).Append("\r\n");
            builder.Append(CACHE_CONTROL).Append(": ").Append("max-age=").Append(maxAge).Append("\r\n");
            builder.Append(SERVER_LINE).Append("\r\n");
            builder.Append(NT).Append(": ").Append(nt).Append("\r\n");
            builder.Append(NTS).Append(": ").Append(nts).Append("\r\n");
            builder.Append(LOCATION).Append(": ").Append(location).Append("\r\n");
            builder.Append(USN).Append(": ").Append(usn).Append("\r\n");
            builder.Append(BOOTID_UPNP_ORG).Append(": ").Append(bootId).Append("\r\n");
            builder.Append(CONFIGID_UPNP_ORG).Append(": ").Append(configId).Append("\r\n");

            builder.Append("\r\n");

            // Encoding.ASCII replaces characters outside ASCII with '?', so locations or types
            // with such characters are altered on the wire.
            return Encoding.ASCII.GetBytes(builder.ToString());
        }

        public static string GetSTForAll()
        {
            return SSDP_ALL;
        }
        public static string GetSTForRootDevice()
        {
            return UPNP_ROOTDEVICE;
        }
        /// <summary>
        /// These builders produce the ST formats that GetDevicesForST and GetUSNForST parse, for
        /// example "urn:schemas-upnp-org:device:Printer:1".
        /// </summary>
        public static string GetSTForDevice(string uuid)
        {
            return "uuid:" + uuid;
        }
        public static string GetSTForDeviceType(string domain, string deviceType)
        {
            return "urn:" + domain + ":device:" + deviceType;
        }
        public static string GetSTForServiceType(string domain, string serviceType)
        {
            return "urn:" + domain + ":service:" + serviceType;
        }

        internal void ProcessPacket(byte[] packet, IPEndPoint socketAddress)
        {
            string path;
            HTTPMethod method;
            Dictionary<string, string> headers;
            MemoryStream input = new MemoryStream(packet);
            try
            {
                // The parsed method decides the handler. Only NOTIFY and M-SEARCH are acted on;
                // anything else is only logged.
                HTTPServer.ParseRequestHeaders(input, true, DebugRequests, out path, out method, out headers);

                switch (method)
                {
                    case HTTPMethod.NOTIFY:
                        HandleNotify(headers);
                        break;
                    case HTTPMethod.M_SEARCH:
                        HandleMSearch(headers, socketAddress);
                        break;
                    default:
                        logger.Warn("ProcessPacket: invalid method " + method);
                        break;
                }
            }
            finally {
                // The stream is closed even when parsing or a handler throws; the exception still
                // goes to the caller.
                input.Close();
            }
        }

        private void HandleNotify(Dictionary<string, string> headers)
        {
            if (!HOST_PORT.Equals(HTTPHeaders.GetHeader(headers, "host"))) {
                logger.Warn("HandleNotify: invalid HOST value");
                return;
            }
            
            if (!headers.ContainsKey(NT))
            {
                DebugMessage("HandleNotify: missing NT header");
                return;
            }

            if (!headers.ContainsKey(BOOTID_UPNP_ORG)) {
                DebugMessage("HandleNotify: missing " + BOOTID_UPNP_ORG + " header");
                return;
            }
            // Convert.ToInt32 throws on a non-numeric value, which aborts handling of this packet.
            int bootId = Convert.ToInt32(headers[BOOTID_UPNP_ORG]);

            if (!headers.ContainsKey(CONFIGID_UPNP_ORG)) {
                DebugMessage("HandleNotify: missing " + CONFIGID_UPNP_ORG + " header");
                return;
            }
            int configId = Convert.ToInt32(headers[CONFIGID_UPNP_ORG]);

            string nt = headers[NT];

            string nts;
            if (!headers.ContainsKey(NTS)) {
                DebugMessage("HandleNotify: missing NTS header, assumming " + SSDP_ALIVE);
                nts = SSDP_ALIVE;
            } else {
                nts = headers[NTS];
            }
            // Any NTS other than alive or byebye is treated as alive, just like a missing one.
            if (!nts.Equals(SSDP_ALIVE) && !nts.Equals(SSDP_BYEBYE))
            {
                DebugMessage("HandleNotify: invalid NTS header, assumming " + SSDP_ALIVE);
                nts = SSDP_ALIVE;
            }
            bool alive = nts.Equals(SSDP_ALIVE);

            string usn;
            // A missing USN is only fatal for the upnp:rootdevice branch; the other branches take
            // their data from NT.
            if (!headers.ContainsKey(USN)) {
                DebugMessage("HandleNotify: missing USN header");
                usn = null;
            } else {
                usn = headers[USN];
            }

            if (!headers.ContainsKey(LOCATION))
            {
                DebugMessage("HandleNotify: missing LOCATION header");
                return;
            }
            string location = headers[LOCATION];

            if (UPNP_ROOTDEVICE.Equals(nt))
            {
                DebugMessage("HandleNotify: root device");
                if (usn == null) {
                    DebugMessage("HandleNotify: upnp:rootdevice missing USN header, can't get information about device, ignoring packet");
                    return;
                }
                // A valid root USN like "uuid:<guid>::upnp:rootdevice" splits into ["uuid",
                // "<guid>", "", "upnp", "rootdevice"]: five tokens, where token 1 must parse as a
                // Guid.
                string[] tokens = usn.Split(new char[] { ':' });
                if (tokens.Length != 5 || !tokens[0].Equals("uuid"))
                {
                    DebugMessage("HandleNotify: invalid USN header " + usn);
                    return;
                }
                Guid guid;
                if (!Guid.TryParse(tokens[1], out guid)) {
                    DebugMessage("HandleNotify: invalid USN header " + usn);
                    return;
                }
                string usnAndLocation = location + " " + usn;
                // A byebye always counts as updated. For alive, the map decides whether the
                // boot/config pair is new for this location and USN key. The map is then updated
                // in both cases.
                bool updated = !alive || this.bootConfigIdMap.IsNewBootAndConfigId(usnAndLocation, bootId, configId);
                // always update boot/config id
                bootConfigIdMap.UpdateBootConfigId(usnAndLocation, bootId, configId);

                FireRootDeviceNotify(alive, updated, location, tokens[1]);
            }
            else if (nt.StartsWith("uuid:"))
            {
                DebugMessage("HandleNotify: device " + nt);
                // The UUID is the NT with its "uuid:" prefix removed and is not validated here.
                string uuid = nt.Substring("uuid:".Length);
                // The key combines location and NT, so each NT kind of the same device keeps its
                // own boot/config record.
                string locationAndNt = location + " " + nt;
                bool updated = !alive || this.bootConfigIdMap.IsNewBootAndConfigId(locationAndNt, bootId, configId);
                // always update boot/config id
                bootConfigIdMap.UpdateBootConfigId(locationAndNt, bootId, configId);

                FireDeviceNotify(alive, updated, location, uuid);
            }
            else if (nt.StartsWith("urn:"))
            {
                string[] tokens = nt.Split(new char[] { ':' });
                // For example, "urn:schemas-upnp-org:device:Printer:1" splits into five tokens,
                // giving domain "schemas-upnp-org" and deviceType "Printer:1". Other token counts
                // are rejected.
                if (tokens.Length != 5)
                {
                    logger.Warn("HandleNotify: invalid NT header " + nt);
                    return;
                }
                // An NT whose third token is neither "device" nor "service", or which matches none
                // of the three prefixes, is ignored without an event.
                if ("device".Equals(tokens[2]))
                {
                    string domain = tokens[1];
                    string deviceType = tokens[3] + ":" + tokens[4];
                    string locationAndNt = location + " " + nt;
                    bool updated = !alive || this.bootConfigIdMap.IsNewBootAndConfigId(locationAndNt, bootId, configId);
                    // always update boot/config id
                    bootConfigIdMap.UpdateBootConfigId(locationAndNt, bootId, configId);

                    FireDeviceNotify(alive, updated, location, domain, deviceType);
                }
                else if ("service".Equals(tokens[2]))
                {
                    string domain = tokens[1];
                    string serviceType = tokens[3] + ":" + tokens[4];
                    string locationAndNt = location + " " + nt;
                    bool updated = !alive || this.bootConfigIdMap.IsNewBootAndConfigId(locationAndNt, bootId, configId);
                    // always update boot/config id
                    bootConfigIdMap.UpdateBootConfigId(locationAndNt, bootId, configId);

                    FireServiceNotify(alive, updated, location, domain, serviceType);
                }
            }
        }

        private void FireRootDeviceNotify(bool alive, bool updated, string location, string uuid)
        {
            DebugMessage("FireRootDeviceNotify: " + location + " " + uuid);
            // Handlers run synchronously on the pool thread that processed the packet. An
            // exception in them goes back through HandleNotify to the packet handler's log.
            if (NotifyRootDevice != null) {
                NotifyRootDevice(alive, updated, location, uuid);
            }
        }

        private void FireDeviceNotify(bool alive, bool updated, string location, string uuid)
        {
            DebugMessage("FireDeviceNotify: " + location + " " + uuid);
            if (NotifyDevice != null) {
                NotifyDevice(alive, updated, location, uuid);
            }
        }

        private void FireDeviceNotify(bool alive, bool updated, string location, string domain, string deviceType)
        {
            DebugMessage("FireDeviceNotify: " + location + " " + domain + " " + deviceType);
            if (NotifyDeviceType != null) {
                NotifyDeviceType(alive, updated, location, domain, deviceType);
            }
        }

        private void FireServiceNotify(bool alive, bool updated, string location, string domain, string serviceType)
        {
            DebugMessage("FireServiceNotify: " + location + " " + domain + " " + serviceType);
            if (NotifyServiceType != null) {
                NotifyServiceType(alive, updated, location, domain, serviceType);
            }
        }

        private void HandleMSearch(Dictionary<string, string> headers, IPEndPoint socketAddress)
        {
            
            if (!headers.ContainsKey(MAN)) {
                logger.Warn("HandleMSearch: missing MAN header");
                return;
            }
            string man = headers[MAN];
            // MAN must match including the double quotes, that is "\"ssdp:discover\"".
            if (!SSDP_DISCOVER.Equals(man))
            {
                logger.Warn("HandleMSearch: invalid MAN header " + man);
                return;
            }
            if (!headers.ContainsKey(ST)) {
                logger.Warn("HandleMSearch: missing ST header");
                return;
            }
            string st = headers[ST];

            // MX defaults to 5 when the header is absent or not numeric, and is limited to 0–5.
            int mx = 5;
            string strMX;
            if (headers.ContainsKey(MX))
            {
                strMX = headers[MX];
                try
                {
                    mx = Convert.ToInt32(strMX);
                }
                catch (Exception) { }
                // MX values greater than 5 are treated as 5, as defined by the discovery protocol; negative ones as 0.
                if (mx > 5) {
                    mx = 5;
                } else if (mx < 0) {
                    mx = 0;
                }
            }
            List<CALSARIX.Devices.Discovery.MicroUPnP.UPnPDevice> devices = GetDevicesForST(st);
            // A null list means the ST was malformed or unsupported, so no response is sent.
            if (devices != null)
            {
                SendMSearchResponse(devices, st, mx, socketAddress);
            }
        }

        private void SendMSearchResponse(List<UPnPDevice> devices, string st, int mx, IPEndPoint socketAddress)
        {
            // Waits mx × a random 0–100 ms before replying. For example, mx 3 and a draw of 40
            // give 120 ms. This blocks the pool thread for that time.
            Thread.Sleep(mx * random.Next(101));

            foreach (UPnPDevice device in devices)
            {
                byte[] packet = FormatMSeachResponse(device, st);
                // One unicast datagram per matching device goes back to the port and address the
                // search came from.
                msearchResponseSocket.SendTo(packet, socketAddress);
            }
        }

        internal byte[] FormatMSeachResponse(UPnPDevice device, string st)
        {
            StringBuilder builder = new StringBuilder();
            string loc = GetDeviceLocation(device);
            builder.Append("HTTP/1.1 200 OK").Append("\r\n");
            // Written as the plain cacheControl number (60), without a "max-age=" prefix.
            builder.Append(CACHE_CONTROL).Append(": ").Append(cacheControl).Append("\r\n");
            builder.Append("EXT: ").Append("\r\n");
            builder.Append(LOCATION).Append(": ").Append(loc).Append("\r\n");
            builder.Append(SERVER_LINE).Append("\r\n");

            builder.Append(ST).Append(": ").Append(st).Append("\r\n");
            // Any ST that produced a device list also gives a non-null USN here, because
            // GetUSNForST and GetDevicesForST parse ST the same way. Changes to one must be
            // matched in the other.
            string usn = GetUSNForST(device, st);
            builder.Append(USN).Append(": ").Append(usn).Append("\r\n");
            builder.Append(BOOTID_UPNP_ORG).Append(": ").Append(device.BootId).Append("\r\n");
            builder.Append(CONFIGID_UPNP_ORG).Append(": ").Append(device.ConfigId).Append("\r\n");

            builder.Append("\r\n");

            return Encoding.ASCII.GetBytes(builder.ToString());
        }

        private String GetUSNForST(UPnPDevice device, string st)
        {
            if (SSDP_ALL.Equals(st))
            {
                // For ssdp:all each device answers with its plain uuid USN.
                return GetUSNDevice(device);
            }
            if (UPNP_ROOTDEVICE.Equals(st))
            {
                return GetUSNRootDevice(device);
            }
            if (st.StartsWith("uuid:"))
            {
                return GetUSNDevice(device);
            }
            if (st.StartsWith("urn:"))
            {
                string[] tokens = st.Split(new char[] { ':' });
                if (tokens.Length != 5)
                {
                    logger.Warn("GetUSNForST: invalid ST header " + st);
                    return null;
                }
                if ("device".Equals(tokens[2]))
                {
                    // Uses the device's own domain and type. They equal the ST values, because
                    // GetDevicesForST only selected devices that match.
                    return GetUSNDeviceType(device);
                }
                else if ("service".Equals(tokens[2]))
                {
                    string domain = tokens[1];
                    string serviceType = tokens[3] + ":" + tokens[4];
                    // For example, ST "urn:d:service:Scan:1" on device "abc" gives
                    // "uuid:abc::urn:d:service:Scan:1".
                    return GetUSNServiceType(device, domain, serviceType);
                }
            }
            else {
                logger.Warn("GetUSNForST: invalid ST header " + st);
            }
            return null;
        }

        private List<UPnPDevice> GetDevicesForST(string st)
        {
            if (SSDP_ALL.Equals(st))
            {
                // ssdp:all and upnp:rootdevice both return every registered device, since each is
                // advertised as a root device.
                return GetDevices();
            }
            if (UPNP_ROOTDEVICE.Equals(st))
            {
                return GetDevices();
            }
            if (st.StartsWith("uuid:"))
            {
                // Matches only when the ST is exactly "uuid:" followed by a device's Uuid.
                return GetDevices().FindAll(device => st.Equals("uuid:" + device.Uuid));
            }
            if (st.StartsWith("urn:"))
            {
                string[] tokens = st.Split(new char[] { ':' });
                if (tokens.Length != 5)
                {
                    logger.Debug("GetDevicesForST: invalid ST header " + st);
                    return null;
                }
                if ("device".Equals(tokens[2]))
                {
                    string domain = tokens[1];
                    string deviceType = tokens[3] + ":" + tokens[4];
                    // Domain and DeviceType must match exactly, version included, e.g. "Printer:1"
                    // does not match "Printer:2".
                    return GetDevices(domain, deviceType);
                }
                else if ("service".Equals(tokens[2]))
                {
                    string domain = tokens[1];
                    string serviceType = tokens[3] + ":" + tokens[4];
                    return GetDevicesWithService(domain, serviceType);
                }
            }
            else {
                logger.Debug("GetDevicesForST: invalid ST header " + st);
            }
            return null;
        }

        private List<UPnPDevice> GetDevices()
        {
            lock (devices)
            {
                // The copy is built under the lock, so callers can filter and send without holding
                // it.
                List<UPnPDevice> list = new List<UPnPDevice>();
                foreach (UPnPDevice device in devices.Values)
                {
                    list.Add(device);
                }
                return list;
            }
        }

        private List<UPnPDevice> GetDevices(string domain, string deviceType)
        {
            List<UPnPDevice> list = new List<UPnPDevice>();
            // Unlike its overloads, this loop reads the shared dictionary without taking the
            // devices lock.
            foreach (UPnPDevice device in devices.Values)
            {
                if (device.Domain.Equals(domain) && device.DeviceType.Equals(deviceType))
                {
                    list.Add(device);
                }
            }
            return list;
        }

        private List<UPnPDevice> GetDevicesWithService(string domain, string serviceType)
        {
            List<UPnPDevice> list = new List<UPnPDevice>();
            lock (devices)
            {
                foreach (UPnPDevice device in devices.Values)
                {
                    foreach (UPnPService service in device.Services)
                    {
                        if (service.Domain.Equals(domain) && service.ServiceType.Equals(serviceType))
                        {
                            // A device that lists the same service twice is still added only once,
                            // so it gets a single response.
                            if (!list.Contains(device))
                            {
                                list.Add(device);
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// For matching up location in advertisements. We change the host to the appropriate IP address.
        /// </summary>
        private string GetDeviceLocation(UPnPDevice device)
        {
            // device.Location must be an absolute URI, or the Uri constructor throws.
            Uri uri = new Uri(device.Location);
            return "http://" + Address + ":" + uri.Port + uri.PathAndQuery;
        }

        private void DebugMessage(string message)
        {
            // Used for per-packet details that would be noisy. They are logged only while
            // DebugRequests is set.
            if (DebugRequests) {
                logger.Debug(message);
            }
        }
    }
}
