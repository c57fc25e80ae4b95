/*
 * Runs a device service on its own embedded WebDAV server. The constructor creates the server and
 * lets the subclass register content handlers before anything starts. PerformStart then takes the
 * socket filter and connection monitor from the local peer, sets the endpoint and starts the
 * server. Opening a service publishes two things: whether traffic is encrypted, and the server's
 * port as text. The per-service EncryptTraffic setting overrides the device-wide one only when it
 * has a value.
 */
using CALSARIX.Security.Protocol;
using CALSARIX.Webdav;
using CALSARIX.Security;

namespace CALSARIX.Devices.Services
{
    abstract public class WebdavDeviceService : DeviceService
    {
        private WebdavServer webdavServer;

        abstract protected void SetupContentHandlers(WebdavServer webdavServer);

        abstract protected string GetEndpoint();

        public WebdavDeviceService()
        {
            this.webdavServer = new WebdavServer();
            // This is a virtual call made from the base constructor. Subclass field initialisers
            // have already run, but values assigned in the subclass constructor body are not yet
            // set when SetupContentHandlers runs.
            this.SetupContentHandlers(this.webdavServer);
        }


        /// <summary>
        /// Null means the local device's setting applies. True or false overrides it for this
        /// service only.
        /// </summary>
        private bool? encryptTraffic = null;
        public bool? EncryptTraffic
        {
            get
            {
                return this.encryptTraffic;
            }
            set
            {
                this.encryptTraffic = value;
            }
        }

        private bool IsEncryptTraffic()
        {
            if (this.encryptTraffic.HasValue)
            {
                return this.encryptTraffic.Value;
            }
            else
            {
                // The fallback reads LocalDevice, so this is only meaningful after Start has
                // stored the device.
                return this.LocalDevice.EncryptTraffic;
            }
        }

        protected WebdavServer WebdavServer
        {
            get
            {
                return this.webdavServer;
            }
        }

        protected override void PerformStart()
        {
            this.webdavServer.DebugTag = this.GetServiceId();
            // The filter is chosen by service id and the encryption flag at start time. Changing
            // EncryptTraffic afterwards does not affect a server that is already running.
            this.webdavServer.SocketFilter = this.LocalDevice.LocalPeer.GetServerServiceSocketFilter(this.GetServiceId(), this.IsEncryptTraffic());
            this.webdavServer.HTTPConnectionMonitor = this.LocalDevice.LocalPeer.GetHTTPConnectionMonitor();
            this.webdavServer.Endpoint = this.GetEndpoint();
            this.webdavServer.Start();
        }

        public override void Stop()
        {

            this.webdavServer.Stop();
        }

        public override void ServiceOpen(Service service)
        {
            service.EncryptTraffic = this.IsEncryptTraffic();
            // The port goes out as its decimal text. For example, port 8080 becomes "8080".
            service.PlaintextData = "" + this.webdavServer.Port;
        }

        public override void ServiceClose(Service service)
        {
        }
    }
}
