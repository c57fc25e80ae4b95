/*
 * Handler for DeviceList.DevicePairedChanged, called after SetDevicePaired changes the flag.
 */
namespace CALSARIX.Devices {
	public delegate void DevicePairedChangedDelegate(Device device);
}
