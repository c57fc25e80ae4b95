using System.Collections.Generic;
using System.Net;
using CALSARIX.Devices;
using CALSARIX.Devices.Services;
using CALSARIX.Security;
using CALSARIX.Webdav;
using log4net;

namespace BRINONOR
{
    /// <summary>
    /// The "Backup" service. A granted access request starts a new backup for the service's
    /// device, sized by the request's entries; the files then PUT go into it until a POST
    /// finishes or removes it.
    /// </summary>
    internal class BackupDeviceService : WebdavDeviceService
    {
        private static readonly ILog logger = LogManager.GetLogger("BackupDeviceService");
        public const string SERVICE_ID = "Backup";
        public const string ENDPOINT = "backup";

        /// <summary>
        /// Backups in progress by the service they come through.
        /// </summary>
        private Dictionary<Service, Backup> backups = new Dictionary<Service, Backup>();

        /// <summary>
        /// The LocalDevice the service was started on; the restore entry reads it.
        /// </summary>
        internal new LocalDevice LocalDevice
        {
            get { return base.LocalDevice; }
        }

        public override string GetServiceId()
        {
            return SERVICE_ID;
        }

        protected override void SetupContentHandlers(WebdavServer webdavServer)
        {
            webdavServer.RootContentHandler = new BackupContentHandler(this);
        }

        protected override string GetEndpoint()
        {
            return ENDPOINT;
        }

        public override AccessResponse ServiceAccessRequest(Device device, Service service, AccessRequest accessRequest)
        {
            long size = 0;
            foreach (AccessRequest.ContentEntry contentEntry in accessRequest.ContentEntries)
                size += contentEntry.ContentLength;
            if (!BackupList.CheckFreeSpace(size))
            {
                logger.Warn("ServiceAccessRequest: not enough free space for backup of " + size + " bytes");
                return new AccessResponse(RequestAnswer.Deny);
            }
            return new AccessResponse(RequestAnswer.Allow);
        }

        public override void ServiceAccessGranted(Device device, Service service)
        {
            Backup backup = BackupList.Get().NewBackup(device, service.AccessResponse.TotalSize);
            lock (backups) backups[service] = backup;
        }

        internal Backup GetBackup(UploadRequest uploadRequest)
        {
            return GetBackup(uploadRequest.RemoteAddress, false);
        }

        internal void FinishBackup(IPEndPoint remoteAddress)
        {
            Backup backup = GetBackup(remoteAddress, true);
            if (backup == null)
            {
                logger.Warn("FinishBackup: no backup for address " + remoteAddress);
                return;
            }
            BackupList.Get().FinishBackup(backup);
        }

        internal void RemoveBackup(IPEndPoint remoteAddress)
        {
            Backup backup = GetBackup(remoteAddress, true);
            if (backup == null)
            {
                logger.Warn("RemoveBackup: no backup for address " + remoteAddress);
                return;
            }
            BackupList.Get().RemoveBackup(backup);
        }

        /// <summary>
        /// Backup of the Backup service that the connection from remoteAddress belongs to.
        /// </summary>
        private Backup GetBackup(IPEndPoint remoteAddress, bool remove)
        {
            Service service = LocalDevice.LocalPeer.GetServiceForConnection(remoteAddress, SERVICE_ID);
            if (service == null)
                return null;
            lock (backups)
            {
                Backup backup;
                if (!backups.TryGetValue(service, out backup))
                    return null;
                if (remove)
                    backups.Remove(service);
                return backup;
            }
        }
    }
}
