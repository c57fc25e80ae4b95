/*
 * Keeps an in-memory list of Device objects, writes the paired ones to an XML file and reads such
 * a file back. The methods that add, update, remove or flag a device change the list or the device
 * first and then raise the matching event. Adding, removing and the flag setters raise no event
 * when nothing changed. Each event runs through EventsDispatcher when one is set, otherwise on the
 * caller's thread. Load replaces the whole list without raising any event, and Save writes only
 * devices whose Paired flag is true, so a save followed by a load drops unpaired devices.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using log4net;
using CALSARIX.Devices.Discovery;

namespace CALSARIX.Devices {
	/**
	 * A class that manages the used devices lists.
	 * It can be saved and reloaded to and from a file.
	 */
	public class DeviceList {
		private static readonly ILog logger = LogManager.GetLogger("DeviceList");

		private const string DEVICE_LIST = "devicelist";

		/// <summary>
		/// Child element names of each device element; ParseDeviceNode needs exactly one of each
		/// and ignores any other child.
		/// </summary>
		private const string DEVICE = "device";
		private const string NAME = "name";
		private const string ID = "id";
		private const string MANUFACTURER = "manufacturer";
		private const string MODEL = "model";
		private const string TYPE = "type";

		/// <summary>
		/// Kept in insertion order; GetDevices and Equals rely on that order, and Load swaps in a
		/// fresh list.
		/// </summary>
		private List<Device> devices = new List<Device>();

		public event DeviceAddedDelegate DeviceAdded;

		public event DeviceRemovedDelegate DeviceRemoved;

		public event DeviceUpdatedDelegate DeviceUpdated;

		public event DeviceOnlineChangedDelegate DeviceOnlineChanged;

		public event DevicePairedChangedDelegate DevicePairedChanged;

		public event AllDevicesRemovedDelegate AllDevicesRemoved;

		public DeviceList() {
		}

		/// <summary>
		/// The stream is closed in the finally block, so it is released even when parsing throws.
		/// </summary>
		public void Load(string file) {
			FileStream st = new FileStream(file, FileMode.Open, FileAccess.Read);
			try {
				Load(st);
			} finally {
				st.Close();
			}
		}

		/// <summary>
		/// The old list is dropped before parsing starts, so a failure part way leaves only the
		/// devices read so far. Malformed XML fails inside XmlDocument.Load, and a wrong root
		/// element raises IOException; non-device children of the root are skipped.
		/// </summary>
		public void Load(Stream st) {
			this.devices = new List<Device>();
			XmlDocument doc = new XmlDocument();
			doc.Load(st);
			XmlElement root = doc.DocumentElement;
			if (!root.Name.Equals(DEVICE_LIST)) {
				logger.Error("Load: invalid root node " + root.Name);
				throw new System.IO.IOException("invalid root node " + root.Name);
			}
			XmlNodeList children = root.ChildNodes;
			for (int i = 0; i < children.Count; i++) {
				XmlNode node = children[i];
				if (node.Name.Equals(DEVICE)) {
					devices.Add(ParseDeviceNode(node));
				}
			}
		}

		/// <summary>
		/// All children are scanned first, so a duplicate element is reported before a missing one;
		/// every problem is logged and raised as IOException.
		/// </summary>
		private Device ParseDeviceNode(XmlNode deviceNode) {
			XmlNodeList children = deviceNode.ChildNodes;
			string name = null;
			string id = null;
			string manufacturer = null;
			string model = null;
			string type = null;
			for (int i = 0; i < children.Count; i++) {
				XmlNode node = children[i];
				if (node.Name.Equals(NAME)) {
					if (name != null) {
						logger.Error("ParseDeviceNode: duplicate name value");
						throw new System.IO.IOException("duplicate name value");
					}
					name = node.InnerText;
				} else if (node.Name.Equals(ID)) {
					if (id != null) {
						logger.Error("ParseDeviceNode: duplicate id value");
						throw new System.IO.IOException("duplicate id value");
					}
					id = node.InnerText;
				} else if (node.Name.Equals(MANUFACTURER)) {
					if (manufacturer != null) {
						logger.Error("ParseDeviceNode: duplicate manufacturer value");
						throw new System.IO.IOException("duplicate manufacturer value");
					}
					manufacturer = node.InnerText;
				} else if (node.Name.Equals(MODEL)) {
					if (model != null) {
						logger.Error("ParseDeviceNode: duplicate model value");
						throw new System.IO.IOException("duplicate model value");
					}
					model = node.InnerText;
				}
				else if (node.Name.Equals(TYPE)) {
					if (type != null) {
						logger.Error("ParseDeviceNode: duplicate type value");
						throw new System.IO.IOException("duplicate type value");
					}
					type = node.InnerText;
				}
			}
			if (name == null) {
				logger.Error("ParseDeviceNode: missing name value");
				throw new System.IO.IOException("missing name value");
			}
			if (id == null) {
				logger.Error("ParseDeviceNode: missing id value");
				throw new System.IO.IOException("missing id value");
			}
			if (manufacturer == null) {
				logger.Error("ParseDeviceNode: missing manufacturer value");
				throw new System.IO.IOException("missing manufacturer value");
			}
			if (model == null) {
				logger.Error("ParseDeviceNode: missing model value");
				throw new System.IO.IOException("missing model value");
			}
			if (type == null) {
				logger.Error("ParseDeviceNode: missing type value");
				throw new System.IO.IOException("missing type value");
			}
			// Save writes DeviceType.ToString(), so for a saved list to reload, this lookup has to
			// accept those enum names; a null result is rejected.
			DeviceType? dt = DeviceInfo.GetDeviceTypeForName(type);
			if (!dt.HasValue) {
				logger.Error("ParseDeviceNode: invalid type value " + type);
				throw new System.IO.IOException("missing invalid value " + type);
			}
			// The file holds no online or paired flags, so those come from whatever a newly built
			// Device starts with.
			DeviceInfo di = new DeviceInfo(name, id, manufacturer, model, dt.Value);
			return new Device(di);
		}

		/// <summary>
		/// FileMode.Create truncates an existing file before writing.
		/// </summary>
		public void Save(string file) {
			FileStream st = new FileStream(file, FileMode.Create, FileAccess.Write);
			try {
				Save(st);
			} finally {
				st.Close();
			}
		}

		public void Save(Stream st) {
			XmlDocument doc = new XmlDocument();
			// The declaration is added by hand as a processing instruction so that the written
			// document starts with an XML header naming UTF-8.
			doc.AppendChild(doc.CreateProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\""));
			XmlElement root = doc.CreateElement(DEVICE_LIST);
			doc.AppendChild(root);

			foreach (Device device in devices) {
				// Unpaired devices are left out of the file.
				if (!device.Paired) {
					continue;
				}
				XmlElement dNode = doc.CreateElement(DEVICE);
				XmlElement nNode = doc.CreateElement(NAME);
				nNode.InnerText = device.Name;
				dNode.AppendChild(nNode);
				XmlElement iNode = doc.CreateElement(ID);
				iNode.InnerText = device.Id;
				dNode.AppendChild(iNode);
				XmlElement maNode = doc.CreateElement(MANUFACTURER);
				maNode.InnerText = device.DeviceInfo.Manufacturer;
				dNode.AppendChild(maNode);
				XmlElement moNode = doc.CreateElement(MODEL);
				moNode.InnerText = device.DeviceInfo.Model;
				dNode.AppendChild(moNode);
				XmlElement tNode = doc.CreateElement(TYPE);
				tNode.InnerText = device.DeviceInfo.DeviceType.ToString();
				dNode.AppendChild(tNode);
				root.AppendChild(dNode);
			}
			// Only failures while writing are wrapped in IOException with the original as inner
			// exception.
			try {
				doc.Save(st);
			} catch (Exception e) {
				logger.Error("save: exception when writing device list ", e);
				throw new System.IO.IOException("Exception when writing device list", e);
			}
		}

		/// <summary>
		/// Returns a new array each call, so changing it does not alter the list.
		/// </summary>
		public Device[] GetDevices() {
			return devices.ToArray();
		}

		/// <summary>
		/// Raises one AllDevicesRemoved event and no DeviceRemoved events, even when the list was
		/// already empty.
		/// </summary>
		public void RemoveAll() {
			devices.Clear();
			if (AllDevicesRemoved != null) {
				// Dispatcher.Invoke runs the handler synchronously on the dispatcher's thread, so
				// the caller blocks until the handler returns; the other event raisers follow the
				// same pattern.
				if (this.EventsDispatcher != null) {
					this.EventsDispatcher.Invoke(this.AllDevicesRemoved);
				} else {
					this.AllDevicesRemoved();
				}
			}
		}

		/// <summary>
		/// List.Contains matches by Device.Equals, whereas the string overload matches by
		/// DeviceInfo.DeviceId.
		/// </summary>
		public bool HasDevice(Device device) {
			return devices.Contains(device);
		}

		public bool HasDevice(string deviceId) {
			return GetDeviceById(deviceId) != null;
		}

		/**
		 * Adds a new device to the list, if the device was not already added.
		 * Triggers a Device Added event.
		 */
		public void AddDevice(Device device) {
			// A device already present by Equals is ignored and raises no DeviceAdded.
			if (HasDevice(device)) {
				// nothing to do
				return;
			}
			devices.Add(device);
			if (DeviceAdded != null) {
				if (EventsDispatcher != null) {
					EventsDispatcher.Invoke(DeviceAdded, device);
				} else {
					DeviceAdded(device);
				}
			}
		}

		/**
		 * Updates a device already in the list.
		 * Triggers a Device Updated event.
		 */
		public void UpdateDevice(Device device) {
			// An id not in the list returns silently without an event. Otherwise the stored
			// instance receives the new info through CopyInfo, so other references to it see the
			// change. The event, however, passes the argument rather than the stored instance.
			Device oldDevice = GetDeviceById(device.Id);
			if (oldDevice == null) {
				return;
			}
			oldDevice.CopyInfo(device);
			if (DeviceUpdated != null) {
				if (EventsDispatcher != null) {
					EventsDispatcher.Invoke(DeviceUpdated, device);
				} else {
					DeviceUpdated(device);
				}
			}
		}

		/**
		 * Removes a device from the list.
		 * Triggers a DeviceRemoved event.
		 */
		public void RemoveDevice(Device device) {
			// List.Remove drops only the first Equals match, and the event fires only when a
			// device was actually removed.
			if (!devices.Remove(device)) {
				return;
			}
			if (DeviceRemoved != null) {
				if (EventsDispatcher != null) {
					EventsDispatcher.Invoke(DeviceRemoved, device);
				} else {
					DeviceRemoved(device);
				}
			}
		}

		/**
		 * Update the device online flag.
		 * Triggers a DeviceOnlineChanged event.
		 */
		public void SetDeviceOnline(Device device, bool online) {
			// The device need not be in the list. Setting the same value twice raises only one
			// event, on the first change.
			if (device.Online == online) {
				return;
			}
			device.Online = online;
			if (DeviceOnlineChanged != null) {
				if (EventsDispatcher != null) {
					EventsDispatcher.Invoke(DeviceOnlineChanged, device);
				} else {
					DeviceOnlineChanged(device);
				}
			}
		}

		/**
		 * Update the device paired flag.
		 * Triggers a DevicePairedChanged event.
		 */
		public void SetDevicePaired(Device device, bool paired) {
			if (device.Paired == paired) {
				return;
			}
			// This flag decides whether Save writes the device.
			device.Paired = paired;
			if (DevicePairedChanged != null) {
				if (EventsDispatcher != null) {
					EventsDispatcher.Invoke(DevicePairedChanged, device);
				} else {
					DevicePairedChanged(device);
				}
			}
		}

		/// <summary>
		/// Linear scan that returns the first device whose DeviceInfo.DeviceId equals the argument,
		/// or null.
		/// </summary>
		public Device GetDeviceById(string deviceId) {
			foreach (Device device in devices) {
				if (device.DeviceInfo.DeviceId.Equals(deviceId)) {
					return device;
				}
			}
			return null;
		}

		public override bool Equals(object o) {
			// The exact type must match, so a subclass instance never compares equal. Because
			// o.GetType() is called first, o must not be null.
			if (!typeof(DeviceList).Equals(o.GetType())) {
				return false;
			}
			DeviceList other = (DeviceList)o;
			if (devices.Count != other.devices.Count) {
				return false;
			}
			int i = 0;
			// Equality depends on order: lists holding the same devices in a different order are
			// unequal.
			foreach (Device me in this.GetDevices()) {
				Device ot = other.GetDevices()[i];
				if (!me.Equals(ot)) {
					return false;
				}
				i++;
			}
			return true;
		}

		/// <summary>
		/// A new Device is returned without being added and no event is raised, so callers use
		/// AddDevice to insert it. An existing device gets its DeviceInfo replaced in place.
		/// </summary>
		public Device CreateOrUpdateDevice(DeviceInfo deviceInfo) {
			Device device = GetDeviceById(deviceInfo.DeviceId);
			if (device == null) {
				device = new Device(deviceInfo);
			} else {
				device.DeviceInfo = deviceInfo;
			}
			return device;
		}

		/// <summary>
		/// When null, every event handler runs on the thread that called the mutating method.
		/// </summary>
		public System.Windows.Threading.Dispatcher EventsDispatcher { get; set; }
	}
}
