/*
 * Handler for DeviceList.DeviceUpdated; it receives the device that was passed to UpdateDevice.
 */
namespace CALSARIX.Devices {
	public delegate void DeviceUpdatedDelegate(Device device);
}
