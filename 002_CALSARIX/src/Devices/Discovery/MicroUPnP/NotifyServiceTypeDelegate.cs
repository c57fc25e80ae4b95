/*
 * Internal callback that takes alive and updated flags, a location, a domain and a service type.
 */
namespace CALSARIX.Devices.Discovery.MicroUPnP {
	internal delegate void NotifyServiceTypeDelegate(bool alive, bool updated, string location, string domain, string serviceType);
}
