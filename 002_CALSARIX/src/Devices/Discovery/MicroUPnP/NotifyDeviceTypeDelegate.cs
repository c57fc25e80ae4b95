/*
 * Internal callback that takes alive and updated flags, a location, a domain and a device type.
 */
namespace CALSARIX.Devices.Discovery.MicroUPnP {
		internal delegate void NotifyDeviceTypeDelegate(bool alive, bool updated, string location, string domain, string deviceType);
}
