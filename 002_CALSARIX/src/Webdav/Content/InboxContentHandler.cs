using System;
using System.IO;
using log4net;

namespace CALSARIX.Webdav.Content
{
    /// <summary>
    /// Provides handler implementation for files, received by inboxService
    /// </summary>
    public class InboxContentHandler : IncomingObjectHandler
    {
        private static readonly ILog logger = LogManager.GetLogger("InboxContentHandler");

        /// <summary>
        /// Path to local inbox directory
        /// </summary>
        public string InboxDir { get; set; }

        public override string GetLocalFileForRequest(UploadRequest uploadRequest)
        {
            return GetLocalFileForFileName(GetFileNameFromUri(uploadRequest.Uri));
        }

        /// <summary>
        /// <para> Gets file name to save data from file name passed in 'content-disposition' header.</para>
        /// </summary>
        public string GetLocalFileForFileName(string fileName)
        {
            string localFile = InboxDir + "\\" + fileName;

            string inboxPath = Path.GetFullPath(InboxDir + "\\");
            string localPath = Path.GetFullPath(localFile);
            if (!localPath.StartsWith(inboxPath, StringComparison.OrdinalIgnoreCase)
                || localPath.Length == inboxPath.Length)
            {
                logger.Warn("GetLocalFileForFileName: file name is outside of the inbox directory: " + fileName);
                throw new IOException("File name is outside of the inbox directory: " + fileName);
            }
            return localFile;
        }

        /// <summary>
        /// Gets file name to save data from requuest uri.
        /// </summary>
        private string GetFileNameFromUri(Uri uri)
        {
            string localPath = uri.LocalPath;
            int index = localPath.LastIndexOf('/');
            if (index == -1)
            {
                logger.Warn("GetFileNameFromUri: uri doesn't contain '/' : " + uri);
                return localPath;
            }
            return localPath.Substring(index + 1);
        }
    }
}
