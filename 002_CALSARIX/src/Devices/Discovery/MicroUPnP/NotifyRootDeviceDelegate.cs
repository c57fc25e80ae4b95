/*
 * Internal callback with the same parameters as NotifyDeviceDelegate: flags, location and uuid.
 */
namespace CALSARIX.Devices.Discovery.MicroUPnP {
		internal delegate void NotifyRootDeviceDelegate(bool alive, bool updated, string location, string uuid);
}
