using System;
using System.Net.Sockets;
using System.IO;

namespace CALSARIX.Webdav.Content
{
    /// <summary>
    /// Embedded handler base class to tell SimpleWebServer how to process a request.
    /// </summary>
    public abstract class WebdavContentHandler
    {
        /// <summary>
        /// Returns whether a file should be accepted based on information given
        /// in the request header.
        /// </summary>
        public abstract HTTPStatus AcceptFile(UploadRequest uploadRequest);

        /// <summary>
        /// Returns the <code>FileStream</code> where to write the incoming data to.
        /// </summary>
        public abstract FileStream StoreFile(UploadRequest uploadRequest);

        /// <summary>
        /// Called when the incoming data was written to the <code>FileStream</code>
        /// and should be closed.
        /// </summary>
        public abstract void CloseFile(UploadRequest uploadRequest, FileStream fileSt);

        /// <summary>
        /// Returns the number of bytes already transferred for this upload request.
        /// This method is called if the connection to the source gets lost and
        /// the content handler should decide whether to resume the transfer.
        /// </summary>
        public abstract long GetUploadedSize(UploadRequest uploadRequest);

        /// <summary>
        /// Called when the given upload request was received completely.
        /// </summary>
        public abstract void FileReceived(UploadRequest uploadRequest);

        /// <summary>
        /// Called when an unrecoverable error occurred during receiving an
        /// upload request.
        /// </summary>
        public abstract void RequestError(UploadRequest uploadRequest, Exception e);

        /// <summary>
        /// Reports the progress of the current file transfer.
        /// </summary>
        /// <param name="uploadRequest"></param>
        /// <param name="delta">the number of bytes transferred since the last report</param>
        /// <param name="count">the number of bytes transferred since the beginning of the transfer</param>
        public abstract void RequestProgress(UploadRequest uploadRequest, long delta, long count);
    }
}
