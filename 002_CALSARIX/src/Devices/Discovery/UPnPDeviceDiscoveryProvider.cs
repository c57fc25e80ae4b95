/*
 * Publishes the local device over UPnP and turns UPnP announcements from peers into Device
 * entries. Start builds a UPnPDevice whose single PeerService carries the peer port, device type
 * name and service ids as state variables, registers it with a DescriptionServer and an SSDP
 * server, and subscribes to SSDP notifications. Alive notifications and scan results for
 * DOMAIN_NAME and SERVICE_TYPE reach AddDevice, which fetches the peer's description and SCPD on a
 * small thread pool, reads the variables back, creates or updates a Device and fires DeviceAdded;
 * byebye notifications fire DeviceRemoved. Start must come before StartScan and DeviceUpdated.
 */
using System;
using System.Collections.Generic;
using System.Net;

using CALSARIX.Devices.Discovery.MicroUPnP;
using CALSARIX.Webdav;

using log4net;

namespace CALSARIX.Devices.Discovery {
    public class UPnPDeviceDiscoveryProvider : DeviceDiscoveryProvider {
        private static readonly ILog logger = LogManager.GetLogger("UPnPDeviceDiscoveryProvider");

        /// <summary>
        /// Created lazily by Get.
        /// </summary>
        private static UPnPDeviceDiscoveryProvider instance;

        /// <summary>
        /// These three names must match on both sides: CreateUPnPDeviceForLocalDevice writes them
        /// as variables and AddDevice reads peers' values back by the same names.
        /// </summary>
        private const string PEER_PORT = "PeerPort";

        private const string DEVICE_TYPE = "DeviceType";

        private const string SERVICE_IDS = "ServiceIds";

        /// <summary>
        /// Notifications and searches only act on this domain together with SERVICE_TYPE.
        /// </summary>
        internal const string DOMAIN_NAME = "dramedex-com";

        internal const string SERVICE_TYPE = "PeerService:1";

        private const string SERVICE_ID = "PeerService";

        private const string UPNP_DEVICE_DOMAIN = "dramedex-com";

        private const string UPNP_DEVICE_TYPE = "CALSARIXDevice:1";

        /// <summary>
        /// Guards Start, Stop, DeviceUpdated and the scan calls; AddDevice and RemoveDevice read
        /// the shared fields without it.
        /// </summary>
        private object thisLock = new object();

        private bool started;

        /// <summary>
        /// Set by Start and cleared by Stop; a second Start before Stop throws.
        /// </summary>
        private LocalDevice localDevice;

        /// <summary>
        /// Socket timeout in milliseconds for the description GET; the SCPD GET does not set one
        /// here.
        /// </summary>
        private int descriptionGetTimeout = 1000;

        /// <summary>
        /// Number of worker threads fetching peer descriptions at once.
        /// </summary>
        private int descriptionGetThreads = 3;

        /// <summary>
        /// 30 000 ms, handed to the SSDP server as its NotifyDelay.
        /// </summary>
        private int ssdpNotifyDelay = 30 * 1000;

        private ThreadPoolExecutor deviceAddExecutor;

        internal SSDPMultiinterfaceServer ssdpServer;

        internal DescriptionServer descriptionServer;

        private SSDPMultiinterfaceSearch ssdpSearch;

        /// <summary>
        /// Locations whose description fetch is queued or running, so a burst of announcements for
        /// one peer starts only one fetch.
        /// </summary>
        private List<String> devicesToAdd = new List<String>();

        /// <summary>
        /// Maps each peer's description location to the Device built from it; nothing in this class
        /// removes entries.
        /// </summary>
        private Dictionary<string, Device> deviceLocations = new Dictionary<string, Device>();

        internal UPnPDeviceDiscoveryProvider() {
        }

        public override void Start(LocalDevice localDevice) {
            logger.Debug("Start");
            lock (thisLock) {
                if (this.localDevice != null)
                    throw new InvalidOperationException("localDevice is not null");
                this.localDevice = localDevice;

                deviceAddExecutor = new ThreadPoolExecutor(descriptionGetThreads);
                deviceAddExecutor.Start();

                UPnPDevice device = CreateUPnPDeviceForLocalDevice(localDevice);

                ssdpServer = new SSDPMultiinterfaceServer();
                ssdpServer.NotifyDelay = ssdpNotifyDelay;

                descriptionServer = new DescriptionServer(IPAddress.Any);

                // The handler is attached before the servers start; notifications arriving before
                // started is set are dropped by AddDevice and RemoveDevice.
                ssdpServer.NotifyServiceType += delegate(bool alive, bool updated, string location,
                        string domain, string serviceType) {
                    if (domain.Equals(DOMAIN_NAME)) {
                        if (serviceType.Equals(SERVICE_TYPE)) {
                            if (alive)
                                AddDevice(location, updated);
                            else
                                RemoveDevice(location);
                        }
                    }
                };

                ssdpServer.Start();
                descriptionServer.Start();

                // The description server goes first so device.Location already holds the
                // description URL when the device reaches the SSDP server.
                descriptionServer.AddDevice(device);
                ssdpServer.AddDevice(device);

                started = true;
            }
        }

        public override void DeviceUpdated(LocalDevice localDevice) {
            // started is read outside the lock, so a call before Start returns quietly.
            if (!started)
                return;
            lock (thisLock) {
                // A fresh UPnPDevice is built each time; ReplaceDevice swaps it in by Uuid, which
                // gives its service new SCPD paths.
                UPnPDevice device = CreateUPnPDeviceForLocalDevice(localDevice);
                descriptionServer.ReplaceDevice(device);
                ssdpServer.ReplaceDevice(device);
            }
        }

        public override void Stop() {
            logger.Debug("Stop");
            lock (thisLock) {
                if (!started) {
                    logger.Warn("Stop: UPnP device discovery provider is not started");
                    return;
                }
                // A running search is stopped here without firing ScanFinished, which only
                // StopScan does.
                if (ssdpSearch != null) {
                    ssdpSearch.Stop();
                    ssdpSearch = null;
                }
                deviceAddExecutor.Stop();
                deviceAddExecutor = null;

                ssdpServer.Stop();
                ssdpServer = null;
                descriptionServer.Stop();
                descriptionServer = null;

                localDevice = null;
                started = false;
            }
        }

        public override void StartScan() {
            logger.Debug("StartScan");
            lock (thisLock) {
                if (!started) {
                    logger.Error("StartScan: UPnP device discovery provider is not started");
                    throw new InvalidOperationException("UPnP device discovery provider is not started");
                }
                // Calling StartScan while a search runs keeps the existing search; search results
                // only add devices, never remove them.
                if (ssdpSearch == null) {
                    ssdpSearch = SSDPMultiinterfaceSearch
                            .SearchForService(DOMAIN_NAME, SERVICE_TYPE,
                                new SSDPSearchDelegate(delegate(String location, bool updated) {
                                    AddDevice(location, updated);
                                }
                            ));
                }
            }
        }

        public override void StopScan() {
            logger.Debug("StopScan");
            lock (thisLock) {
                if (ssdpSearch != null) {
                    ssdpSearch.Stop();
                    ssdpSearch = null;
                    // ScanFinished fires only when a search was actually running.
                    FireScanFinished();
                }
            }
        }

        public override bool IsScanning() {
            return ssdpSearch != null;
        }

        public override string GetName() {
            return "UPnP";
        }

        private UPnPDevice CreateUPnPDeviceForLocalDevice(LocalDevice localDevice) {
            DeviceInfo deviceInfo = localDevice.DeviceInfo;
            // PeerPort goes out as an i4 string, so LocalPeerPort 5000 becomes "5000"; a null type
            // name becomes an empty string; the service ids travel as the allowed value list of an
            // empty-valued variable.
            UPnPService service = new UPnPService(DOMAIN_NAME, SERVICE_TYPE, SERVICE_ID, DOMAIN_NAME,
                    new UPnPVariable(PEER_PORT, "i4", ""+localDevice.LocalPeerPort, new string[0]),
                    new UPnPVariable(DEVICE_TYPE, "string", (DeviceInfo.GetDeviceTypeName(deviceInfo.DeviceType))??"", new string[0]),
                    new UPnPVariable(SERVICE_IDS, "string", "",localDevice.LocalServiceIds)
            );
            UPnPDevice device = new UPnPDevice(deviceInfo.DeviceId, UPNP_DEVICE_DOMAIN,
                    UPNP_DEVICE_TYPE, service);
            device.Manufacturer = deviceInfo.Manufacturer;
            device.ModelName = deviceInfo.Model;
            device.FriendlyName = deviceInfo.DeviceName;

            return device;
        }

        private void AddDevice(string location, bool updated) {
            // These checks turn calls after Stop, or before Start finishes, into no-ops.
            if (!started)
                return;
            if (descriptionServer == null)
                return;
            if (deviceAddExecutor == null)
                return;

            // Own announcements are skipped; only the path is compared, so a location on any host
            // whose path equals one of this server's device paths is skipped too.
            if (descriptionServer.IsDeviceUrl(location))
                return;

            lock (deviceLocations) {
                // A known, online device announced again without the updated flag only gets a
                // DeviceAlive event and no refetch; new, updated or offline ones go on to a fetch.
                if (deviceLocations.ContainsKey(location) && !updated && deviceLocations[location].Online) {
                    FireDeviceAlive(deviceLocations[location]);
                    return;
                }
            }

            logger.Debug("AddDevice: location " + location);

            lock (devicesToAdd) {
                if (devicesToAdd.Contains(location)) {
                    logger.Debug("AddDevice: device is alredy in queue");
                    return;
                }
                devicesToAdd.Add(location);
            }

            // The fetch runs on the pool; any exception, such as a non-numeric port or a non-IP
            // host, is logged and ends the task.
            deviceAddExecutor.Submit(delegate() {
                try {
                    UPnPDevice parsedDevice;
                    HTTPClientRetransmit client = new HTTPClientRetransmit(location);
                    client.SoTimeout = descriptionGetTimeout;
                    using (HTTPResponse response = client.GET()) {
                        if (response.Status != HTTPStatus.OK) {
                            logger.Debug("AddDevice: wrong location url response status "+response.Status);
                            return;
                        }
                        parsedDevice = UPnPDeviceDescription.Parse(response.ReadContent());
                    }

                    UPnPService service = parsedDevice.FindServiceByType(SERVICE_TYPE);
                    if (service == null) {
                        logger.Debug("AddDevice: device has no PeerService:1 service");
                        return;
                    }

                    String scpdUrl = service.ScpdUrl;
                    int end = location.IndexOf('/', "http://".Length);
                    if (end == -1)
                        scpdUrl = location + scpdUrl;
                    else
                        scpdUrl = location.Substring(0, end) + scpdUrl;

                    client = new HTTPClientRetransmit(scpdUrl);
                    using (HTTPResponse response = client.GET()) {
                        if (response.Status != HTTPStatus.OK) {
                            logger.Debug("AddDevice: wrong scpd url response status "+response.Status);
                            return;
                        }
                        // Parsing fills service.Variables with the peer's state variables.
                        UPnPServiceDescription.Parse(service, response.ReadContent());
                    }

                    // A missing PeerPort variable leaves -1 here; only a present one with no value
                    // stops the add.
                    int peerPort = -1;
                    DeviceType? deviceType = null;
                    string[] serviceIds = null;

                    foreach (UPnPVariable variable in service.Variables) {
                        if (variable.Name.Equals(PEER_PORT)) {
                            if (variable.DefaultValue==null) {
                                logger.Warn("AddDevice: missing PeerPort value");
                                return;
                            }
                            // Convert.ToInt32 throws on a non-numeric value, which the catch below
                            // logs.
                            peerPort = Convert.ToInt32(variable.DefaultValue);
                        } else if (variable.Name.Equals(DEVICE_TYPE)) {
                            deviceType = DeviceInfo.GetDeviceTypeForName(variable.DefaultValue);
                        } else if (variable.Name.Equals(SERVICE_IDS)) {
                            serviceIds = variable.AllowedValueList;
                        }
                    }

                    // DeviceType is required; ServiceIds may stay null.
                    if (deviceType == null) {
                        logger.Warn("AddDevice: missing DeviceType value");
                        return;
                    }

                    DeviceInfo deviceInfo = new DeviceInfo(parsedDevice.FriendlyName,
                            parsedDevice.Uuid, parsedDevice.Manufacturer,
                            parsedDevice.ModelName, deviceType.Value);

                    // IPAddress.Parse needs a literal IP host in location; the port comes from the
                    // PeerPort variable, not from the URL.
                    IPEndPoint deviceAddress = new IPEndPoint(IPAddress.Parse(new Uri(location).Host), peerPort);
                    logger.Debug("AddDevice: device type: " + deviceType);

                    // The device list decides whether this is a new or an existing entry; the same
                    // Device is then stored under location for later alive and byebye events.
                    Device newDevice = localDevice.DeviceList.CreateOrUpdateDevice(deviceInfo);
                    newDevice.ServiceIds = serviceIds;
                    newDevice.SocketAddress = deviceAddress;
                    lock (deviceLocations) {
                        deviceLocations[location] = newDevice;
                    }
                    lock (devicesToAdd) {
                        devicesToAdd.Remove(location); // before the event, so a NOTIFY that follows it is not dropped
                    }
                    FireDeviceAdded(newDevice);
                } catch (Exception e) {
                    logger.Warn("AddDevice: exception is occured", e);
                } finally {
                    // Also clears the queue mark after early returns and exceptions; after the
                    // Remove above it finds nothing, which is harmless.
                    lock (devicesToAdd) {
                        devicesToAdd.Remove(location);
                    }
                }
            });
        }

        private void RemoveDevice(string location) {
            if (!started)
                return;
            if (descriptionServer.IsDeviceUrl(location))
                return;
            logger.Debug("RemoveDevice: location "+location);
            // Only locations that completed an add fire DeviceRemoved; the map entry stays, so a
            // later alive goes through the Online check in AddDevice.
            lock (deviceLocations) {
                if (!deviceLocations.ContainsKey(location))
                    return;
                Device device = deviceLocations[location];
                FireDeviceRemoved(device);
            }
        }

        /// <summary>
        /// Reads the address low byte first: 0x0100A8C0 gives 192.168.0.1.
        /// </summary>
        private static String AddressToString(uint address) {
            return ""+((address) & 255)+"."+((address>>8) & 255)+"."
                    +((address>>16) & 255)+"."+(address>>24);
        }

        /// <summary>
        /// Returns one shared provider, created on the first call.
        /// </summary>
        public static UPnPDeviceDiscoveryProvider Get() {
            if (instance == null)
                instance = new UPnPDeviceDiscoveryProvider();
            return instance;
        }
    }
}
