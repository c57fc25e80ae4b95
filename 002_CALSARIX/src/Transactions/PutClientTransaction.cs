/*
 * Sends one local file to a remote device's inbox as a transaction. Standalone, DoPerform opens
 * its own RemoteServices inbox session and closes it when the transfer ends. Inside a
 * PutClientTransactionBatch it reuses the batch's session and leaves it open. Cancellation and
 * device removal both abort the transfer through that same session object.
 */
using CALSARIX.Webdav;
using System;
using System.IO;
using CALSARIX.Devices;
using CALSARIX.Security;
using log4net;

namespace CALSARIX.Transactions
{
    /// <summary>
    /// Client transaction for PUT
    /// </summary>
    public class PutClientTransaction : OutgoingTransaction
    {
        LocalDevice localDevice;
        string file;
        /// <summary>
        /// Set by DoPerform; while it is still null, cancelling does nothing.
        /// </summary>
        RemoteServices remoteServices;
       
        /// <summary>
        /// The remote name defaults to the file name without its directory, e.g. C:\docs\a.txt is
        /// sent as a.txt.
        /// </summary>
        public PutClientTransaction(LocalDevice localDevice, Device device, string file) : this(localDevice, device, file, System.IO.Path.GetFileName(file)) { }

        public PutClientTransaction(LocalDevice localDevice, Device device, string file, string remoteName) : base(device)
        {
            this.localDevice = localDevice;
            this.file = file;
            // The id joins the device id and the local path, so the same file sent to two devices
            // gives two ids.
            this.Id = device.Id + ":" + file;
            ObjectName = file;
            File = file;
            RemoteName = remoteName;
        }


        public PutClientTransaction(PutClientTransactionBatch transactionBatch, string file) : this(transactionBatch, file, System.IO.Path.GetFileName(file)) { }

        public PutClientTransaction(PutClientTransactionBatch transactionBatch, string file, string remoteName) : base(transactionBatch.Device, transactionBatch)
        {
            this.localDevice = transactionBatch.LocalDevice;
            this.file = file;
            this.Id = Device.Id + ":" + file;
            ObjectName = file;
            File = file;
            RemoteName = remoteName;
        }

        public override object DoPerform()
        {
            Device device = Device;
           
            try
            {
                
                Message = MESSAGE_CONNECTING;

                if (IsInBatch())
                {
                    remoteServices = ((PutClientTransactionBatch)TransactionBatch).RemoteServices;
                }
                else
                {
                    remoteServices = new RemoteServices(localDevice, device);
                    remoteServices.OpenInboxService();
                }
                // on its own the transaction asks access for its file; in a batch the batch has asked already
                AccessRequest request = new AccessRequest();
                // Runs whether or not the transaction is in a batch. The request lists the one
                // file with its remote name, MIME type and current size in bytes. A missing file
                // makes FileInfo.Length throw, which reaches the outer catch.
                request.AddContent(RemoteName, MimeTypes.GetFileMime(file), (new FileInfo(file)).Length);
                remoteServices.SendAccessRequest(request);
               
                try
                {
                    Message = MESSAGE_TRANSFERING;
                    // Each progress callback marks the transaction active before reporting bytes
                    // sent against the total.
                    remoteServices.SendFile((long value, long total) =>
                    {
                        TransactionActive();
                        FireProgress(value, total);
                    }, file, RemoteName, false);
                }
                finally
                {
                    // Only a standalone transaction owns the session; a batch's session stays open
                    // for its other files. A failure while closing is only logged, so it does not
                    // replace the transfer's own outcome.
                    if (!IsInBatch())
                    {
                        try
                        {
                            remoteServices.CloseInboxService();
                        }
                        catch (System.Exception ex)
                        {
                            logger.Debug("DoPerform: exception in CloseInboxService", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a refused access request or a failed send, is logged and
                // rethrown.
                logger.Error("DoPerform: exception is occurred", ex);
                throw ex;
            }
            return null;
        }

        /// <summary>
        /// File transferred in PUT transaction
        /// </summary>
        public string  File { get; set;}

        /// <summary>
        /// Name for file on peer
        /// </summary>
        public string  RemoteName { get; set; }

        /// <summary>
        /// The abort runs through LongRunningOp, and errors from CancelSend are ignored.
        /// </summary>
        protected override void DoCancel()
        {
            LongRunningOp(
                () =>
                {
                  
                    if (remoteServices != null)
                    {
                        try
                        {
                            remoteServices.CancelSend();
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            );
        }

        /// <summary>
        /// Aborts a running send directly, ignoring errors from CancelSend.
        /// </summary>
        protected override void HandleDeviceRemoved() 
        {
            if (remoteServices != null)
            {
                try
                {
                    remoteServices.CancelSend();
                }
                catch (Exception)
                {

                }
            }
        }
    }
}
