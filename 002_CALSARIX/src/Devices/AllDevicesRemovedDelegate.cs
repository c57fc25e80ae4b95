/*
 * Parameterless handler type for DeviceList.AllDevicesRemoved, raised by RemoveAll after the list
 * is cleared.
 */
namespace CALSARIX.Devices {
	public delegate void AllDevicesRemovedDelegate();
}
