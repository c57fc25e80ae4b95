/*
 * Parameterless callback signature with no return value.
 */
namespace CALSARIX.Devices.Discovery {
	public delegate void ScanFinishedDelegate();
}
