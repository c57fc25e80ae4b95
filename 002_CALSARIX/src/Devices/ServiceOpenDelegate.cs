using CALSARIX.Security;
using CALSARIX.Devices.Services;
namespace CALSARIX.Devices {
	/*
	 * Used to receive the confirmation of opening a service.
	 */
		public delegate RequestAnswer ServiceOpenDelegate(Device device, DeviceService requestedService);
}
