/*
 * Handler for DeviceList.DeviceOnlineChanged, called after SetDeviceOnline changes the flag.
 */
namespace CALSARIX.Devices {
	public delegate void DeviceOnlineChangedDelegate(Device device);
}
