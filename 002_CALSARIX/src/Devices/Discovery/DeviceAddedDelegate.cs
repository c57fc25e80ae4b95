/*
 * Handler for DeviceList.DeviceAdded, called only when AddDevice inserts a device.
 */
namespace CALSARIX.Devices.Discovery {
	public delegate void DeviceAddedDelegate(Device device);
}
