/*
 * Stores files uploaded by WebDAV PUT requests on local disk, keyed by request URI. AcceptFile
 * checks the method, the path chosen by the subclass's GetLocalFileForRequest and the free space,
 * then leaves the final answer to the IncomingObject subscriber. StoreFile hands out the write
 * stream, CloseFile or CloseFileForUri releases it, and RequestProgress records how far the upload
 * got. GetUploadedSize reports the size already present, taken from that progress or from the
 * file's length. Open streams and progress counts live in two dictionaries, each guarded by its
 * own lock, and the locks are never nested.
 */
using CALSARIX.Security;
using System;
using System.IO;
using System.Collections.Generic;
using log4net;


namespace CALSARIX.Webdav.Content
{
    /// <summary>
    /// Implements a WebdavContentHandler which stores incoming requests in files.
    /// This class defines the abstract method <code>GetLocalFileForRequest</code> which
    /// should be implemented to return the local file for the given <code>UploadRequest</code> where
    /// the incoming file should be stored.
    /// </summary>
    public abstract class IncomingObjectHandler : WebdavContentHandler
    {
        private static readonly ILog logger = LogManager.GetLogger("IncomingObjectHandler");

        /// <summary>
        /// Holds at most one open stream per URI; a second StoreFile for the same URI closes the
        /// old stream first.
        /// </summary>
        private Dictionary<Uri, FileStream> fileStreams = new Dictionary<Uri, FileStream>();
        /// <summary>
        /// Last count from RequestProgress per URI, which GetUploadedSize prefers over the file
        /// length.
        /// </summary>
        private Dictionary<Uri, long> fileProgresses = new Dictionary<Uri, long>();

        /// <summary>
        /// Subscribe to this event to receive incoming object notifications.
        /// </summary>
        public event IncomingObjectDelegate IncomingObject;

        /// <summary>
        /// Subscribe to this event to receive notifications about incoming object progress.
        /// </summary>
        public event ReceiveProgressDelegate ReceiveProgress;

        /// <summary>
        /// Subscribe to this event to receive notifications when an incoming object was received completely.
        /// </summary>
        public event ObjectReceivedDelegate ObjectReceived;

        /// <summary>
        /// Subscribe to this event to receive notifications when an error occurred
        /// during an incoming request.
        /// </summary>
        public event ReceiveErrorDelegate ReceiveError;

        public override HTTPStatus AcceptFile(UploadRequest uploadRequest)
        {
            logger.Debug("AcceptFile: " + uploadRequest);

            // Any method other than PUT is refused before any path checks.
            if (uploadRequest.Method != HTTPMethod.PUT)
            {
                return HTTPStatus.NOT_ALLOWED;
            }

            // With no subscriber nothing can approve the upload, so it is refused outright.
            if (this.IncomingObject == null)
            {
                return HTTPStatus.FORBIDDEN;
            }

            string localFile = this.GetLocalFileForRequest(uploadRequest);
            if (localFile == null)
            {
                return HTTPStatus.FORBIDDEN;
            }
            // The target must be a file in an existing directory. A directory path, a missing
            // parent or a DirectoryNotFoundException all give FORBIDDEN.
            if (System.IO.Directory.Exists(localFile))
            {
                return HTTPStatus.FORBIDDEN;
            }
            try
            {
                DirectoryInfo parent = new FileInfo(localFile).Directory;
                if (!parent.Exists)
                {
                    return HTTPStatus.FORBIDDEN;
                }
            }
            catch (DirectoryNotFoundException)
            {
                return HTTPStatus.FORBIDDEN;
            }

            // For example, 800 bytes free for a ContentLength of 1000 gives INSUFFIENT_STORAGE,
            // while equal values pass.
            if (CALSARIX.Utils.GetFreeSpace(localFile) < uploadRequest.ContentLength)
            {
                return HTTPStatus.INSUFFIENT_STORAGE;
            }

            // With several subscribers only the last one's answer counts, as for any multicast
            // delegate with a return value. Allow maps to CREATED, Wait to ACCEPTED, and Deny or
            // any other value to FORBIDDEN.
            RequestAnswer answer = this.IncomingObject(uploadRequest);
            switch (answer)
            {
                case CALSARIX.Security.RequestAnswer.Allow:
                    return HTTPStatus.CREATED;
                case CALSARIX.Security.RequestAnswer.Deny:
                    return HTTPStatus.FORBIDDEN;
                case CALSARIX.Security.RequestAnswer.Wait:
                    return HTTPStatus.ACCEPTED;
                default:
                    return HTTPStatus.FORBIDDEN;
            }
        }

        /// <summary>
        /// Returns the local path for a request, or null to refuse it. StoreFile and
        /// GetUploadedSize call it again, so one request must map to the same path each time.
        /// </summary>
        public abstract string GetLocalFileForRequest(UploadRequest uploadRequest);

        public override FileStream StoreFile(UploadRequest uploadRequest)
        {
            lock (this.fileStreams)
            {
                if (this.fileStreams.ContainsKey(uploadRequest.Uri))
                {
                    this.fileStreams[uploadRequest.Uri].Close();
                }
                // OpenOrCreate keeps any bytes already in the file, and the stream starts at
                // position 0.
                FileStream fileSt = new FileStream(this.GetLocalFileForRequest(uploadRequest), FileMode.OpenOrCreate, FileAccess.ReadWrite);
                this.fileStreams[uploadRequest.Uri] = fileSt;
                return fileSt;
            }
        }

        public override void CloseFile(UploadRequest uploadRequest, FileStream fileSt)
        {
            lock (this.fileStreams)
            {
                // The URI's entry is removed even if the map held a different stream than the one
                // passed in.
                fileSt.Close();
                this.fileStreams.Remove(uploadRequest.Uri);
            }
        }

        public override long GetUploadedSize(UploadRequest uploadRequest)
        {
            lock (this.fileProgresses)
            {
                // A recorded count wins. For example, after a progress report of 4096, this
                // returns 4096 without touching the file.
                if (this.fileProgresses.ContainsKey(uploadRequest.Uri))
                {
                    return this.fileProgresses[uploadRequest.Uri];
                }
            }
            lock (this.fileStreams)
            {
                // A stream still open for the URI is closed first, ignoring errors, so that
                // buffered data is flushed before the length is read.
                if (this.fileStreams.ContainsKey(uploadRequest.Uri))
                {
                    try
                    {
                        this.fileStreams[uploadRequest.Uri].Close();
                    }
                    catch (Exception)
                    {
                    }
                    this.fileStreams.Remove(uploadRequest.Uri);
                }
            }
            string fileName = this.GetLocalFileForRequest(uploadRequest);
            // No path or no file yet means nothing is stored, so the result is 0.
            if (fileName == null)
            {
                return 0;
            }
            FileInfo fileInfo = new FileInfo(fileName);
            if (!fileInfo.Exists)
            {
                return 0;
            }

            return fileInfo.Length;
        }

        public override void FileReceived(UploadRequest uploadRequest)
        {
            if (this.ObjectReceived != null)
            {
                this.ObjectReceived(uploadRequest);
            }
        }

        public override void RequestError(UploadRequest uploadRequest, Exception e)
        {
            if (this.ReceiveError != null)
            {
                this.ReceiveError(uploadRequest, e);
            }
        }

        public override void RequestProgress(UploadRequest uploadRequest, long delta, long count)
        {
            lock (this.fileProgresses)
            {
                // The count is stored before the event fires, so GetUploadedSize called from a
                // handler already sees it.
                this.fileProgresses[uploadRequest.Uri] = count;
            }

            if (this.ReceiveProgress != null)
            {
                this.ReceiveProgress(uploadRequest, delta, count);
            }
        }

        /// <summary>
        /// Lets subclasses close and forget a URI's stream, swallowing close errors; a URI without
        /// an open stream is ignored.
        /// </summary>
        protected void CloseFileForUri(Uri uri)
        {
            lock (this.fileStreams)
            {
                if (this.fileStreams.ContainsKey(uri))
                {
                    try
                    {
                        this.fileStreams[uri].Close();
                    }
                    catch (Exception)
                    {
                    }
                    this.fileStreams.Remove(uri);
                }
            }
        }
    }
}
