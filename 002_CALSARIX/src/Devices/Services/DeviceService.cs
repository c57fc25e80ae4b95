/*
 * Base class for services that a local device runs. Start stores the device first and then calls
 * PerformStart, so a subclass can read LocalDevice from its start logic. Subclasses supply the
 * service id, stopping, open and close handling, and answers to access requests. By default, a
 * granted access does nothing.
 */
using CALSARIX.Security;
using CALSARIX.Security.Protocol;

namespace CALSARIX.Devices.Services
{
    abstract public class DeviceService
    {
        protected LocalDevice LocalDevice
        {
            get;
            private set;
        }

        public void Start(LocalDevice localDevice)
        {
            this.LocalDevice = localDevice;
            this.PerformStart();
        }

        public abstract string GetServiceId();

        protected abstract void PerformStart();

        public abstract void Stop();

        public abstract void ServiceOpen(Service service);
        public abstract void ServiceClose(Service service);

        public abstract AccessResponse ServiceAccessRequest(Device device, Service service, AccessRequest accessRequest);
        public virtual void ServiceAccessGranted(Device device, Service service)
        {
        }
    }
}
