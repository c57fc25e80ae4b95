/*
 * Exposes shared local directories to paired devices through WebDAV under the "browse" endpoint.
 * SetupContentHandlers creates a fresh FileContentHandler and makes it the server's root.
 * AddDirectory and RemoveDirectory then change that handler, so they need SetupContentHandlers to
 * have run first; before that fileContentHandler is null.
 */
using log4net;
using CALSARIX.Webdav;
using CALSARIX.Webdav.Content;
using CALSARIX.Security;

namespace CALSARIX.Devices.Services
{
    /// <summary>
    /// Serves the shared directories to paired devices for browsing.
    /// </summary>
    public class BrowseDeviceService : WebdavDeviceService
    {
        private static readonly ILog logger = LogManager.GetLogger("BrowseDeviceService");
        public const string SERVICE_ID = "Browse";
        public const string ENDPOINT = "browse";
        private FileContentHandler fileContentHandler;

        /// <summary>
        /// Root content handler holding the shared directories.
        /// </summary>
        public FileContentHandler FileContentHandler
        {
            get { return fileContentHandler; }
        }

        public void AddContentHandler(string endpoint, WebdavContentHandler contentHandler)
        {
            // Extra handlers go to the WebdavServer under their own endpoint, beside the root file
            // handler, not into its directory tree.
            WebdavServer.AddContentHandler(endpoint, contentHandler);
        }

        public void AddDirectory(string path, IDirectoryEntry directory)
        {
            fileContentHandler.AddDirectory(path, directory);
        }

        public void RemoveDirectory(string path)
        {
            fileContentHandler.RemoveDirectory(path);
        }

        public override string GetServiceId()
        {
            return SERVICE_ID;
        }

        protected override void SetupContentHandlers(WebdavServer webdavServer)
        {
            // A new handler replaces any earlier one, so directories added before a repeated setup
            // are no longer served.
            fileContentHandler = new FileContentHandler();
            webdavServer.RootContentHandler = fileContentHandler;
        }

        protected override string GetEndpoint()
        {
            return ENDPOINT;
        }

        public override AccessResponse ServiceAccessRequest(Device device, Service service, AccessRequest accessRequest)
        {
            // Every request is answered with Deny, whatever device or service asks.
            logger.Warn("ServiceAccessRequest: browse service takes no access requests, rejecting");
            return new AccessResponse(RequestAnswer.Deny);
        }
    }
}
