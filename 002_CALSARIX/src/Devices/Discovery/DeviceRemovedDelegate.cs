/*
 * Handler for DeviceList.DeviceRemoved, called only when RemoveDevice removed something.
 */
namespace CALSARIX.Devices.Discovery {
	public delegate void DeviceRemovedDelegate(Device device);
}
