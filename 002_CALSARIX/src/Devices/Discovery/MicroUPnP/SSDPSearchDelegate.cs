/*
 * Internal callback that takes a location string and an updated flag.
 */
namespace CALSARIX.Devices.Discovery.MicroUPnP {
		internal delegate void SSDPSearchDelegate(string location, bool updated);
}
