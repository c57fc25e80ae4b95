/*
 * Supplies a discovery provider named CALSARIX whose start, stop, update and scan calls all return
 * without doing anything.
 */
using CALSARIX.Devices;

using log4net;

namespace CALSARIX.Devices.Discovery {
    public class CALSARIXDeviceDiscoveryProvider : DeviceDiscoveryProvider {
        public override string GetName() {
            return "CALSARIX";
        }

        public override void Start(LocalDevice localDevice) {
        }

        public override void DeviceUpdated(LocalDevice localDevice) {
        }

        public override void Stop() {
        }

        public override void StartScan() {
        }

        public override void StopScan() {
        }

        /// <summary>
        /// No scan is ever started here, so callers always see this provider as idle.
        /// </summary>
        public override bool IsScanning() {
            return false;
        }
    }
}
