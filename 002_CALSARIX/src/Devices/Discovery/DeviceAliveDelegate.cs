/*
 * Handler type that takes one Device and returns nothing.
 */
namespace CALSARIX.Devices.Discovery {
	public delegate void DeviceAliveDelegate(Device device);
}
