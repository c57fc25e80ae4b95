/*
 * Runs a transaction aimed at one device through the base class's state machine. Start, or
 * PerformInBatch itself, moves it from NotStarted to Started. The subclass's DoPerform then does
 * the work, and the state found afterwards decides whether the transaction finishes or is
 * cancelled. Exceptions become error or cancel events, with a PeerUnavailableException reported
 * instead when the device is flagged as removed. Perform needs Start first; PerformInBatch does
 * both steps and rethrows failures to its caller.
 */
using System;
using log4net;
using CALSARIX.Devices;
using CALSARIX.Transactions;
using CALSARIX.Security;
using System.Threading;
using CALSARIX.Webdav.Content;

namespace CALSARIX.Transactions
{
    public abstract class OutgoingTransaction : Transaction
    {
        public const string MESSAGE_USER_WAIT = "Waiting for user response";
        public const string MESSAGE_CONNECTING = "Connecting";
        public const string MESSAGE_TRANSFERING = "Transfering";

        /// <summary>
        /// Target device; it may be null, and then HasDevice matches no id.
        /// </summary>
        private Device device;

        /// <summary>
        /// With a null batch the base constructor registers the transaction in no batch, so
        /// IsInBatch is false.
        /// </summary>
        public OutgoingTransaction(Device device)
            : this(device, null)
        {
        }

        public OutgoingTransaction(Device device, OutgoingTransactionBatch transactionBatch)
            : base(transactionBatch)
        {
            this.device = device;
        }

        public void Start()
        {
            if (this.State == TransactionState.Started)
            {
                logger.Warn("Start: already started");
                return;
            }

            // Only a NotStarted transaction may start, so a call on a Finished, Error or Cancelled
            // transaction only logs a warning.
            if (!this.CanStart())
            {
                logger.Warn("Start: can't start");
                return;
            }

            // Sets Started, which starts the elapsed-time stopwatch, then notifies the manager,
            // listeners and TransactionStarted.
            this.FireStarted();
        }

        public void Perform()
        {
            try
            {
                // If Start was not called, the state is still NotStarted, so this returns silently
                // and DoPerform never runs.
                if (!this.CanPerform())
                {
                    return;
                }
                object result = this.DoPerform();
                // Cancel may run while DoPerform works, so the state is read again. Started means
                // success, and CancelRequested means a cancel arrived during the work and is
                // completed now.
                switch (this.State)
                {
                    case TransactionState.Started:
                        this.FireFinished(result);
                        break;
                    case TransactionState.CancelRequested:
                        this.FireCancelled();
                        break;
                    case TransactionState.Cancelled:
                        logger.Debug("Perform: transaction was cancelled");
                        break;
                    default:
                        logger.Debug("Perform: transaction finished with invalid state " + this.State);
                        break;
                }
            }
            catch (ThreadInterruptedException)
            {
                this.HandleInterrupted();
            }
            catch (ThreadAbortException)
            {
                this.HandleInterrupted();
            }
            catch (Exception e)
            {
                // With the device flagged as removed, a PeerUnavailableException replaces the
                // caught exception; it is thrown and caught so that it carries a stack trace.
                if (!this.IsDeviceOnline())
                {
                    try
                    {
                        throw new PeerUnavailableException("Device removed");
                    }
                    catch (Exception ex)
                    {
                        this.FireError(ex);
                    }

                    return;
                }

                // An exception that arrives after the transaction is already Cancelled is not
                // reported as an error.
                if (this.State != TransactionState.Cancelled)
                {
                    this.FireError(e);
                }
            }
        }

        public void PerformInBatch()
        {
            if (this.State != TransactionState.NotStarted)
            {
                logger.Debug("PerformInBatch: state is " + this.State + ". Not starting.");
                return;
            }

            if (this.State == TransactionState.Started)
            {
                logger.Warn("PerformInBatch: already started");
            }

            this.FireStarted();

            try
            {
                if (!this.CanPerform())
                {
                    return;
                }
                object result = this.DoPerform();
                switch (this.State)
                {
                    case TransactionState.Started:
                        this.FireFinished(result);
                        break;
                    case TransactionState.CancelRequested:
                        this.FireCancelled();
                        break;
                    case TransactionState.Cancelled:
                        logger.Debug("PerformInBatch: transaction was cancelled");
                        break;
                    default:
                        logger.Debug("PerformInBatch: transaction finished with invalid state " + this.State);
                        break;
                }
            }
            catch (ThreadInterruptedException e)
            {
                this.HandleInterrupted();
                // The transaction is marked cancelled or failed before the interruption is
                // rethrown to the batch caller.
                throw e;
            }
            catch (ThreadAbortException threadAbortException)
            {
                this.HandleInterrupted();
                throw threadAbortException;
            }
            catch (Exception e)
            {
                logger.Debug("PerformInBatch: transaction exception", e);
                // If the device was removed, the error is reported but not rethrown, so the batch
                // caller carries on. Any other exception is reported and then rethrown.
                if (!this.IsDeviceOnline())
                {
                    try
                    {
                        throw new PeerUnavailableException("Device removed");
                    }
                    catch (Exception ex)
                    {
                        this.FireError(ex);
                    }

                    return;
                }

                this.FireError(e);
                throw e;
            }
        }

        private bool CanStart()
        {
            return (this.State == TransactionState.NotStarted);
        }

        private bool CanPerform()
        {
            return (this.State == TransactionState.Started);
        }

        public abstract object DoPerform();

        /// <summary>
        /// Both interruption paths end here. A removed device yields an error unless one is already
        /// recorded. Otherwise the interruption counts as a cancel, with a warning if none was
        /// requested. FireCancelled has no effect from Finished, Error or Cancelled.
        /// </summary>
        private void HandleInterrupted()
        {
            if (!this.IsDeviceOnline() &&
                this.State != TransactionState.Error)
            {
                try
                {
                    throw new PeerUnavailableException("Device removed");
                }
                catch (Exception ex)
                {
                    this.FireError(ex);
                }
                return;
            }
            if (this.State != TransactionState.CancelRequested)
            {
                logger.Warn("perform: caught InterruptedException in not CancelRequested state: " + this.State);
            }
            this.FireCancelled();
        }

        public Device Device
        {
            get { return device; }
        }

        /// <summary>
        /// Once a device is set, a null deviceId throws on the Equals call.
        /// </summary>
        public override bool HasDevice(string deviceId)
        {
            if (this.device == null)
            {
                return false;
            }
            return deviceId.Equals(this.device.Id);
        }
    }
}
