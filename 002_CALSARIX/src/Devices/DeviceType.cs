namespace CALSARIX.Devices {
	
	/**
	 * An enumeration type with the basic types of a device.
	 */
	public enum DeviceType {
		PC, Tablet, Smartphone
	}

}
