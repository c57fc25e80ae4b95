using CALSARIX.Security;
namespace CALSARIX.Devices {
	/*
	 * A delegate used for notifying connection clients of a pairing request.
	 * If this method retruns null, the request is denied.
	 */
	public delegate RequestAnswer PairingDelegate(Device device);
}
