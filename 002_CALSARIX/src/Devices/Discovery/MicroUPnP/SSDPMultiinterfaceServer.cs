/*
 * Keeps one SSDPServer for each local address that InterfaceUtils reports as multicast-capable,
 * and passes device registrations, start/stop and the notify delay on to all of them. A
 * notification from any per-interface server is re-raised through this object's matching event. A
 * change in network availability or addresses rebuilds the set: new addresses get a server that is
 * given every registered device and started if Start was called, while servers for addresses no
 * longer reported are stopped and dropped.
 */
namespace CALSARIX.Devices.Discovery.MicroUPnP {
	using System.Collections.Generic;
	using System.Net;
	using System.Net.NetworkInformation;
	
	using log4net;

	/// <summary>Delivers SSDP messages from and to Multicast UDP clients.</summary>
	internal class SSDPMultiinterfaceServer {
		private static readonly ILog logger = LogManager.GetLogger("SSDPMultiinterfaceServer");
		
		private Dictionary<IPAddress, SSDPServer> servers = new Dictionary<IPAddress, SSDPServer>();
		/// <summary>
		/// Registered devices keyed by Uuid, kept so that a server created after a network change
		/// can be given all of them.
		/// </summary>
		private Dictionary<string, UPnPDevice> devices = new Dictionary<string, UPnPDevice>();
		
		/// <summary> Time interval (ms) to delay when sending out notification messages.</summary>
		private int notifyDelay = SSDPServer.DEFAULT_NOTIFY_DELAY;
		
		internal event NotifyRootDeviceDelegate NotifyRootDevice;
		internal event NotifyDeviceDelegate NotifyDevice;
		internal event NotifyDeviceTypeDelegate NotifyDeviceType;
		internal event NotifyServiceTypeDelegate NotifyServiceType;
	
		internal SSDPMultiinterfaceServer() {
			CreateServers(false);
			NetworkChange.NetworkAvailabilityChanged += (sender, e) => {CreateServers(true);};
			NetworkChange.NetworkAddressChanged += (sender, e) => {CreateServers(true);};
		}
		
		private void CreateServers(bool update) {
			// Starts as every served address, and each address still reported is struck off, so
			// what remains has gone away. E.g. servers for A and B, interfaces now A and C: known
			// ends as {B}, C gets a new server, B is stopped and removed.
			var known = new HashSet<IPAddress>();
			foreach (var address in servers.Keys) {
				known.Add(address);
			}
			foreach (var address in InterfaceUtils.FindValidMulticastInterfacesAddresses()) {
				known.Remove(address);
				// On the first pass (update false) a server is built for every address; on later
				// passes only for addresses not yet served.
				if (!servers.ContainsKey(address) || !update) {
					var server = new SSDPServer();
					server.Address = address;
					server.NotifyDelay = notifyDelay;
					server.NotifyDevice += server_NotifyDevice;
					server.NotifyDeviceType += server_NotifyDeviceType;
					server.NotifyRootDevice += server_NotifyRootDevice;
					server.NotifyServiceType += server_NotifyServiceType;
					
					servers[address] = server;
					// Only an update pass catches the new server up with the registered devices
					// and the running state.
					if (update) {
						foreach (var device in devices.Values) {
							server.AddDevice(device);
						}
						if (started) {
							server.Start();
						}
					}
				}
			}
			if (update) {
				foreach (var key in known) {
					servers[key].Stop();
					servers.Remove(key);
				}
			}
		}

		internal void server_NotifyServiceType(bool alive, bool updated, string location, string domain, string serviceType) {
			if (NotifyServiceType != null) {
				NotifyServiceType(alive, updated, location, domain, serviceType);
			}
		}
		
		private void server_NotifyRootDevice(bool alive, bool updated, string location, string uuid) {
			if (NotifyRootDevice != null) {
				NotifyRootDevice(alive, updated, location, uuid);
			}
		}

		private void server_NotifyDeviceType(bool alive, bool updated, string location, string domain, string deviceType) {
			if (NotifyDeviceType != null) {
				NotifyDeviceType(alive, updated, location, domain, deviceType);
			}
		}

		private void server_NotifyDevice(bool alive, bool updated, string location, string uuid) {
			if (NotifyDevice != null) {
				NotifyDevice(alive, updated, location, uuid);
			}
		}
		
		/// <summary>
		/// Read by CreateServers, so a server created after a network change starts only while this
		/// object is started.
		/// </summary>
		private bool started = false;
	
		public void Start() {
			foreach (var server in servers.Values) {
				server.Start();
			}
			started = true;
		}
	
		public void Stop() {
			foreach (var server in servers.Values) {
				server.Stop();
			}
			started = false;
		}
		
		public void AddDevice(UPnPDevice device) {
			// Dictionary.Add throws ArgumentException for a Uuid already registered, before any
			// server is told.
			devices.Add(device.Uuid, device);
			foreach (var ssdps in servers.Values) {
				ssdps.AddDevice(device);
			}
		}
		
		public void ReplaceDevice(UPnPDevice device) {
			// The stored entry is the device passed in, so once every server has been handed it,
			// its ConfigId goes up by one, e.g. 3 to 4.
			devices[device.Uuid] = device;
			foreach (var ssdps in servers.Values) {
				ssdps.ReplaceDevice(device);
			}
			// Increment config id
			devices[device.Uuid].ConfigId = (devices[device.Uuid].ConfigId + 1);
		}
	
		public void RemoveDevice(UPnPDevice device) {
			// A Uuid that is not registered is ignored by the dictionary, but the removal is still
			// passed to every server.
			devices.Remove(device.Uuid);
			foreach (var ssdps in servers.Values) {
				ssdps.RemoveDevice(device);
			}
		}

		public int NotifyDelay {
			get {
				return notifyDelay;
			}
			
			// Pushed to the existing servers and kept for servers created later.
			set {
				foreach (var server in servers.Values) {
					server.NotifyDelay = value;
				}
				notifyDelay = value;
			}
		}
	}
}
