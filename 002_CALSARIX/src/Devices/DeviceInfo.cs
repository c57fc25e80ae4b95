namespace CALSARIX.Devices {
	using System;
	
	
	
	/// <summary>
	/// Represents device information about a remote device.
	/// </summary>
	public class DeviceInfo {
		private string deviceName;
		private string deviceID;
		private DeviceType deviceType;
		private string manufacturer;
		private string model;
		
		/// <summary>
		/// Copy Constructor.
		/// </summary>
		/// <param name="other">the other device info</param>
		public DeviceInfo(DeviceInfo other) : this(other.DeviceName, 
		                                           other.DeviceId,
		                                           other.Manufacturer,
		                                           other.Model,
		                                           other.DeviceType) { }
		
		/// <summary>
		/// Construct a new DeviceInfo, for an unknown manufacturer and model.
		/// </summary>
		/// <param name="deviceName">the name of the device</param>
		/// <param name="deviceID">the id of the device</param>
		/// <param name="deviceType">the type of the device</param>
		public DeviceInfo(string deviceName, string deviceID, DeviceType deviceType) :
			this(deviceName, deviceID, "unknown", "unknown", deviceType) { }
		
		/// <summary>
		/// Construct a new device with the given parameters.
		/// </summary>
		/// <param name="deviceName">the name of the device</param>
		/// <param name="deviceID">the id of the device</param>
		/// <param name="manufacturer">the manufacturer of the device</param>
		/// <param name="model">the model of the device</param>
		/// <param name="deviceType">the type of the device</param>
		public DeviceInfo(string deviceName, string deviceID, string manufacturer, string model, DeviceType deviceType) {
			this.deviceName = deviceName;
			this.deviceID = deviceID;
			this.deviceType = deviceType;
			this.manufacturer = manufacturer;
			this.model = model;
		}
		
		/// <returns>the displayed name of this device.</returns>
		public string DeviceName {
			get { return deviceName; }
		}

		/// <returns>the id assigned to this device by the service.</returns>
		public string DeviceId {
			get { return deviceID; }
		}

		/// <returns>the type of the device, as defined in {@link DeviceType}.</returns>
		public DeviceType DeviceType {
			get { return deviceType; }
		}

		/// <returns>the name of the manufacturer of the device.</returns>
		public string Manufacturer {
			get { return manufacturer; }
		}

		/// <returns>the model of the device.</returns>
		public string Model {
			get { return model; }
		}
		
		public override string ToString() {
			return "DeviceInfo [deviceName=" + deviceName + ", deviceID=" + deviceID + ", deviceType=" + deviceType + ", manufacturer=" + manufacturer + ", model=" + model + "]";
		}
		
		/// <summary>
		/// Returns the name string given a deviceType
		/// </summary>
		/// <param name="deviceType">the deviceType</param>
		/// <returns>the name string of the device type</returns>
		public static string GetDeviceTypeName(DeviceType deviceType) {
			return Enum.GetName(typeof(DeviceType), deviceType);
		}
		
		/// <summary>
		/// Returns the deviceType given a name
		/// </summary>
		/// <param name="name">the name string of the deviceType</param>
		/// <returns>the deviceType</returns>
		public static DeviceType? GetDeviceTypeForName(string name) {
			foreach (DeviceType type in Enum.GetValues(typeof(DeviceType))) {
				if (GetDeviceTypeName(type).Equals(name)) return type;
			}
			return null;
		}
		
		/// <summary>
		/// Compute a HashCode
		/// </summary>
		public override int GetHashCode() {
			int result = 1;
			result = 31 * result + ((deviceID == null) ? 0 : deviceID.GetHashCode());
			return result;
		}
		
		/// <summary>
		/// Compare this instance to object
		/// </summary>
		public override bool Equals(object obj) {
			if (this == obj) { return true; }
			if (obj == null) { return false; }
			if (GetType() != obj.GetType()) { return false; }
			var other = (DeviceInfo) obj;
			if (deviceID == null) {
				if (other.deviceID != null) { return false; }
			} 
			else if (!deviceID.Equals(other.deviceID)) { return false; }
			return true;
		}
	}
}
