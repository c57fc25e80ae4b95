/*
 * Receives objects uploaded by remote devices into a local inbox directory through the WebDAV
 * server and ties each upload to an incoming transaction. A remote device first asks for access:
 * ServiceAccessRequest passes the request to the AccessRequest listener, and once access is
 * granted ServiceAccessGranted creates a batch and one GetServerTransaction per approved content
 * entry. Each later upload goes through the InboxContentHandler callbacks. IncomingObject checks
 * the connection, the access answer and the content entry, then marks the transaction Started;
 * ReceiveProgress and ObjectReceived update or finish it, and ReceiveError records a failure. When
 * EventsDispatcher is set, listener calls are routed through it.
 */
using System;
using log4net;
using CALSARIX.Transactions;
using CALSARIX.Webdav;
using CALSARIX.Webdav.Content;
using CALSARIX.Security;
using System.IO;
using System.Windows.Threading;

namespace CALSARIX.Devices.Services
{
    public class InboxDeviceService : WebdavDeviceService
    {
        private static readonly ILog logger = LogManager.GetLogger("InboxDeviceService");
        public const string SERVICE_ID = "Inbox";
        public const string ENDPOINT = "inbox";
        /// <summary>
        /// Backing delegates for the three public events. Each raise site checks for null first,
        /// and with no access listener every access request is denied.
        /// </summary>
        private AccessRequestDelegate accessRequestListener;
        private IncomingTransactionStartedDelegate incomingTransactionStartedListener;
        private IncomingTransactionBatchStartedDelegate incomingTransactionBatchStartedListener;
        private InboxContentHandler inboxContentHandler;

        public event AccessRequestDelegate AccessRequest
        {
            add { accessRequestListener += value; }
            remove { accessRequestListener -= value; }
        }
        public event IncomingTransactionStartedDelegate IncomingTransactionStarted
        {
            add { incomingTransactionStartedListener += value; }
            remove { incomingTransactionStartedListener -= value; }
        }
        public event IncomingTransactionBatchStartedDelegate IncomingTransactionBatchStarted
        {
            add { incomingTransactionBatchStartedListener += value; }
            remove { incomingTransactionBatchStartedListener -= value; }
        }

        /// <summary>
        /// When set, each listener call goes through Dispatcher.Invoke, which runs it synchronously
        /// on the dispatcher's thread and waits for it to finish. When null, listeners run on the
        /// calling thread.
        /// </summary>
        public Dispatcher EventsDispatcher { get; set; }

        /// <summary>
        /// Reads and writes go to the handler created in SetupContentHandlers, so that call must
        /// have run before InboxDir is used.
        /// </summary>
        public string InboxDir
        {
            get { return inboxContentHandler.InboxDir; }
            set { inboxContentHandler.InboxDir = value; }
        }

        public InboxDeviceService()
        {
        }

        public override string GetServiceId()
        {
            return SERVICE_ID;
        }

        /// <summary>
        /// Runs the base start first, then requires InboxDir and creates the directory if it is
        /// missing. With no InboxDir the start fails with InvalidOperationException.
        /// </summary>
        protected override void PerformStart()
        {
            base.PerformStart();
            if (InboxDir == null)
            {
                logger.Error("Start: InboxDir is not set");
                throw new InvalidOperationException("InboxDir is not set");
            }
            if (!Directory.Exists(InboxDir))
            {
                Directory.CreateDirectory(InboxDir);
            }
        }

        /// <summary>
        /// Called by the content handler once an upload has been fully received. The matching
        /// transaction is found from the upload in the same way IncomingObject finds it, and is
        /// then finished.
        /// </summary>
        private void inboxContentHandler_ObjectReceived(UploadRequest uploadRequest)
        {
            logger.Debug("ObjectReceived: " + uploadRequest);
            GetServerTransaction t = GetTransactionForUploadRequest(uploadRequest);
            t.Finish(null);
        }

        /// <summary>
        /// Passes the running received byte count and the upload's declared ContentLength to the
        /// transaction as its progress.
        /// </summary>
        private void inboxContentHandler_ReceiveProgress(UploadRequest uploadRequest, long delta, long received)
        {
            GetServerTransaction t = GetTransactionForUploadRequest(uploadRequest);
            t.SetProgress(received, uploadRequest.ContentLength);
        }

        /// <summary>
        /// An error can arrive for an upload that has no transaction, so the lookup result is
        /// checked before the error is recorded.
        /// </summary>
        private void inboxContentHandler_ReceiveError(UploadRequest uploadRequest, Exception e)
        {
            logger.Warn("ReceiveError: " + uploadRequest, e);
            GetServerTransaction t = GetTransactionForUploadRequest(uploadRequest);
            if (t != null)
            {
                t.SetError(e);
            }
        }

        /// <summary>
        /// Decides whether an upload may proceed. It denies unless the remote address maps to this
        /// service, an access response exists and allowed access, the content entry check passes, a
        /// device owns the service, and a transaction for the upload exists and has that device. A
        /// non-Allow access answer is returned unchanged rather than turned into Deny.
        /// </summary>
        private RequestAnswer inboxContentHandler_IncomingObject(UploadRequest uploadRequest)
        {
            // Strips the endpoint prefix to get the location used by the access response and
            // transaction ids; for example "/inbox/pics/a.jpg" becomes "/pics/a.jpg".
            string objectLocation = uploadRequest.FileName.Substring("/inbox".Length);
            logger.Debug("IncomingObject: " + uploadRequest);
            // The service is looked up by the uploader's remote address, so only a peer that holds
            // a service for this connection gets past this point.
            Service localService = LocalDevice.LocalPeer.GetServiceForConnection(uploadRequest.RemoteAddress, SERVICE_ID);
            if (localService == null)
            {
                logger.Warn("IncomingObject: no service for connection");
                return RequestAnswer.Deny;
            }

            AccessResponse r = localService.AccessResponse;
            if (r == null)
            {
                logger.Warn("IncomingObject: no access response, rejecting object");
                return RequestAnswer.Deny;
            }

            if (r.RequestAnswer != RequestAnswer.Allow)
            {
                logger.Debug("IncomingObject: request answer " + r.RequestAnswer);
                return r.RequestAnswer;
            }
            // The location, content type and declared length are all checked together against the
            // approved content entries.
            if (!r.CheckContentEntryAccess(objectLocation, uploadRequest.ContentType, uploadRequest.ContentLength))
            {
                logger.Debug("IncomingObject: content not authorized " + objectLocation + " " + uploadRequest.ContentType + " " + uploadRequest.ContentLength);
                return RequestAnswer.Deny;
            }

            Device remoteDevice = LocalDevice.GetDeviceForService(localService);
            if (remoteDevice == null)
            {
                logger.Warn("IncomingObject: no device for remote address " + uploadRequest.RemoteAddress.Address);
                return RequestAnswer.Deny;
            }

            // The transaction is expected to exist already, because ServiceAccessGranted registers
            // one per approved entry before uploads arrive.
            GetServerTransaction t = GetTransactionForUploadRequest(uploadRequest);
            if (t == null)
            {
                logger.Warn("IncomingObject: BUG no transaction " + uploadRequest);
                return RequestAnswer.Deny;
            }

            // Refuses an upload whose transaction does not have the device behind this connection.
            if (!t.HasDevice(remoteDevice))
            {
                logger.Warn("IncomingObject: transaction is already started for another device " + remoteDevice);
                return RequestAnswer.Deny;
            }
            // The state is read back after SetState, so the started event fires only when the
            // transaction is actually in Started after the call.
            t.SetState(TransactionState.Started);
            if (t.State == TransactionState.Started)
            {
                if (incomingTransactionStartedListener != null)
                {
                    if (EventsDispatcher != null)
                    {
                        EventsDispatcher.Invoke(incomingTransactionStartedListener, new object[] { t });
                    }
                    else
                    {
                        incomingTransactionStartedListener.Invoke(t);
                    }
                }
            }

            return RequestAnswer.Allow;
        }

        /// <summary>
        /// Recomputes the transaction id from the location, the content type and the local inbox
        /// file. These are the same three values ServiceAccessGranted gives each
        /// GetServerTransaction it creates, so the id can be looked up here. A null lookup result
        /// stays null through the cast.
        /// </summary>
        private GetServerTransaction GetTransactionForUploadRequest(UploadRequest uploadRequest)
        {
            string objectLocation = uploadRequest.FileName.Substring("/inbox".Length);
            string transactionId = GetServerTransaction.GetTransactionId(objectLocation, uploadRequest.ContentType, inboxContentHandler.GetLocalFileForFileName(objectLocation));
            return (GetServerTransaction)(LocalDevice.TransactionManager.GetTransactionById(transactionId));
        }

        /// <summary>
        /// Installs the inbox handler as the server's root handler and subscribes the four
        /// callbacks. This must run before InboxDir, uploads or ServiceAccessGranted use
        /// inboxContentHandler.
        /// </summary>
        protected override void SetupContentHandlers(WebdavServer webdavServer)
        {
            inboxContentHandler = new InboxContentHandler();
            webdavServer.RootContentHandler = inboxContentHandler;
            inboxContentHandler.IncomingObject += new IncomingObjectDelegate(inboxContentHandler_IncomingObject);
            inboxContentHandler.ReceiveError += new ReceiveErrorDelegate(inboxContentHandler_ReceiveError);
            inboxContentHandler.ReceiveProgress += new ReceiveProgressDelegate(inboxContentHandler_ReceiveProgress);
            inboxContentHandler.ObjectReceived += new ObjectReceivedDelegate(inboxContentHandler_ObjectReceived);
        }

        protected override string GetEndpoint()
        {
            return ENDPOINT;
        }

        /// <summary>
        /// Returns the listener's answer, which becomes the service's access response; with no
        /// listener subscribed the request is denied. Through a dispatcher, the listener's return
        /// value comes back from Invoke as an object and is cast to AccessResponse.
        /// </summary>
        public override AccessResponse ServiceAccessRequest(Device device, Service service, AccessRequest accessRequest)
        {
            if (accessRequestListener == null)
            {
                logger.Warn("ServiceAccessRequest: listener is null, rejecting");
                return new AccessResponse(RequestAnswer.Deny);
            }
            AccessResponse r = null;
            if (EventsDispatcher != null)
            {
                r = (AccessResponse)EventsDispatcher.Invoke(accessRequestListener, new object[] { device, accessRequest });
            }
            else
            {
                r = accessRequestListener(device, accessRequest);
            }
            return r;
        }

        /// <summary>
        /// Builds the incoming side once access is granted: one batch for the granting device and
        /// one transaction per approved content entry, each mapped to its file under the inbox. The
        /// transactions are registered before the batch, and IncomingTransactionBatchStarted is
        /// raised last.
        /// </summary>
        public override void ServiceAccessGranted(Device device, Service service)
        {
            AccessResponse r = service.AccessResponse;

            GetServerTransactionBatch b = new GetServerTransactionBatch(LocalDevice, device, r);
            foreach (AccessRequest.ContentEntry contentEntry in r.ContentEntries)
            {
                GetServerTransaction t = new GetServerTransaction(device, b,
                    contentEntry.Location, contentEntry.ContentType,
                    inboxContentHandler.GetLocalFileForFileName(contentEntry.Location));
                LocalDevice.TransactionManager.AddIncomingTransaction(t);
            }
            LocalDevice.TransactionManager.AddIncomingTransactionBatch(b);

            if (incomingTransactionBatchStartedListener != null)
            {
                if (EventsDispatcher != null)
                {
                    EventsDispatcher.Invoke(incomingTransactionBatchStartedListener, new object[] { b });
                }
                else
                {
                    incomingTransactionBatchStartedListener.Invoke(b);
                }
            }
        }
    }
}
