using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Net.Sockets;

using log4net;

using CALSARIX.FileSystem;
using CALSARIX.Security;
using CALSARIX.Webdav;
using CALSARIX.Webdav.Content;

namespace CALSARIX.Devices
{
    public class RemoteServices
    {
        /// <summary>
        /// Global logger
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger("DeviceServicesHelper");

        /// <summary>
        /// Service connect retries. Service connection is waiting for an acceptance.
        /// </summary>
        private const int SERVICE_CONNECT_RETRIES = 10;
        /// <summary>
        /// Service connection retries delay (ms)
        /// </summary>
        private const int SERVICE_CONNECT_DELAY = 3000;

        /// <summary>
        /// Default retransmission count if connection was lost
        /// </summary>
        private const int DEFAULT_RETRANSMISSION_COUNT = 10;
        /// <summary>
        /// Retransmition attempt delay (ms)
        /// </summary>
        private const int RETRANSMITION_DELAY = 2000;

        private LocalDevice localDevice;
        private Device device;

        /// <summary>
        /// Inbox service, that can be used for sending files.
        /// </summary>
        private Service inboxService;

        /// <summary>
        /// WebDAV client, that can be used for sending files
        /// </summary>
        private HTTPClient client;

        /// <summary>
        /// Last service used for send, must not be changed during
        /// send
        /// </summary>
        private Service lastSendService;

        /// <summary>
        /// Retransmission count if connection was lost
        /// </summary>
        private int retransmissionCount;

        /// <summary>
        /// If true the http connection is going to be keep-alived.
        /// </summary>
        private bool keepAlive;

        /// <summary>
        /// The send is in progress. 
        /// </summary>
        private bool sending;

        /// <summary>
        /// Cancel flag
        /// </summary>
        private bool cancel;

        public RemoteServices(LocalDevice localDevice, Device device)
        {
            this.localDevice = localDevice;
            this.device = device;
            retransmissionCount = DEFAULT_RETRANSMISSION_COUNT;
        }

        /// <summary>
        /// Opens the inbox service
        /// </summary>
        /// <exception cref="SecureCommException">if remote peer didn't accept the connection</exception>
        public void OpenInboxService()
        {
            inboxService = OpenService("Inbox");
        }

        /// <summary>
        /// Closes the device inbox service.
        /// </summary>
        public void CloseInboxService()
        {
            if (inboxService == null)
            {
                return;
            }

            try
            {
                localDevice.CloseService(inboxService);
            }
            finally
            {
                inboxService = null;
            }
        }

        public Service OpenService(string serviceId)
        {
            for (int i = 0; i < SERVICE_CONNECT_RETRIES; i++)
            {
                try
                {
                    return localDevice.FindOrOpenDeviceService(device, serviceId);
                }
                catch (ServiceWaitException)
                {
                    if (i == SERVICE_CONNECT_RETRIES - 1)
                    {
                        throw new SecureCommException("Didn't get user response");
                    }
                }
                Thread.Sleep(SERVICE_CONNECT_DELAY);
            }
            return null;
        }

        /// <summary>
        /// <para>Send 'access' inboxService request to the remote device</para>
        /// <para>This method will block until the request is accepted on the
        /// client device. The acceptance dialog will timeout after
        /// 15 minutes by default, on the client. In such case the SecureCommException
        /// thrown after the wait.</para>
        /// </summary>
        /// <param name="accessRequest"></param>
        /// <returns></returns>
        /// <exception cref="SecureCommException">if remote peer didn't accept the connection</exception>
        public AccessResponse SendAccessRequest(AccessRequest accessRequest)
        {
            logger.Debug("SendAccessRequest");

            if (inboxService == null)
            {
                throw new InvalidOperationException("Inbox service is not open");
            }

            if (inboxService.AccessResponse != null)
            {
                logger.Debug("SendAccessRequest: access request is already sent");
                return inboxService.AccessResponse;
            }

            for (int i = 0; i < SERVICE_CONNECT_RETRIES; i++)
            {
                try
                {
                    // If the caller application is going to send a lot of files, the request will be created once
                    return localDevice.SendAccessRequest(inboxService, accessRequest);
                }
                catch (ServiceWaitException)
                {
                    if (i == SERVICE_CONNECT_RETRIES - 1)
                    {
                        throw new SecureCommException("Didn't get user response");
                    }
                }
                catch (IOException e)
                {
                    if (i == SERVICE_CONNECT_RETRIES - 1)
                    {
                        throw e;
                    }
                }
                Thread.Sleep(SERVICE_CONNECT_DELAY);
            }
            return null;
        }

        /// <summary>
        /// <para>Gives a hint to an implementation that a lot of files are going
        /// to be sent. The sendFile methods will try to re-use the existing http
        /// connection, or will flush the connection after send, depending upon the
        /// value of this flag</para>
        /// <para>The call to this method must be followed be a call to EndSend
        /// to indicate the end of the files send</para>
        /// </summary>
        /// <see cref="EndSend()" />
        public void BeginSendFiles()
        {
            keepAlive = true;
        }

        /// <summary>
        /// <para>Sends the file to the remote device and gives the file the name it
        /// has on the local filesystem</para>
        /// <para>If you need a more fine control on the file name on the target filesystem,
        /// use SendFile(HTTPProgressDelegate, string, string, bool)</para>
        /// <para>If only a few files are going to be sent, the operation will close the connection after each file.
        /// If a lot of files are about to be sent, the connection can be preserved by using
        /// the following idiom</para>
        /// <para>
        /// <code>
        /// RemoteServices services = ...
        /// services.BeginSendFiles();
        /// try
        /// {
        ///    services.SendFile(null, ...);
        /// }
        /// finally
        /// {
        ///     services.EndSend();
        /// }
        /// </code>
        /// </para>
        /// </summary>
        /// <param name="file">the file to send</param>
        public void SendFile(HTTPProgressDelegate progressListener, string file, bool resume)
        {
            SendFile(progressListener, file, Path.GetFileName(file), resume);
        }

        /// <summary>
        /// <para>Sends the file to the remote device and gives the file the given remote name</para>
        /// <para>If only a few files are going to be sent, the operation will close the connection after each file.
        /// If a lot of files are about to be sent, the connection can be preserved by using
        /// the following idiom</para>
        /// <para>
        /// <code>
        /// RemoteServices services = ...
        /// services.BeginSendFiles();
        /// try
        /// {
        ///    services.SendFile(null, ...);
        /// }
        /// finally
        /// {
        ///     services.EndSend();
        /// }
        /// </code>
        /// </para>
        /// </summary>
        /// <param name="file">the file to send</param>
        /// <param name="remoteName">the name of the file on the remote repository</param>
        public void SendFile(HTTPProgressDelegate progressListener, string file, string remoteName, bool resume)
        {
            SendFile(progressListener, file, remoteName, null, resume);
        }

        /// <summary>
        /// <para>Sends the file to the remote device alongside with metadata that accompanies the file</para>
        /// <para>If only a few files are going to be sent, the operation will close the connection after each file.
        /// If a lot of files are about to be sent, the connection can be preserved by using
        /// the following idiom</para>
        /// <para>
        /// <code>
        /// RemoteServices services = ...
        /// services.BeginSendFiles();
        /// try
        /// {
        ///    services.SendFile(null, ...);
        /// }
        /// finally
        /// {
        ///     services.EndSend();
        /// }
        /// </code>
        /// </para>
        /// </summary>
        /// <param name="file">the file to send</param>
        /// <param name="remoteName">the name of the file on the remote repository</param>
        /// <param name="metadata">metadata that describes the file being sent and the
        /// circumstances surrounding its creation</param>
        public void SendFile(HTTPProgressDelegate progressListener, string file, string remoteName,
            Dictionary<string, string> metadata, bool resume)
        {
            if (inboxService == null)
            {
                throw new InvalidOperationException("Inbox service is not open");
            }

            SendFile(inboxService, "inbox", progressListener, file, remoteName, metadata, resume);
        }

        /// <summary>
        /// <para>Sends the file to the remote device alongside with metadata that accompanies the file</para>
        /// <para>If only a few files are going to be sent, the operation will close the connection after each file.
        /// If a lot of files are about to be sent, the connection can be preserved by using
        /// the following idiom</para>
        /// <para>
        /// <code>
        /// RemoteServices services = ...
        /// services.BeginSendFiles();
        /// try
        /// {
        ///    services.SendFile(null, ...);
        /// }
        /// finally
        /// {
        ///     services.EndSend();
        /// }
        /// </code>
        /// </para>
        /// </summary>
        /// <param name="file">the file to send</param>
        /// <param name="remoteName">the name of the file on the remote repository</param>
        /// <param name="metadata">metadata that describes the file being sent and the
        /// circumstances surrounding its creation</param>
        public void SendFile(Service service, string endPoint, HTTPProgressDelegate progressListener, string file, string remoteName,
            Dictionary<string, string> metadata, bool resume)
        {
            if (sending)
            {
                throw new InvalidOperationException("Another send operation is already in progress");
            }

            if (lastSendService != null && lastSendService != service)
            {
                throw new InvalidOperationException("sendFile called for different services: " + lastSendService.Id + ", " + service.Id);
            }
            lastSendService = service;

            sending = true;
            cancel = false;

            string metadataQuery = "";
            if (metadata != null)
            {
                metadataQuery = "?" + UploadRequest.EncodeMetadata(metadata);
            }

            string uri = GetServiceUri(service, endPoint) + "/" + remoteName + metadataQuery;
            try
            {
                client = CreateHTTPClient(client, uri, service, keepAlive);

                logger.Debug("SendFile: " + uri + " " + file);

                bool resumeResult = false;

                HTTPResponse response = null;
                for (int i = 0; (retransmissionCount == -1 || i < retransmissionCount) && !IsCancelled(); i++)
                {
                    // If it is not the first attempt, check how much data already transmitted
                    if (resume || resumeResult)
                    {
                        if (IsCancelled())
                        {
                            return;
                        }

                        if (GetResumableState(file))
                        {
                            // The file has been already transmitted
                            return;
                        }
                    }

                    try
                    {
                        if (IsCancelled())
                        {
                            return;
                        }
                        response = client.PUT(file, progressListener);
                    }
                    catch (SocketException e)
                    {
                        logger.Debug("SendFile: exception is occurred", e);
                        client.CloseConnection();
                    }
                    catch (Exception e) when (e is IOException || IsCancelled())
                    {
                        logger.Debug("SendFile: exception is occurred", e);
                        client.CloseConnection();
                    }

                    try
                    {
                        if (IsCancelled())
                        {
                            return;
                        }

                        if (response != null && CheckSendResponse(response))
                        {
                            break;
                        }
                        client.CloseConnection();
                        resumeResult = true;

                    }
                    finally
                    {
                        if (response != null)
                        {
                            response.Close();
                        }
                    }
                    Sleep();
                }

                if (response == null)
                {
                    throw new IOException("Maximum number of send attempts exceeded");
                }
                if (!CheckSendResponse(response))
                {
                    throw new IOException("Failed to send file");
                }

                logger.Debug("SendFile: sending " + file + " is done");
            }
            finally
            {
                sending = false;
            }
		}

        /// <summary>
        /// <para>The users of sendFiles API must call this function to end the sendFiles, which
        /// passed a preserve connection flag</para>
        /// </summary>
        public void EndSend()
        {
            if (sending)
            {
                throw new InvalidOperationException("Send operation is in progress");
            }

            if (client != null)
            {
                client.CloseConnection();
                client = null;
            }

            lastSendService = null;
        }

        /// <summary>
        /// Cancels the send operation. Must be called from a separate thread.
        /// </summary>
		public void CancelSend()
		{
            if (client == null)
            {
                logger.Debug("CancelSend: nothing to cancel");
                return;
            }

            if (cancel)
            {
                return;
            }

			try
			{
                logger.Debug("CancelSend: " + client.Uri);

                cancel = true;
				client.Cancel();
			}
			catch (Exception)
			{
                // Ignore
			}
		}

        /// <summary>
        /// Obtains the state, at which the data transfer was interrupted last time.
        /// The resume content range is calculated and written to the Request header.
        /// If this function returns true, the file has been completely transmitted.
        /// </summary>
        /// <returns>true if file has been completely transmitted.</returns>
        private bool GetResumableState(string file)
        {
            HTTPResponse response = null;
            int i;
            for (i = 0; (retransmissionCount == -1 || i < retransmissionCount) && !IsCancelled(); i++)
            {
                try
                {
                    if (IsCancelled())
                    {
                        return false;
                    }
                    response = client.GetPutResumeableState(file);
                }
                catch (IOException e)
                {
                    logger.Warn("GetResumableState: exception is occurred", e);
                    client.CloseConnection();
                    Sleep();
                    continue;
                }

                // Ok
                break;
            }

            if (response == null)
            {
                throw new IOException("Maximum number of get resumable state attempts exceeded");
            }
            try
            {
                FileInfo fileInfo = new FileInfo(file);
                if (HTTPStatus.PERMANENT_REDIRECT == response.Status)
                {
                    Range range = response.Range;
                    long end = range.End;
                    long fileSize = fileInfo.Length - 1;

                    if (end == fileSize)
                    {
                        logger.Debug("GetResumableState: sending " + file + " is done");
                        // The file has been completely transmitted
                        return true;
                    } 

                    if (end > fileInfo.Length)
                    {
                        logger.Warn("GetResumableState: upload is broken, uploaded size > file size: " + end + " " + fileInfo.Length);
                        // Ignore
                    }
                    // Partial data has been transmitted, resume transfer
                    client.AddHeader("content-range",
                        new ContentRange(end, fileSize, fileInfo.Length).Format()
                    );

                    return false;
                }
                else
                {
                    throw new IOException("PUT resumable state returned wrong status " + response.Status);
                }
            }
            finally
            {
                response.Close();
            }
        }

        private bool CheckSendResponse(HTTPResponse response)
        {
            switch (response.Status)
            {
                case HTTPStatus.OK:
                case HTTPStatus.CREATED:
                    {
                        // Ok
                        return true;
                    }
                case HTTPStatus.PARTIAL_CONTENT:
                case HTTPStatus.BAD_REQUEST:
                case HTTPStatus.INTERNAL_ERROR:
                    {
                        // Retry
                        return false;
                    }
                case HTTPStatus.FORBIDDEN:
                    {
                        throw new DeniedException("Denied");
                    }
                case HTTPStatus.INSUFFIENT_STORAGE:
                    {
                        throw new InsuffientStorageException("Insuffient storage");
                    }
                default:
                    {
                        string content = response.ReadContent();
                        String message = "invalid status: " + response.Status + " " + content;
                        logger.Error("CheckSendResponse: " + message);
                        throw new IOException(message);
                    }
            }
        }

        private bool IsCancelled()
        {
            return client == null || cancel;
        }

        private void Sleep()
        {
            try
            {
                Thread.Sleep(RETRANSMITION_DELAY);
            }
            catch (ThreadInterruptedException)
            {
                throw new IOException("File send interrupted");
            }
        }

        public WebdavFileSystem OpenDeviceFileSystem()
        {
            return OpenDeviceFileSystem("Browse");
        }

        /// <summary>
        /// Open device's WebdavFileSystem.
        /// 
        /// File system can support both reading and writing.
        /// Each call to this method will open the new instance of WebdavFileSystem. Access and
        /// inboxService requests are shared between the instances of WebdavFileSystem.
        /// </summary>
        /// <param name="serviceId">service id, that gets opened for filesystem</param>
        /// <returns>WebdavFileSystem opened</returns>
        public WebdavFileSystem OpenDeviceFileSystem(string serviceId)
        {
            Service service = OpenService(serviceId);
            return OpenDeviceFileSystem(service);
        }

        /// <summary>
        /// Open device's WebdavFileSystem.
        /// 
        /// File system can support both reading and writing.
        /// Each call to this method will open the new instance of WebdavFileSystem. Access and
        /// inboxService requests are shared between the instances of WebdavFileSystem.
        /// </summary>
        /// <param name="service">service, that is used for filesystem</param>
        /// <returns>WebdavFileSystem opened</returns>
        public WebdavFileSystem OpenDeviceFileSystem(Service service)
        {
            WebdavFileSystem fs = new WebdavFileSystem(GetServiceUri(service));
            fs.SetService(localDevice.LocalPeer, service);
            return fs;
        }

        /// <summary>
        /// Create HTTPClient to connect to remote service.
        /// TLS keys must be already imported. Uses PSKClientSocketFilter to connect to remote service.
        /// This client might be used to access remote webserver or WebDAV filesystem.
        /// </summary>
        public HTTPClient CreateHTTPClient(Service service, bool keepAlive)
        {
            return CreateHTTPClient(null, GetServiceUri(service), service, keepAlive);
        }

        /// <summary>
        /// Returns HTTP URI for services. Client code should add another '/' and path to file.
        /// </summary>
        public static string GetServiceUri(Service service)
        {
            return GetServiceUri(service, "");
        }

        /// <summary>
        /// Returns HTTP URI for services, and appends endPoint to the URI.
        /// </summary>
        public static string GetServiceUri(Service service, string endPoint)
        {
            return "http://" + service.Session.Address.ToString() + ":" + service.PlaintextData
                + (endPoint.StartsWith("/") ? endPoint : ("/" + endPoint));
        }

        private HTTPClient CreateHTTPClient(HTTPClient client, string uri, Service service, bool keepAlive)
        {
            if (client == null)
            {
                client = new HTTPClient(uri);
                client.KeepAlive = keepAlive;
                client.RequestFilter = localDevice.LocalPeer.GetHTTPRequestFilter(service);
                client.SocketFilter = localDevice.LocalPeer.GetClientServiceSocketFilter(service, service.EncryptTraffic);
            }
            else
            {
                client.Uri = new Uri(uri);
                client.KeepAlive = keepAlive;
            }
            return client;
        }
    }
}
