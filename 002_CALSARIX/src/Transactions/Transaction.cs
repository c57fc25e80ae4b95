using CALSARIX.Devices;
using CALSARIX.Security;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Threading;
using log4net;

namespace CALSARIX.Transactions
{
    /// <summary>
    /// A Transaction represents the communication with a Device.
    /// The communication includes starting the transaction, sending messages, reporting
    /// progress, finishing, cancelling, and reporting errors. Usually an application doesn't need to
    /// work with Transactions directly. Instead transactions are managed by the TransactionManager.
    /// Subclasses of Transaction are OutgoingTransaction and IncomingTransaction for transactions
    /// to and from Devices, respectively.
    /// Transactions communicate events with the ITransactionListener interface and by firing delegates.
    /// </summary>
    public abstract class Transaction
    {
        protected static readonly ILog logger = LogManager.GetLogger("Transaction");
        private object thislock = new object();

        private List<ITransactionListener> listeners = new List<ITransactionListener>();

        private TransactionState state;
        private string message;
        private Stopwatch stopwatch;
        private long elapsedTime;
        private bool progressReported;
        private long lastProgressTime;
        private bool deviceRemoved;

        /// <summary>
        /// Subscribe to this event to receive transaction started notifications
        /// </summary>
        public event TransactionStartedDelegate TransactionStarted;

        /// <summary>
        /// Subscribe to this event to receive transaction message notifications
        /// </summary>
        public event TransactionMessageDelegate TransactionMessage;

        /// <summary>
        /// Subscribe to this event to receive transaction finished notifications
        /// </summary>
        public event TransactionFinishedDelegate TransactionFinished;

        /// <summary>
        /// Subscribe to this event to receive transaction cancelrequested notifications
        /// </summary>
        public event TransactionCancelRequestedDelegate TransactionCancelRequested;

        /// <summary>
        /// Subscribe to this event to receive transaction cancelled notifications
        /// </summary>
        public event TransactionCancelledDelegate TransactionCancelled;

        /// <summary>
        /// Subscribe to this event to receive transaction error notifications
        /// </summary>
        public event TransactionErrorDelegate TransactionError;

        /// <summary>
        /// Subscribe to this event to receive transaction progress notifications
        /// </summary>
        public event TransactionProgressDelegate TransactionProgress;

        public Transaction() : this(null)
        {
        }

        public Transaction(TransactionBatch transactionBatch)
        {
            this.State = TransactionState.NotStarted;
            this.TransactionBatch = transactionBatch;
            if (transactionBatch != null)
            {
                this.TransactionBatch.AddTransaction(this);
            }
            this.Id = Guid.NewGuid().ToString();
        }

        public TransactionState State
        {
            get { return this.state; }
            protected set
            {
                if (this.state == TransactionState.NotStarted &&
                    value == TransactionState.Started)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                }
                else if (value != TransactionState.Started &&
                    stopwatch != null)
                {
                    stopwatch.Stop();
                    elapsedTime = stopwatch.ElapsedMilliseconds;
                }
                this.state = value;
            }
        }

        public long ElapsedTime
        {
            get { return elapsedTime; }
        }

        public string Id { get; protected set; } // transactionId

        /// <summary>
        /// Returns the name of the object (e.g. file) associated with this transaction
        /// </summary>
        public string ObjectName { get; protected set; }

        /// <summary>
        /// Returns the content type of the object (e.g. file) associated with this transaction
        /// </summary>
        public string ContentType { get; protected set; }

        public string Message
        {
            get { return this.message; }
            set
            {
                this.message = value;
                this.FireMessage();
            }
        }

        public TransactionBatch TransactionBatch { get; private set; }

        public bool IsInBatch()
        {
            return (this.TransactionBatch != null);
        }

        /// <summary>
        /// Transactions communicate events with the ITransactionListener interface and by firing delegates.
        /// This property stores the dispatcher in case a Transaction is started, cancelled, or encounters an error
        /// outside the UI thread. In this case the dispatcher has to be set by the calling listener object.
        /// </summary>
        public Dispatcher EventsDispatcher { get; set; }

        /// <summary>
        /// Reference to the <code>TransactionManager</code> which manages this transaction.
        /// </summary>
        internal TransactionManager TransactionManager { get; set; }

        public bool HasDevice(Device device)
        {
            return this.HasDevice(device.Id);
        }

        /// <summary>
        /// Subclasses should return true if this transaction should be abandoned
        /// due to the device with the given id being removed.
        /// </summary>
        /// <param name="deviceId">
        /// Id of a device which is removed
        /// </param>
        /// <returns>
        /// true if the device with the given id matters for this transaction
        /// </returns>
        public abstract bool HasDevice(string deviceId);

        public bool IsRunning()
        {
            return this.state == TransactionState.CancelRequested ||
                this.state == TransactionState.Started;
        }

        public virtual void Cancel()
        {
            switch (this.state)
            {
                case TransactionState.Cancelled:
                case TransactionState.CancelRequested:
                case TransactionState.Finished:
                case TransactionState.Error:
                    break;

                case TransactionState.NotStarted:
                    this.FireCancelled();
                    break;

                case TransactionState.Started:
                default:
                    this.FireCancelRequested();
                    this.DoCancel();
                    if (this.TransactionManager != null &&
                        this is OutgoingTransaction)
                    {
                        this.TransactionManager.CancelOutgoingTransaction((OutgoingTransaction)this);
                    }
                    break;
            }
        }

        protected abstract void DoCancel();

        /// <summary>
        /// Returns the <code>Exception</code> which occurred during the transaction, either
        /// due to a cancellation, an error, or an unavailable device.
        /// The exception is only set if the transaction is in one of the following states:
        /// TransactionState.Cancelled, TransactionState.Error.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Returns the current progress value during the <code>Started</code> state.
        /// </summary>
        public long ProgressValue { get; private set; }

        public long ProgressTotal { get; private set; }

        /// <summary>
        /// Returns the <code>Speed</code> in bytes/millisecond of this transaction
        /// </summary>
        public double Speed { get; private set; }

        /// <summary>
        /// Returns the result of the transaction, or null if the transaction
        /// is not in the <code>Finished</code> state.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Returns the time of the last transaction activity
        /// </summary>
        public DateTime LastActivityTime { get; private set; }

        protected bool IsDeviceOnline()
        {
            return !this.deviceRemoved;
        }

        internal void AddListener(ITransactionListener listener)
        {
            this.listeners.Add(listener);
        }

        internal void RemoveListener(ITransactionListener listener)
        {
            this.listeners.Remove(listener);
        }

        /// <summary>
        /// Called when this Transaction is active (e.g. making progress).
        /// </summary>
        protected void TransactionActive()
        {
            this.LastActivityTime = DateTime.Now;
        }

        protected void FireStarted()
        {
            if (this.state != TransactionState.NotStarted)
            {
                LogManager.GetLogger("Transaction").Warn("fireStarted: transaction is in a wrong state " + this.state);
                return;
            }
            lock (this.thislock)
            {
                this.State = TransactionState.Started;
                if (this.TransactionManager != null)
                {
                    this.TransactionManager.HandleTransactionStarted(this);
                }
                foreach (ITransactionListener listener in this.listeners)
                {
                    listener.Started(this);
                }
                if (this.TransactionStarted != null)
                {
                    if (this.EventsDispatcher != null)
                    {
                        this.EventsDispatcher.Invoke(this.TransactionStarted, this);
                    }
                    else
                    {
                        this.TransactionStarted(this);
                    }
                }
            }
        }

        private void FireMessage()
        {
            lock (this.thislock)
            {
                foreach (ITransactionListener listener in this.listeners)
                {
                    listener.Message(this, this.message);
                }
                if (this.TransactionMessage != null)
                {
                    if (this.EventsDispatcher != null)
                    {
                        this.EventsDispatcher.Invoke(this.TransactionMessage, this, this.message);
                    }
                    else
                    {
                        this.TransactionMessage(this, this.message);
                    }
                }
            }
        }

        protected void FireProgress(long value, long total)
        {
            lock (this.thislock)
            {
                if (this.progressReported)
                {
                    long current = DateTime.Now.Ticks / 10000;
                    long delta = current - this.lastProgressTime;
                    this.Speed = (double)value / (double)delta;
                }
                else
                {
                    this.progressReported = true;
                    this.lastProgressTime = DateTime.Now.Ticks / 10000;
                }

                this.ProgressValue = value;
                this.ProgressTotal = total;
                if (this.TransactionManager != null)
                {
                    this.TransactionManager.HandleTransactionProgress(this, value, total);
                }
                foreach (ITransactionListener listener in this.listeners)
                {
                    listener.Progress(this, value, total);
                }
                if (this.TransactionProgress != null)
                {
                    if (this.EventsDispatcher != null)
                    {
                        this.EventsDispatcher.Invoke(this.TransactionProgress, this, value, total);
                    }
                    else
                    {
                        this.TransactionProgress(this, value, total);
                    }
                }
            }
        }

        protected void FireFinished(object result)
        {
            lock (this.thislock)
            {
                if (this.state != TransactionState.Started)
                {
                    Transaction.logger.Warn("fireFinished: transaction is in a wrong state " + this.state);
                    return;
                }
                this.State = TransactionState.Finished;
                this.Result = result;
                if (this.TransactionManager != null)
                {
                    this.TransactionManager.HandleTransactionFinished(this, result);
                }
                foreach (ITransactionListener listener in this.listeners)
                {
                    listener.Finished(this, result);
                }
                if (this.TransactionFinished != null)
                {
                    if (this.EventsDispatcher != null)
                    {
                        this.EventsDispatcher.Invoke(this.TransactionFinished, this, result);
                    }
                    else
                    {
                        this.TransactionFinished(this, result);
                    }
                }
            }
        }

        internal void FireError(Exception e)
        {
            lock (this.thislock)
            {
                if (this.state != TransactionState.Started &&
                    this.state != TransactionState.NotStarted)
                {
                    return;
                }
                this.State = TransactionState.Error;
                this.Exception = e;
                if (this.TransactionManager != null)
                {
                    this.TransactionManager.HandleTransactionError(this, this.Exception);
                }
                foreach (ITransactionListener listener in this.listeners)
                {
                    listener.Error(this, e);
                }
                if (this.TransactionError != null)
                {
                    if (this.EventsDispatcher != null)
                    {
                        this.EventsDispatcher.Invoke(this.TransactionError, this, this.Exception);
                    }
                    else
                    {
                        this.TransactionError(this, this.Exception);
                    }
                }
            }
        }

        protected void FireCancelRequested()
        {
            if (this.state != TransactionState.Started)
            {
                return;
            }
            this.State = TransactionState.CancelRequested;
            if (this.TransactionManager != null)
            {
                this.TransactionManager.HandleTransactionCancelRequested(this);
            }
            foreach (ITransactionListener listener in this.listeners)
            {
                listener.CancelRequested(this);
            }
            if (this.TransactionCancelRequested != null)
            {
                if (this.EventsDispatcher != null)
                {
                    this.EventsDispatcher.Invoke(this.TransactionCancelRequested, this);
                }
                else
                {
                    this.TransactionCancelRequested(this);
                }
            }
        }

        protected void FireCancelled()
        {
            if (this.state != TransactionState.CancelRequested &&
                this.state != TransactionState.Started &&
                this.state != TransactionState.NotStarted)
            {
                return;
            }
            this.State = TransactionState.Cancelled;
            if (this.TransactionManager != null)
            {
                this.TransactionManager.HandleTransactionCancelled(this);
            }
            foreach (ITransactionListener listener in this.listeners)
            {
                listener.Cancelled(this);
            }
            if (this.TransactionCancelled != null)
            {
                if (this.EventsDispatcher != null)
                {
                    this.EventsDispatcher.Invoke(this.TransactionCancelled, this);
                }
                else
                {
                    this.TransactionCancelled(this);
                }
            }
        }

        internal void DeviceRemoved(Device device)
        {
            this.deviceRemoved = true;
            switch (this.state)
            {
                case TransactionState.NotStarted:
                    this.FireDeviceRemovedException();
                    break;

                case TransactionState.Started:
                    this.HandleDeviceRemoved();
                    if (this.TransactionManager != null &&
                        this is OutgoingTransaction)
                    {
                        this.TransactionManager.CancelOutgoingTransaction((OutgoingTransaction)this);
                    }
                    this.FireDeviceRemovedException();
                    break;
            }
        }

        protected abstract void HandleDeviceRemoved();

        private void FireDeviceRemovedException()
        {
            try
            {
                throw new PeerUnavailableException("Device removed");
            }
            catch (PeerUnavailableException e)
            {
                this.FireError(e);
            }
        }

        protected void LongRunningOp(Action action)
        {
            if (this.TransactionManager != null)
            {
                this.TransactionManager.LongRunningOp(action);
            }
            else
            {
                logger.Warn("LongRunningOp: TransactionManager is null, not executing");
            }
        }

        public override string ToString()
        {
            return "Transaction [id=" + this.Id + "]";
        }
    }
}
