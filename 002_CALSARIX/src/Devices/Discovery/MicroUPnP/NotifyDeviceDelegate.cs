/*
 * Internal callback that takes alive and updated flags, a location and a uuid.
 */
namespace CALSARIX.Devices.Discovery.MicroUPnP {
		internal delegate void NotifyDeviceDelegate(bool alive, bool updated, string location, string uuid);
}
