/*
 * Runs a local device by driving a local peer, a transaction manager, a pluggable discovery
 * provider, a device list and a set of hosted local services, which Start and Stop bring up and
 * down under one lock. Discovery events and peer requests feed the shared device list and an
 * alive-check queue; each sign of activity re-enqueues a device with deviceLastAliveInterval, and
 * the queue's callback marks a device offline unless it has a valid session with a connected
 * service. Incoming session, service and pairing requests reach the nested listener, which maps
 * the peer name to a listed device and asks the public events for an answer, optionally through a
 * Dispatcher. A discovery provider must be set before Start, and most remote operations throw
 * InvalidOperationException until Start has run.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using CALSARIX.Devices.Discovery;
using CALSARIX.Devices.Services;
using CALSARIX.Security;
using CALSARIX.Transactions;
using Microsoft.Win32;
using log4net;

namespace CALSARIX.Devices
{
    /// <summary>
    /// Local device facade. Gives API to all basic services.
    /// </summary>
    public class LocalDevice
    {
        /// <summary>
        /// Device pairing event.
        /// </summary>
        public event PairingDelegate Pairing;

        /// <summary>
        /// Session open event.
        /// </summary>
        public event SessionOpenDelegate SessionOpen;

        /// <summary>
        /// Local service event.
        /// </summary>
        public event ServiceOpenDelegate ServiceOpen;

        // Discovery service provider.
        private DeviceDiscoveryProvider deviceDiscoveryProvider;

        // Transaction manager.
        private TransactionManager transactionManager;

        // Known devices.
        private DeviceList deviceList;

        // Local device peer info.
        private LocalPeer localPeer;

        // Local peer services.
        private Dictionary<string, DeviceService> services = new Dictionary<string, DeviceService>();

        // Local device info.
        private DeviceInfo deviceInfo;

        // Time interval to check if device has no new activity.
        internal TimeSpan deviceLastAliveInterval = TimeSpan.FromMinutes(2);

        // Inner alive test thread.
        private DelayThread<Device> deviceAliveCheckThread;

        // Logger.
        private static readonly ILog log = LogManager.GetLogger("LocalDevice");

        // Object for syncronization.
        private object thisLock = new object();

        //
        // True, if device started before entering standby mode.
        //
        private bool wasStarted = false;

        // True, if local device is started.
        private bool started;

        /// <summary>
        /// Constructs LocalDevice with given device info and default DeviceList.
        /// </summary>
        /// <param name="deviceInfo">Device info.</param>
        public LocalDevice(DeviceInfo deviceInfo)
            :
            this(deviceInfo, new DeviceList())
        { }

        /// <summary>
        /// Constructs LocalDevice with given device info and custom DeviceList implementation.
        /// </summary>
        /// <param name="deviceInfo">Device info.</param>
        /// <param name="deviceList">Device list implementation.</param>
        public LocalDevice(DeviceInfo deviceInfo, DeviceList deviceList)
        {
            // The transaction manager is created here but only started in Start; PairWithAsync
            // queues pairing transactions on it and HandleDeviceOffline can stop a device's
            // transactions through it.
            this.transactionManager = new TransactionManager();

            this.localPeer = new LocalPeer();
            // The listener keeps a reference to this instance, so requests that the local peer
            // passes to it are answered from this object's device list, local services and events.
            this.localPeer.RequestListener = new LocalPeerListener(this);
            this.deviceInfo = deviceInfo;
            this.deviceList = deviceList;

            // The peer name is the local device id; remote peers are resolved the same way, since
            // GetDeviceForPeer looks a peer name up as a device id.
            this.localPeer.Name = deviceInfo.DeviceId;
            // Publishes the device type in the peer description under the "type" key, as the name
            // returned by DeviceInfo.GetDeviceTypeName.
            this.localPeer.PeerDescription.SetValue("type", DeviceInfo.GetDeviceTypeName(deviceInfo.DeviceType));

            // By default SSL is enabled
            this.EncryptTraffic = true;

            // The queue is given a callback that runs HandleDeviceOffline for a device;
            // DeviceAlive enqueues devices with deviceLastAliveInterval, while ServiceConnected
            // and DeviceRemoved take them out again.
            this.deviceAliveCheckThread = new DelayThread<Device>(device =>
                {
                    this.HandleDeviceOffline(device);
                });

            // Listener for standby mode
            SystemEvents.PowerModeChanged += (object sender, PowerModeChangedEventArgs e) =>
            {
                // The handler runs on whichever thread raises the system event, not under
                // thisLock; Stop and Restart take the lock themselves. Power modes other than
                // Suspend and Resume are ignored.
                switch (e.Mode)
                {
                    case PowerModes.Resume:

                        log.Debug("PowerModeChanged: resume, restarting local device");

                        // Restart only if it was started before suspension
                        if (this.wasStarted)
                        {
                            // Restart calls Stop only if started, so a resume after some other
                            // Stop still ends in Start, which throws if no discovery provider is
                            // set.
                            this.Restart();
                            // Clearing the flag means a second Resume without a Suspend in between
                            // does nothing; if Restart throws, the flag stays true and the next
                            // Resume tries again.
                            this.wasStarted = false;
                        }

                        break;

                    case PowerModes.Suspend:

                        log.Debug("PowerModeChanged: suspend, stopping local device");

                        // Will start it after wakeup only if it is running now
                        this.wasStarted = this.started;
                        // wasStarted is captured before Stop clears started; if the device was
                        // already stopped, Stop only logs a warning and returns.
                        this.Stop();

                        break;
                }
            };
        }
                        

        /// <summary>
        /// Starts local device functioning.
        /// </summary>
        public void Start()
        {
            log.Debug("Start");

            // Start, Stop, Restart, the discovery provider setter, the local service add and
            // remove methods and several remote operations share thisLock.
            lock (this.thisLock)
            {
                // A second Start returns after a warning, so components are never started twice by
                // this method.
                if (this.started)
                {
                    log.Warn("Start: local device is already started");
                    return;
                }

                // The provider is checked before anything starts, so a missing provider throws
                // with every component still stopped and started still false.
                if (this.deviceDiscoveryProvider == null)
                {
                    log.Error("Start: deviceDiscoveryProvider is null");
                    throw new InvalidOperationException("deviceDiscoveryProvider is null");
                }

                // Transactions, alive checking and the peer come up before discovery, so the
                // handlers that discovery events trigger, which enqueue devices and look up peers,
                // find those components already running; local services start last.
                this.transactionManager.Start();

                this.deviceAliveCheckThread.Start();

                this.localPeer.Start();

                // mark all known devices with pairing infos
                foreach (Device d in this.DeviceList.GetDevices())
                {
                    // Recomputes each listed device's Paired flag from whether the local peer
                    // holds a peer under the device id, e.g. a listed device with no stored peer
                    // becomes unpaired even if it was marked paired before.
                    d.Paired = this.GetPeerForDevice(d) != null;
                }

                this.deviceDiscoveryProvider.Start(this);

                foreach (DeviceService ds in this.services.Values)
                {
                    log.Debug("Start: starting service " + ds.GetServiceId());
                    // Each service receives this device as its host; if one throws, the exception
                    // leaves Start with started still false and the remaining services are not
                    // started.
                    ds.Start(this);
                }

                // started is set only after every step above returned normally.
                this.started = true;
            }
        }

        /// <summary>
        /// Restarts execution of local device.
        /// </summary>
        public void Restart()
        {
            log.Debug("Restart");

            // C# locks are re-entrant for the owning thread, so Stop and Start take thisLock again
            // inside this block; holding it across both keeps other locked callers from running
            // between the stop and the start.
            lock (this.thisLock)
            {
                // On a stopped device Restart skips Stop and its warning, and behaves like Start.
                if (this.started)
                    this.Stop();

                this.Start();
            }
        }

        /// <summary>
        /// Stops local device functioning.
        /// </summary>
        public void Stop()
        {
            log.Debug("Stop");

            lock (this.thisLock)
            {
                if (!this.started)
                {
                    log.Warn("Stop: local device is already stopped");
                    return;
                }

                // Shutdown order differs from Start: the alive queue stops first, then every local
                // service, the transaction manager, the discovery provider and finally the peer.
                this.deviceAliveCheckThread.Stop();

                foreach (DeviceService ds in this.services.Values)
                {
                    ds.Stop();
                }

                this.transactionManager.Stop();

                this.deviceDiscoveryProvider.Stop();

                this.localPeer.Stop();

                // If any component's Stop throws, started stays true, so a later Stop call runs
                // the whole sequence again.
                this.started = false;
            }
        }

        /// <summary>
        /// Gives access to device list.
        /// </summary>
        public DeviceList DeviceList
        {
            get { return this.deviceList; }
        }

        /// <summary>
        /// Gives access to local peer.
        /// </summary>
        public LocalPeer LocalPeer
        {
            get { return this.localPeer; }
        }

        /// <summary>
        /// Gives access to peer key storage.
        /// </summary>
        public IPeerKeyStorage PeerKeyStorage
        {
            get { return this.localPeer.PeerKeyStorage; }
            // The key storage lives on the local peer; this property only forwards to it.
            set { this.localPeer.PeerKeyStorage = value; }
        }

        /// <summary>
        /// Searches device having this peer paired.
        /// </summary>
        /// <param name="peer">Peer.</param>
        /// <returns>Device with paired peer.</returns>
        public Device GetDeviceForPeer(Peer peer)
        {
            // Peer names equal device ids here, so the lookup goes by name through the device
            // list.
            return this.GetDeviceForPeer(peer.Name);
        }

        /// <summary>
        /// Gets device for peer name.
        /// </summary>
        /// <param name="peerName">Peer name.</param>
        /// <returns>Deivce.</returns>
        public Device GetDeviceForPeer(string peerName)
        {
            // Returns whatever the device list gives for the id; the listener treats a null result
            // as a request from an unknown device.
            return this.deviceList.GetDeviceById(peerName);
        }

        /// <summary>
        /// Searches device having this service registered.
        /// </summary>
        /// <param name="service">Service.</param>
        /// <returns>Device with opened service.</returns>
        public Device GetDeviceForService(Service service)
        {
            // Resolves the service to its session's peer and then to a device, so it needs a
            // service attached to a session.
            Peer peer = service.Session.Peer;
            return this.GetDeviceForPeer(peer);
        }

        /// <summary>
        /// Gets peer for device.
        /// </summary>
        /// <param name="device">Device.</param>
        /// <returns>Peer.</returns>
        public Peer GetPeerForDevice(Device device)
        {
            // A null result means no peer is stored under the device id, which this class treats
            // as not paired.
            return this.localPeer.GetPeer(device.Id);
        }

        /// <summary>
        /// Enables or disables SSL traffic encryption.
        /// </summary>
        public bool EncryptTraffic { get; set; }

        /// <summary>
        /// Gets or sets whether local peer disables TLS.
        /// </summary>
        public bool DisableTls
        {
            get { return this.localPeer.DisableTls; }
            set { this.localPeer.DisableTls = value; }
        }

        /// <summary>
        /// Gets or sets device discovery provider.
        /// </summary>
        public DeviceDiscoveryProvider DeviceDiscoveryProvider
        {
            get { return this.deviceDiscoveryProvider; }

            set
            {
                // Logged before the lock and the started check, so an attempt that is then refused
                // still appears in the log.
                log.Debug("SetDeviceDiscoveryProvider: " + (value != null ? value.GetName() : "null"));

                lock (this.thisLock)
                {
                    // Start and Stop call whichever provider is held at that moment, so changes
                    // are only allowed while stopped; swapping while running would stop a
                    // different provider than the one started.
                    if (this.started)
                    {
                        log.Error("SetDeviceDiscoveryProvider: cannot change device discovery provider, when device is started.");
                        throw new InvalidOperationException("cannot change device discovery provider, when device is started.");
                    }

                    // Handlers are detached from the old provider first so its later events no
                    // longer reach this device; assigning the same provider again detaches and
                    // re-attaches, leaving each handler attached once.
                    if (this.deviceDiscoveryProvider != null)
                    {
                        this.deviceDiscoveryProvider.DeviceAdded -= deviceDiscoveryProvider_DeviceAdded;
                        this.deviceDiscoveryProvider.DeviceRemoved -= deviceDiscoveryProvider_DeviceRemoved;
                        this.deviceDiscoveryProvider.DeviceAlive -= deviceDiscoveryProvider_DeviceAlive;
                    }

                    this.deviceDiscoveryProvider = value;

                    // null is accepted and leaves no provider attached; Start then throws until
                    // one is set.
                    if (this.deviceDiscoveryProvider != null)
                    {
                        this.deviceDiscoveryProvider.DeviceAdded += deviceDiscoveryProvider_DeviceAdded;
                        this.deviceDiscoveryProvider.DeviceRemoved += deviceDiscoveryProvider_DeviceRemoved;
                        this.deviceDiscoveryProvider.DeviceAlive += deviceDiscoveryProvider_DeviceAlive;
                    }
                }
            }
        }

        // Sets device to no longer available.
        private void deviceDiscoveryProvider_DeviceRemoved(Device device)
        {
            // A removal event for a device that is not listed is ignored.
            if (!this.deviceList.HasDevice(device))
                return;

            // HandleDeviceOffline returns early when the device still has a connected service,
            // leaving it online; the device leaves the alive queue either way.
            this.HandleDeviceOffline(device);

            this.deviceAliveCheckThread.Remove(device);
        }

        // Adds new device to device list.
        private void deviceDiscoveryProvider_DeviceAdded(Device device)
        {
            // Pairing is recomputed on every add, so a rediscovered device reflects the peers
            // currently stored.
            device.Paired = this.GetPeerForDevice(device) != null;

            // A device already listed is updated instead of added a second time.
            if (!this.deviceList.HasDevice(device))
            {
                this.deviceList.AddDevice(device);
            }
            else
            {
                this.deviceList.UpdateDevice(device);
            }

            // Discovery counts as activity: the device is set online and its inactivity check
            // restarted.
            this.deviceList.SetDeviceOnline(device, true);
            this.DeviceAlive(device);
        }

        // Updates device time alive.
        private void deviceDiscoveryProvider_DeviceAlive(Device device)
        {
            // Alive notifications only restart the inactivity check; unlike DeviceAdded they do
            // not set the device online or update its entry.
            this.DeviceAlive(device);
        }

        /// <summary>
        /// Gets local device info.
        /// </summary>
        public DeviceInfo DeviceInfo
        {
            get { return this.deviceInfo; }
        }

        /// <summary>
        /// Gets or sets device name.
        /// </summary>
        public string Name
        {
            get { return this.deviceInfo.DeviceName; }
            set
            {
                // DeviceInfo is replaced by a new instance with only the name changed; id,
                // manufacturer, model and type are copied from the old one.
                this.deviceInfo = new DeviceInfo(value, this.deviceInfo.DeviceId, this.deviceInfo.Manufacturer,
                    this.deviceInfo.Model, this.deviceInfo.DeviceType);

                // The provider is told of the change only while started; while stopped only the
                // stored info changes.
                if (this.started)
                    this.DeviceDiscoveryProvider.DeviceUpdated(this);
            }
        }

        /// <summary>
        /// Gets device ID.
        /// </summary>
        public string Id
        {
            get { return this.deviceInfo.DeviceId; }
        }

        /// <summary>
        /// Gets transaction manager.
        /// </summary>
        public TransactionManager TransactionManager
        {
            get { return this.transactionManager; }
        }

        /// <summary>
        /// Gets local peer port.
        /// </summary>
        public int LocalPeerPort
        {
            get { return this.localPeer.Port; }
        }

        /// <summary>
        /// Specifies the dispatcher to call all incoming events from LocalPeer on.
        /// This is useful when UI frameworks (like WPF) demands all UI changes to be done in a single dispatcher thread.
        /// </summary>
        public Dispatcher EventsDispatcher { get; set; }

        /// <summary>
        /// Stop all device transactions when device goes offline due to disconnection or timeout.
        /// </summary>
        public bool StopTransactionsWhenDeviceOffline { get; set; }

        /// <summary>
        /// Adds custom local service to device.
        /// </summary>
        /// <param name="service">Device service.</param>
        public void AddLocalService(DeviceService service)
        {
            lock (this.thisLock)
            {
                // The dictionary is keyed by GetServiceId, so adding a service whose id is already
                // present overwrites the stored entry; the replaced service is not stopped here.
                this.services[service.GetServiceId()] = service;

                // A service added before Start is started by Start; one added while running is
                // started now and discovery is told the local service set changed.
                if (this.started)
                {
                    service.Start(this);
                    this.deviceDiscoveryProvider.DeviceUpdated(this);
                }
            }
        }

        /// <summary>
        /// Removes local service from device.
        /// </summary>
        /// <param name="serviceId">Service id.</param>
        public void RemoveLocalService(string serviceId)
        {
            // Unknown ids are logged and ignored instead of throwing.
            DeviceService service = this.GetLocalService(serviceId);

            if (service == null)
            {
                log.Debug("RemoveLocalService: no such service " + serviceId);
                return;
            }

            this.RemoveLocalService(service);
        }

        /// <summary>
        /// Gets local service ids.
        /// </summary>
        internal string[] LocalServiceIds
        {
            get
            {
                // ToArray copies the keys, so callers get a snapshot that later adds and removes
                // do not change.
                return this.services.Keys.ToArray();
            }
        }

        /// <summary>
        /// Removes local service from device.
        /// </summary>
        /// <param name="service">Service.</param>
        public void RemoveLocalService(DeviceService service)
        {
            lock (this.thisLock)
            {
                // The finally removes the entry even if the service's Stop throws; that exception
                // then propagates and discovery is not notified.
                try
                {
                    if (this.started)
                        service.Stop();
                }
                finally
                {
                    this.services.Remove(service.GetServiceId());
                }

                if (this.started)
                    this.deviceDiscoveryProvider.DeviceUpdated(this);
            }
        }

        /// <summary>
        /// Gets local service by ID.
        /// </summary>
        /// <param name="serviceId">Service id.</param>
        /// <returns>Service.</returns>
        public DeviceService GetLocalService(string serviceId)
        {
            // Returns null for an unknown id; a null id makes the dictionary throw
            // ArgumentNullException.
            if (!this.services.ContainsKey(serviceId))
            {
                return null;
            }

            return this.services[serviceId];
        }

        /// <summary>
        /// Creates transaction for initiating pairing with other device.
        /// After returned transaction is done session is paired.
        /// </summary>
        /// <param name="device">Device to pair to.</param>
        /// <returns>Pairing transaction handle.</returns>
        public PairTransaction PairWithAsync(Device device)
        {
            log.Debug("pairWithAsync: " + device);

            // Only the started check happens here; the method returns the transaction it queues,
            // and the cast throws InvalidCastException if AddOutgoingTransaction returns an object
            // that is not a PairTransaction.
            if (!this.started)
            {
                log.Error("pairWith: local device is not started");
                throw new InvalidOperationException("local device is not started");
            }

            return (PairTransaction)this.transactionManager.AddOutgoingTransaction(new PairTransaction(this, device));
        }

        /// <summary>
        /// Initiation method for custom pairing implementation.
        /// </summary>
        /// <param name="device">Device to pair with.</param>
        /// <returns>Password.</returns>
        public string InitiatePairing(Device device)
        {
            // Neither this method nor FinishPairing checks started or takes thisLock; both forward
            // to the local peer with the device's socket address and id.
            log.Debug("initiatePairing: " + device);

            // Activity is recorded before and after the peer call, so the inactivity check
            // restarts again from the moment the call returns.
            this.DeviceAlive(device);
            string password = this.localPeer.InitiatePairing(device.SocketAddress, device.Id);
            this.DeviceAlive(device);

            return password;
        }

        /// <summary>
        /// Finish method for custom pairing implementation.
        /// </summary>
        /// <param name="device">Device to pair with.</param>
        /// <param name="password">Pairing password.</param>
        public void FinishPairing(Device device, string password, string data)
        {
            log.Debug("finishPairing: " + device + " " + data);

            this.localPeer.FinishPairing(device.SocketAddress, device.Id, password, data);
            this.DeviceAlive(device);

            // The device is marked paired only after the peer call returns; if FinishPairing on
            // the peer throws, the flag is left unchanged.
            this.deviceList.SetDevicePaired(device, true);
        }

        /// <summary>
        /// Initiates device pairing. Blocks until pairing is done.
        /// </summary>
        /// <param name="device">Device to pair to.</param>
        /// <param name="password">Pairing password.</param>
        /// <returns>True, if pairing was successfull.</returns>
        public bool PairWith(Device device, string password)
        {
            log.Debug("PairWith: " + device);

            bool result;

            // The lock is held for the whole pairing exchange, so lifecycle and local service
            // changes wait until it returns.
            lock (this.thisLock)
            {
                if (!this.started)
                {
                    log.Error("PairWith: local device is not started");
                    throw new InvalidOperationException("local device is not started");
                }

                this.DeviceAlive(device);
                result = this.localPeer.PairWith(device.SocketAddress, device.Id, password);
                this.DeviceAlive(device);

                log.Debug("PairWith: device " + device.ToString() + " pair result is " + result);

                // A false result leaves the device's pairing flag as it was.
                if (result)
                {
                    this.deviceList.SetDevicePaired(device, true);
                }
            }

            return result;
        }

        /// <summary>
        /// Removes device pairing.
        /// </summary>
        /// <param name="device">Device to remove.</param>
        public void RemovePairing(Device device)
        {
            log.Debug("RemovePairing: " + device);

            lock (this.thisLock)
            {
                if (!this.started)
                {
                    log.Error("RemovePairing: local device is not started");
                    throw new InvalidOperationException("local device is not started");
                }

                // Relies on the device's Paired flag, which Start, DeviceAdded, the pairing
                // methods and the listener's pairing callbacks keep, rather than on the peer
                // store.
                if (!device.Paired)
                {
                    log.Warn("removePairing: device is not paired " + device.ToString());
                    return;
                }

                Peer peer = this.GetPeerForDevice(device);

                this.localPeer.RemovePairing(device.SocketAddress, peer.Name);
                // The device is marked unpaired only if the peer call returned without throwing.
                this.deviceList.SetDevicePaired(device, false);
            }
        }

        /// <summary>
        /// Gets service with given id. Opens session and connects to service if needed.
        /// </summary>
        /// <param name="device">Device containing service.</param>
        /// <param name="serviceId">Service id to search.</param>
        /// <returns>Found service.</returns>
        public Service FindOrOpenDeviceService(Device device, string serviceId)
        {
            lock (this.thisLock)
            {
                log.Debug("FindOrOpenDeviceService: " + device.ToString() + " " + serviceId);

                if (!this.started)
                {
                    log.Error("FindOrOpenDeviceService: local device is not started");
                    throw new InvalidOperationException("local device is not started");
                }

                // An unpaired device throws SecureCommException rather than
                // InvalidOperationException, so callers can tell it apart from a stopped local
                // device.
                Peer peer = this.GetPeerForDevice(device);

                if (peer == null)
                {
                    log.Error("FindOrOpenDeviceService: device is not paired " + device.ToString() + " " + serviceId);
                    throw new SecureCommException("device is not paired " + device.ToString() + " " + serviceId);
                }

                // With no session, a new one is opened and service stays null so it is opened
                // below; with an existing session, the session is first asked for the service.
                Session session = this.localPeer.FindSession(peer);
                Service service = null;

                if (session == null)
                {
                    session = this.localPeer.OpenSession(device.SocketAddress, peer.Name);
                }
                else
                {
                    service = session.GetService(serviceId);
                }

                // A cached but invalid service makes the session count as lost: it is reported to
                // the peer and the whole lookup runs again, inside the same re-entrant lock.
                if (service != null && !service.Valid)
                {
                    log.Debug("FindOrOpenDeviceService: session is lost");
                    this.localPeer.LostSession(session);
                    return this.FindOrOpenDeviceService(device, serviceId);
                }

                if (service == null)
                {
                    try
                    {
                        // A SessionLostException while opening leads to the same report-and-retry
                        // path as an invalid cached service.
                        service = this.localPeer.OpenService(session, serviceId);
                    }
                    catch (SessionLostException)
                    {
                        // Drop the lost session and retry with a new one
                        log.Debug("FindOrOpenDeviceService: session is lost");
                        this.localPeer.LostSession(session);
                        return this.FindOrOpenDeviceService(device, serviceId);
                    }
                }

                // Only a service that was found or opened counts as activity for the device.
                this.DeviceAlive(device);

                return service;
            }
        }

        /// <summary>
        /// Sends custom access request and returns granted rights.
        /// </summary>
        /// <param name="service">Service to apply access request.</param>
        /// <param name="accessRequest">Requested rights.</param>
        /// <returns>Granted access rights.</returns>
        public AccessResponse SendAccessRequest(Service service, AccessRequest accessRequest)
        {
            log.Debug("SendAccessRequest: " + service + " " + accessRequest);

            if (!this.started)
            {
                log.Error("SendAccessRequest: local device is not started");
                throw new InvalidOperationException("local device is not started");
            }

            // This call takes no lock; the remote request is sent first and the device lookup
            // happens afterwards.
            AccessResponse accessResponse = this.localPeer.SendAccessRequest(service, accessRequest);

            Peer peer = service.Session.Peer;
            Device device = this.GetDeviceForPeer(peer);

            // Even when a remote answer was received, a peer with no listed device yields a Deny
            // response in its place, and no activity is recorded.
            if (device == null)
            {
                log.Warn("SendAccessRequest: BUG peer has no corresponding device " + peer.Name);
                return new AccessResponse(RequestAnswer.Deny);
            }
            this.DeviceAlive(device);

            return accessResponse;
        }

        /// <summary>
        /// Close given service.
        /// </summary>
        /// <param name="service">Service to disconnect.</param>
        public void CloseService(Service service)
        {
            lock (this.thisLock)
            {
                log.Debug("CloseService: " + service.ToString());

                if (!this.started)
                {
                    log.Error("closeService: local device is not started");
                    throw new InvalidOperationException("local device is not started");
                }

                this.localPeer.CloseService(service);
            }
        }

        /// <summary>
        /// Close session with given device.
        /// </summary>
        /// <param name="device">Device with a session.</param>
        public void CloseSession(Device device)
        {
            log.Debug("CloseSession: " + device.ToString());

            // Not under thisLock; an unpaired device throws, while a missing session is treated as
            // already closed and returns quietly.
            if (!this.started)
            {
                log.Error("CloseSession: local device is not started");
                throw new InvalidOperationException("local device is not started");
            }

            Peer peer = this.GetPeerForDevice(device);

            if (peer == null)
            {
                log.Error("CloseSession: device is not paired " + device.ToString());
                throw new SecureCommException("device is not paired " + device.ToString());
            }

            Session session = this.localPeer.FindSession(peer);

            if (session == null)
            {
                log.Debug("closeSession: device session is already closed " + device.ToString());
                return;
            }

            this.localPeer.CloseSession(session);
        }

        /// <summary>
        /// Sets peer pairing password.
        /// </summary>
        /// <param name="device">Remote device.</param>
        /// <param name="password">Pairing password.</param>
        public void SetDevicePairPassword(Device device, string password)
        {
            this.SetDevicePairPassword(device.Id, password);
        }

        /// <summary>
        /// Sets peer pairing password.
        /// </summary>
        /// <param name="deviceId">Remote device id.</param>
        /// <param name="password">Pairing password.</param>
        public void SetDevicePairPassword(string deviceId, string password)
        {
            lock (this.thisLock)
            {
                // The password is stored on the local peer under the device id, whether or not the
                // device is started.
                this.localPeer.SetPeerPairPassword(deviceId, password);
            }
        }

        // Fires Pairing event.
        private RequestAnswer FirePairing(Device device)
        {
            // With no subscriber the answer is Deny. With several subscribers, invoking the
            // multicast delegate returns the last handler's result.
            if (this.Pairing == null)
            {
                return RequestAnswer.Deny;
            }

            if (this.EventsDispatcher != null)
            {
                // Dispatcher.Invoke runs the handler synchronously on the dispatcher's thread and
                // returns its result as object, which is cast back to RequestAnswer; the caller
                // waits meanwhile.
                return (RequestAnswer)this.EventsDispatcher.Invoke(this.Pairing, device);
            }
            else
            {
                return this.Pairing(device);
            }
        }

        // Fires SessionOpen event.
        private RequestAnswer FireSessionOpen(Device device)
        {
            // Same pattern as FirePairing: Deny without subscribers, otherwise the handler's
            // answer, through the dispatcher if one is set.
            if (this.SessionOpen == null)
            {
                return RequestAnswer.Deny;
            }

            if (this.EventsDispatcher != null)
            {
                return (RequestAnswer)this.EventsDispatcher.Invoke(this.SessionOpen, device);
            }
            else
            {
                return this.SessionOpen(device);
            }
        }

        // Fires ServiceOpen event.
        private RequestAnswer FireServiceOpen(Device device, DeviceService requestedService)
        {
            // Same pattern again, passing both the remote device and the local service it asked to
            // open.
            if (this.ServiceOpen == null)
            {
                return RequestAnswer.Deny;
            }

            if (this.EventsDispatcher != null)
            {
                return (RequestAnswer)this.EventsDispatcher.Invoke(this.ServiceOpen, device, requestedService);
            }
            else
            {
                return this.ServiceOpen(device, requestedService);
            }
        }

        //
        // Invalidates device.
        //
        private void HandleDeviceOffline(Device device)
        {
            // Maybe alive expired but connection still exists due to session and services alive transactions
            if (this.IsDeviceConnected(device))
            {
                log.Debug("handleDeviceOffline: device is connected" + device);
                return;
            }

            // A device without a stored peer is still marked offline; only a paired one has its
            // peer session invalidated first.
            Peer peer = this.GetPeerForDevice(device);

            if (peer == null)
            {
                log.Debug("handleDeviceOffline: device has no corresponding peer " + device.ToString());
            }
            else
            {
                this.localPeer.InvalidatePeerSession(peer);
            }

            this.deviceList.SetDeviceOnline(device, false);

            // The device's transactions are stopped only when StopTransactionsWhenDeviceOffline is
            // set; while it stays false, they keep running after the device goes offline.
            if (this.StopTransactionsWhenDeviceOffline)
            {
                this.transactionManager.StopDeviceTransactions(device);
            }
        }

        //
        // Restarts device alive timeout check.
        //
        private void DeviceAlive(Device device)
        {
            // Every call enqueues the device again with deviceLastAliveInterval, two minutes
            // unless internal code reassigns the field.
            this.deviceAliveCheckThread.Enqueue(device, this.deviceLastAliveInterval);
        }

        /// <summary>
        /// True only when a stored peer, its session, the session's validity and at least one valid
        /// and connected service all hold; e.g. a valid session whose only service is disconnected
        /// counts as not connected.
        /// </summary>
        private bool IsDeviceConnected(Device device)
        {
            Peer peer = this.GetPeerForDevice(device);

            if (peer == null)
                return false;

            Session session = this.localPeer.FindSession(peer);

            if (session == null)
                return false;

            if (!session.Valid)
                return false;

            foreach (Service service in session.GetServices())
            {
                if (service.Valid && service.Connected)
                    return true;
            }

            return false;
        }

        //
        // Implements local peer listener.
        //
        private class LocalPeerListener : ILocalPeerRequestListener
        {
            /// <summary>
            /// Being nested, the listener reads the owner's private services dictionary and calls
            /// its private helpers directly.
            /// </summary>
            private LocalDevice localDevice;

            public LocalPeerListener(LocalDevice localDevice)
            {
                this.localDevice = localDevice;
            }

            public RequestAnswer AcceptSessionOpen(Peer peer)
            {
                log.Debug("SessionOpen: " + peer.ToString());

                // Session requests from peers with no listed device are denied before any event
                // fires or activity is recorded.
                Device device = this.localDevice.GetDeviceForPeer(peer);

                if (device == null)
                {
                    log.Warn("SessionOpen: request from peer, that has no corresponding device: " + peer.ToString());
                    return RequestAnswer.Deny;
                }

                this.localDevice.DeviceAlive(device);

                return this.localDevice.FireSessionOpen(device);
            }

            public void SetupSession(Session session)
            {
            }

            public void SessionClose(Session session)
            {
                // Each service of the closing session whose id matches a local service is passed
                // to that service's ServiceClose; services with unknown ids are skipped.
                foreach (Service service in session.GetServices())
                {
                    if (!this.localDevice.services.ContainsKey(service.Id))
                        continue;
                    DeviceService deviceService = this.localDevice.services[service.Id];
                    deviceService.ServiceClose(service);
                }
            }

            public RequestAnswer AcceptServiceOpen(Session session, string serviceId)
            {
                // Unknown service ids are denied without asking the ServiceOpen handlers.
                if (!this.localDevice.services.ContainsKey(serviceId))
                {
                    log.Warn("ServiceOpen: unknown service: " + session + " " + serviceId);
                    return RequestAnswer.Deny;
                }

                log.Debug("ServiceOpen");

                DeviceService localService = this.localDevice.services[serviceId];
                Device device = this.localDevice.GetDeviceForPeer(session.Peer);

                if (device == null)
                {
                    log.Warn("serviceOpen: request from unknown device: " + session + " " + serviceId);
                    return RequestAnswer.Deny;
                }

                this.localDevice.DeviceAlive(device);

                // The handlers' answer is returned as is; the branch below only adds a log entry
                // for answers other than Allow.
                RequestAnswer requestAnswer = this.localDevice.FireServiceOpen(device, localService);

                if (requestAnswer != RequestAnswer.Allow)
                {
                    log.Debug("serviceOpen: request answer: " + requestAnswer);
                    return requestAnswer;
                }

                return RequestAnswer.Allow;
            }

            public void SetupService(Service service)
            {
                log.Debug("setupService: start setup " + service.ToString());

                // The local service is looked up by the remote service's Id; unknown ids are only
                // logged, and ServiceClose below does the same.
                if (!this.localDevice.services.ContainsKey(service.Id))
                {
                    log.Warn("SetupService: unknown service: " + service.ToString());
                    return;
                }

                DeviceService localService = this.localDevice.services[service.Id];
                localService.ServiceOpen(service);

                log.Debug("SetupService: " + service.ToString());
            }

            public void ServiceClose(Service service)
            {
                log.Debug("ServiceClose");

                if (!this.localDevice.services.ContainsKey(service.Id))
                {
                    log.Warn("ServiceClose: unknown service: " + service.ToString());
                    return;
                }

                DeviceService localService = this.localDevice.services[service.Id];
                localService.ServiceClose(service);
            }

            public RequestAnswer AcceptPairing(string peerName, IPEndPoint socketAddress)
            {
                log.Debug("AcceptPairing");

                Device device = this.localDevice.GetDeviceForPeer(peerName);

                if (device == null)
                {
                    log.Warn("AcceptPairing: request from unknown device: " + peerName + " " + socketAddress);
                    // Unlike the session and service checks, an unknown peer gets Wait rather than
                    // Deny, and no Pairing event fires.
                    return RequestAnswer.Wait;
                }

                this.localDevice.DeviceAlive(device);

                return this.localDevice.FirePairing(device);
            }

            public void PairingIsDone(Peer peer)
            {
                log.Debug("PairingIsDone");

                Device device = this.localDevice.GetDeviceForPeer(peer);

                if (device == null)
                {
                    log.Warn("PairingIsDone: BUG peer has no corresponding device " + peer.Name);
                    return;
                }

                this.localDevice.DeviceAlive(device);
                // PairingIsDone and PairingIsRemoved set the device's pairing flag when the peer
                // reports a change, matching what PairWith, FinishPairing and RemovePairing set
                // after their own calls.
                this.localDevice.deviceList.SetDevicePaired(device, true);
            }

            public void PairingIsRemoved(Peer peer)
            {
                log.Debug("PairingIsRemoved");

                Device device = this.localDevice.GetDeviceForPeer(peer);

                if (device == null)
                {
                    log.Warn("pairingIsDone: BUG peer has no corresponding device " + peer.Name);
                    return;
                }

                this.localDevice.DeviceAlive(device);
                this.localDevice.deviceList.SetDevicePaired(device, false);
            }

            public bool IsUntrustedSessionAllowed(IPEndPoint socketAddress)
            {
                // Every untrusted session request is refused, whatever the address.
                return false;
            }

            public AccessResponse ServiceAccessRequest(Service service, AccessRequest accessRequest)
            {
                log.Debug("ServiceAccessRequest: " + service.ToString() + " " + accessRequest);

                // Unknown services and services whose peer has no listed device are denied before
                // any activity is recorded.
                if (!this.localDevice.services.ContainsKey(service.Id))
                {
                    log.Warn("ServiceAccessRequest: unknown service: " + service.ToString());
                    return new AccessResponse(RequestAnswer.Deny);
                }

                Device device = this.localDevice.GetDeviceForService(service);
                if (device == null)
                {
                    log.Warn("ServiceAccessRequest: BUG service has no corresponding device " + service);
                    return new AccessResponse(RequestAnswer.Deny);
                }

                this.localDevice.DeviceAlive(device);

                // A response already stored on the service is returned without asking the local
                // service; only otherwise does the local service decide.
                if (service.AccessResponse != null)
                {
                    return service.AccessResponse;
                }

                // Call service custom implementation
                DeviceService localService = this.localDevice.services[service.Id];
                return localService.ServiceAccessRequest(device, service, accessRequest);
            }

            public void ServiceAccessGranted(Service service)
            {
                Device device = this.localDevice.GetDeviceForService(service);

                if (device == null)
                {
                    log.Warn("ServiceDisconnected: BUG service has no corresponding device " + service);
                    return;
                }

                // The grant reaches the local service only when both the device and the service id
                // are known; either miss is only logged.
                if (!this.localDevice.services.ContainsKey(service.Id))
                {
                    log.Warn("ServiceAccessRequest: BUG unknown service: " + service.ToString());
                    return;
                }

                // Call service custom implementation
                DeviceService localService = this.localDevice.services[service.Id];
                localService.ServiceAccessGranted(device, service);
            }

            public void ServiceConnected(Service service)
            {
                Peer peer = service.Session.Peer;
                Device device = this.localDevice.GetDeviceForPeer(peer);

                if (device == null)
                {
                    log.Warn("ServiceConnected: BUG peer has no corresponding device " + peer.Name);
                    return;
                }

                // A connected service takes the device out of the alive queue, so no inactivity
                // check runs for it until activity or a disconnect enqueues it again.
                this.localDevice.deviceAliveCheckThread.Remove(device);
            }

            public void ServiceDisconnected(Service service)
            {
                // The inactivity check restarts only when no other valid, connected service
                // remains; otherwise the device stays out of the queue.
                Device device = this.localDevice.GetDeviceForService(service);

                if (device == null)
                {
                    log.Warn("ServiceDisconnected: BUG service has no corresponding device " + service);
                    return;
                }

                // Maybe other services are still active.
                if (!this.localDevice.IsDeviceConnected(device))
                {
                    // Start inactivity check
                    this.localDevice.DeviceAlive(device);
                }
            }
        }
    }
}
