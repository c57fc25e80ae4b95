/*
 * Callback that receives a Device and returns a RequestAnswer for it.
 */
using CALSARIX.Security;

namespace CALSARIX.Devices {
	public delegate RequestAnswer SessionOpenDelegate(Device device);
}
