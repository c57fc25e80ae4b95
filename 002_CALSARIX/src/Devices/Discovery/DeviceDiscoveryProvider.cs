/*
 * Abstract base for discovery back ends: subclasses implement starting with the local device,
 * republishing its updates, stopping and scanning, and report what they find through the protected
 * Fire methods, which raise the matching events.
 */
namespace CALSARIX.Devices.Discovery {
    /// <summary>
    /// Finds devices on the network and announces the local device.
    /// </summary>
    public abstract class DeviceDiscoveryProvider {
        public event DeviceAddedDelegate DeviceAdded;

        public event DeviceRemovedDelegate DeviceRemoved;

        public event DeviceAliveDelegate DeviceAlive;

        public event ScanFinishedDelegate ScanFinished;

        public abstract string GetName();

        public abstract void Start(LocalDevice localDevice);

        public abstract void DeviceUpdated(LocalDevice localDevice);

        public abstract void Stop();

        public abstract void StartScan();

        public abstract void StopScan();

        public abstract bool IsScanning();

        protected void FireDeviceAdded(Device device) {
            // Each Fire method checks for subscribers first, so a provider with no listeners can
            // report without a NullReferenceException; handlers run synchronously on the thread of
            // the calling subclass.
            if (DeviceAdded != null)
                DeviceAdded(device);
        }

        protected void FireDeviceRemoved(Device device) {
            if (DeviceRemoved != null)
                DeviceRemoved(device);
        }

        protected void FireDeviceAlive(Device device) {
            if (DeviceAlive != null)
                DeviceAlive(device);
        }

        protected void FireScanFinished() {
            if (ScanFinished != null)
                ScanFinished();
        }
    }
}
