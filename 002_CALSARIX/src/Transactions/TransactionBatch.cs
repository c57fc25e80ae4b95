/*
 * Groups transactions into one batch that reports both batch-level and per-transaction events to
 * subscribers. Each added transaction gets the batch's private listener, which forwards its
 * callbacks to the matching Fire method, so subscribers follow every transaction through one set
 * of events. Subscription uses lock-free compare-and-swap on delegate fields. Each Fire method
 * takes a snapshot of its field and calls the handlers through EventsDispatcher when one is set,
 * otherwise on the firing thread. The batch-level Fire methods also set State, and most of them
 * tell the TransactionManager that execution ended; Cancel picks its steps from the current State.
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CALSARIX.Transactions
{
    public abstract class TransactionBatch
    {
        private static readonly ILog logger = LogManager.GetLogger("TransactionBatch");
        /// <summary>
        /// These are the backing fields for the custom events below. Each holds the combined
        /// handler list, or null when nothing is subscribed, and is changed only by the
        /// compare-and-swap accessors.
        /// </summary>
        private TransactionBatchStartedDelegate batchStarted;
        private TransactionBatchFinishedDelegate batchFinished;
        private TransactionBatchCancelRequestedDelegate batchCancelRequested;
        private TransactionBatchCancelledDelegate batchCancelled;
        private TransactionBatchErrorDelegate batchError;
        private TransactionStartedDelegate transactionStarted;
        private TransactionMessageDelegate transactionMessage;
        private TransactionFinishedDelegate transactionFinished;
        private TransactionCancelRequestedDelegate transactionCancelRequested;
        private TransactionCancelledDelegate transactionCancelled;
        private TransactionErrorDelegate transactionError;
        private TransactionProgressDelegate transactionProgress;
        /// <summary>
        /// Holds transactions in the order they were added. Only AddTransaction appends to it, and
        /// readers get a copy through Transactions.
        /// </summary>
        private List<Transaction> transactions = new List<Transaction>();
        /// <summary>
        /// A single listener instance is shared by every transaction in this batch. It is created
        /// in the constructor, before any transaction can be added.
        /// </summary>
        private TransactionListener transactionListener;

        /// <summary>
        /// Adapter that turns a transaction's callbacks into this batch's events. It keeps the
        /// owning batch so that every callback reaches that batch's Fire methods with its arguments
        /// unchanged.
        /// </summary>
        private class TransactionListener : ITransactionListener
        {
            private TransactionBatch transactionBatch;

            internal TransactionListener(TransactionBatch transactionBatch)
            {
                this.transactionBatch = transactionBatch;


            }

            /// <summary>
            /// Forwarding happens synchronously on the transaction's calling thread. The batch then
            /// decides whether handlers run there or on EventsDispatcher.
            /// </summary>
            public void Started(Transaction transaction)
            {
                transactionBatch.FireTransactionStarted(transaction);
            }

            public void Message(Transaction transaction, string message)
            {
                transactionBatch.FireTransactionMessage(transaction, message);
            }

            public void Finished(Transaction transaction, object result)
            {
                transactionBatch.FireTransactionFinished(transaction, result);
            }

            public void CancelRequested(Transaction transaction)
            {
                transactionBatch.FireTransactionCancelRequested(transaction);
            }

            public void Cancelled(Transaction transaction)
            {
                transactionBatch.FireTransactionCancelled(transaction);
            }

            /// <summary>
            /// An error in a single transaction goes only to TransactionError. It changes neither
            /// the batch State nor the manager; batch errors use FireTransactionBatchError.
            /// </summary>
            public void Error(Transaction transaction, Exception e)
            {
                transactionBatch.FireTransactionError(transaction, e);
            }

            /// <summary>
            /// Value and total are passed on as given. Interpreting them, such as computing a
            /// percentage, is left to the handlers.
            /// </summary>
            public void Progress(Transaction transaction, Int64 value, Int64 total)
            {
                transactionBatch.FireTransactionProgress(transaction, value, total);
            }
        }


        public TransactionBatch(string id, CALSARIX.Devices.LocalDevice localDevice)
        {
            this.Id = id;
            this.LocalDevice = localDevice;
            // The listener must exist before AddTransaction attaches it to transactions, so it is
            // created here rather than lazily.
            this.transactionListener = new TransactionListener(this);

            // A null or empty id is replaced with a new GUID string. For example, passing ""
            // yields a value such as a 36-character hyphenated GUID, so Id is never empty after
            // construction.
            if ((id == null) || (id.Length == 0))
            {
                this.Id = Guid.NewGuid().ToString();
            }
        }

        /// <summary>
        /// Assigned once by the constructor and stored as given, without a null check.
        /// </summary>
        public CALSARIX.Devices.LocalDevice LocalDevice
        {
            get;
            private set;
        }

        /// <summary>
        /// Subclasses may reassign this, but the constructor guarantees a non-empty starting value.
        /// </summary>
        public string Id
        {
            get;
            protected set;
        }

        public Transaction[] Transactions
        {
            get
            {
                // Returns a new array on every call. Callers, including Cancel, iterate a snapshot
                // that later additions do not change, and they cannot alter the batch's list
                // through it.
                return this.transactions.ToArray();
            }
        }
        /// <summary>
        /// Null until SetTransactionManager is called. Every use in this class checks for null
        /// first, so a batch without a manager still works and fires its events.
        /// </summary>
        protected TransactionManager TransactionManager
        {
            get;
            set;
        }
        /// <summary>
        /// Set here only by the batch-level Fire methods (Started, Finished, CancelRequested,
        /// Cancelled, Error); subclasses may also set it. Cancel reads it to choose its steps.
        /// </summary>
        public TransactionState State
        {
            get;
            protected set;
        }

        public void Cancel()
        {
            // Cancelling depends on State. If the batch has not started, each transaction is
            // cancelled in added order and the batch is reported cancelled at once. If it has
            // started, cancel-requested is reported, the transactions are cancelled in reverse
            // order, and the subclass stops its own work. Any other state does nothing, so a
            // second Cancel after either path returns without effect.
            switch (this.State) {
                case TransactionState.NotStarted:
                    // Cancel all transactions in the batch
                    foreach (Transaction transaction in this.Transactions)
                    {
                        transaction.Cancel();
                    }
                    // This sets State to Cancelled and informs the manager before the subscribers
                    // run.
                    this.FireTransactionBatchCancelled();
                    break;

                case TransactionState.Started:
                    // This runs before any transaction is cancelled, so State is already
                    // CancelRequested and the manager has been told. A Cancel call re-entered from
                    // a handler therefore falls into the do-nothing branch.
                    this.FireTransactionBatchCancelRequested();
                    // the last first: a waiting transaction is cancelled before the running one ends and the next starts
                    foreach (Transaction transaction in this.Transactions.Reverse())
                    {
                        transaction.Cancel();
                    }
                    // Subclass hook for stopping the batch's own work once its transactions have
                    // been asked to cancel.
                    this.DoCancel();

                    // Tell the transaction manager to stop the batch in case someone is
                    // waiting for more transactions from the batch - these waiting
                    // threads would probabley never exit otherwise.
                    if (this.TransactionManager != null)
                    {
                        // Only outgoing batches are withdrawn from the manager here. Other batch
                        // types have only the execution-finished notice sent by
                        // FireTransactionBatchCancelRequested.
                        if (this is OutgoingTransactionBatch)
                        {
                            this.TransactionManager.CancelOutgoingTransactionBatch((OutgoingTransactionBatch)this);
                        }
                    }
                    break;

                case TransactionState.Cancelled:
                // Ended states and a pending cancel request are left as they are, so Cancel never
                // raises a second cancel event.
                case TransactionState.CancelRequested:
                case TransactionState.Finished:
                case TransactionState.Error:
                    // Do nothing
                    break;
            }
        }

        /// <summary>
        /// Give the batch a reference to the transaction manager. This is used to be able
        /// to cancel transaction batches where a request is sent but the transaction has not
        /// yet started.
        /// 
        /// The batch will tell the transaction manager when the batch has executed.
        /// </summary>
        internal void SetTransactionManager(TransactionManager transactionManager)
        {
            this.TransactionManager = transactionManager;
        }

        protected abstract void DoCancel();

        protected abstract bool AcceptTransaction(Transaction transaction);

        public virtual void AddTransaction(Transaction transaction)
        {
            // The subclass decides which transactions belong to the batch. A rejected one throws
            // InvalidOperationException and is neither stored nor given the listener.
            if (!this.AcceptTransaction(transaction))
            {
                throw new InvalidOperationException("Transaction can't be accepted " + transaction);
            }
            this.transactions.Add(transaction);
            // The listener is attached after the transaction is stored. From then on, that
            // transaction's callbacks surface as this batch's Transaction events.
            transaction.AddListener(this.transactionListener);
        }

        /// <summary>
        /// When set, each event is raised through Dispatcher.Invoke, which runs the handlers
        /// synchronously on the dispatcher's thread and blocks the firing thread until they return.
        /// When null, handlers run directly on the firing thread.
        /// </summary>
        private System.Windows.Threading.Dispatcher _eventsDispatcher;
        public System.Windows.Threading.Dispatcher EventsDispatcher
        {
            get
            {
                return this._eventsDispatcher;
            }
            set
            {
                this._eventsDispatcher = value;
            }
        }

        /// <summary>
        /// Lock-free subscribe: read the current delegate, build the combined one, and store it
        /// only if the field still holds what was read. If another thread changed it in between,
        /// retry with the value that CompareExchange returned.
        /// </summary>
        public event TransactionBatchStartedDelegate TransactionBatchStarted
        {
            add
            {
                TransactionBatchStartedDelegate previousDelegates,
                    currentDelegates = this.batchStarted;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionBatchStartedDelegate newDelegates =
                        (TransactionBatchStartedDelegate)Delegate.Combine(previousDelegates, value);
                    // CompareExchange returns the field's value from before the attempt. That
                    // value equals previousDelegates only when the swap succeeded, which is what
                    // ends the loop.
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionBatchStartedDelegate>(
                        ref this.batchStarted, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
            // Unsubscribe works the same way with Delegate.Remove. A handler that was never added
            // leaves the delegate unchanged, so the swap succeeds in one pass, and removing the
            // last handler stores null.
            remove
            {
                TransactionBatchStartedDelegate previousDelegates,
                    currentDelegates = this.batchStarted;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionBatchStartedDelegate newDelegates =
                        (TransactionBatchStartedDelegate)Delegate.Remove(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionBatchStartedDelegate>(
                        ref this.batchStarted, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
        }

        protected void FireTransactionBatchStarted()
        {
            // State changes before the handlers run, so they already see Started. Unlike the other
            // batch-level Fire methods, this one does not notify the manager.
            this.State = TransactionState.Started;
            // The field is copied to a local so that a concurrent unsubscribe cannot turn it null
            // between the check and the call.
            TransactionBatchStartedDelegate listener = this.batchStarted;
            if (listener != null)
            {
                if (this.EventsDispatcher != null)
                {
                    // The handler list is passed as one multicast delegate, so every subscriber
                    // runs inside a single dispatcher call.
                    this.EventsDispatcher.Invoke(listener);
                }
                else
                {
                    listener();
                }
            }
        }

        /// <summary>
        /// Uses the same compare-and-swap subscription as TransactionBatchStarted, applied to
        /// batchFinished.
        /// </summary>
        public event TransactionBatchFinishedDelegate TransactionBatchFinished
        {
            add
            {
                TransactionBatchFinishedDelegate previousDelegates,
                    currentDelegates = this.batchFinished;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionBatchFinishedDelegate newDelegates =
                        (TransactionBatchFinishedDelegate)Delegate.Combine(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionBatchFinishedDelegate>(
                        ref this.batchFinished, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
            remove
            {
                TransactionBatchFinishedDelegate previousDelegates,
                    currentDelegates = this.batchFinished;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionBatchFinishedDelegate newDelegates =
                        (TransactionBatchFinishedDelegate)Delegate.Remove(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionBatchFinishedDelegate>(
                        ref this.batchFinished, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
        }

        protected void FireTransactionBatchFinished()
        {
            // The order is: set State, tell the manager that execution ended, then call
            // subscribers. A throwing handler therefore cannot stop the manager update.
            this.State = TransactionState.Finished;
            if (this.TransactionManager != null)
            {
                this.TransactionManager.TransactionBatchExecutionFinished(this);
            }
            // Handlers are read only after the manager call, so a handler added during that call
            // is included.
            TransactionBatchFinishedDelegate listener = this.batchFinished;
            if (listener != null)
            {
                if (this.EventsDispatcher != null)
                {
                    this.EventsDispatcher.Invoke(listener);
                }
                else
                {
                    listener();
                }
            }
        }

        /// <summary>
        /// Uses the same compare-and-swap subscription, applied to batchCancelRequested.
        /// </summary>
        public event TransactionBatchCancelRequestedDelegate TransactionBatchCancelRequested
        {
            add
            {
                TransactionBatchCancelRequestedDelegate previousDelegates,
                    currentDelegates = this.batchCancelRequested;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionBatchCancelRequestedDelegate newDelegates =
                        (TransactionBatchCancelRequestedDelegate)Delegate.Combine(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionBatchCancelRequestedDelegate>(
                        ref this.batchCancelRequested, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
            remove
            {
                TransactionBatchCancelRequestedDelegate previousDelegates,
                    currentDelegates = this.batchCancelRequested;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionBatchCancelRequestedDelegate newDelegates =
                        (TransactionBatchCancelRequestedDelegate)Delegate.Remove(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionBatchCancelRequestedDelegate>(
                        ref this.batchCancelRequested, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
        }

        protected void FireTransactionBatchCancelRequested()
        {
            // A cancel request already counts as ended execution for the manager, even though the
            // transactions may still be stopping when the handlers run.
            this.State = TransactionState.CancelRequested;
            if (this.TransactionManager != null)
            {
                this.TransactionManager.TransactionBatchExecutionFinished(this);
            }
            TransactionBatchCancelRequestedDelegate listener = this.batchCancelRequested;
            if (listener != null)
            {
                if (this.EventsDispatcher != null)
                {
                    this.EventsDispatcher.Invoke(listener);
                }
                else
                {
                    listener();
                }
            }
        }

        /// <summary>
        /// Uses the same compare-and-swap subscription, applied to batchCancelled.
        /// </summary>
        public event TransactionBatchCancelledDelegate TransactionBatchCancelled
        {
            add
            {
                TransactionBatchCancelledDelegate previousDelegates,
                    currentDelegates = this.batchCancelled;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionBatchCancelledDelegate newDelegates =
                        (TransactionBatchCancelledDelegate)Delegate.Combine(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionBatchCancelledDelegate>(
                        ref this.batchCancelled, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
            remove
            {
                TransactionBatchCancelledDelegate previousDelegates,
                    currentDelegates = this.batchCancelled;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionBatchCancelledDelegate newDelegates =
                        (TransactionBatchCancelledDelegate)Delegate.Remove(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionBatchCancelledDelegate>(
                        ref this.batchCancelled, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
        }

        protected void FireTransactionBatchCancelled()
        {
            // Reached directly from Cancel while the batch has not started. State becomes
            // Cancelled and the manager is told before the handlers run.
            this.State = TransactionState.Cancelled;
            if (this.TransactionManager != null)
            {
                this.TransactionManager.TransactionBatchExecutionFinished(this);
            }
            TransactionBatchCancelledDelegate listener = this.batchCancelled;
            if (listener != null)
            {
                if (this.EventsDispatcher != null)
                {
                    this.EventsDispatcher.Invoke(listener);
                }
                else
                {
                    listener();
                }
            }

        }

        /// <summary>
        /// Uses the same compare-and-swap subscription, applied to batchError.
        /// </summary>
        public event TransactionBatchErrorDelegate TransactionBatchError
        {
            add
            {
                TransactionBatchErrorDelegate previousDelegates,
                    currentDelegates = this.batchError;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionBatchErrorDelegate newDelegates =
                        (TransactionBatchErrorDelegate)Delegate.Combine(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionBatchErrorDelegate>(
                        ref this.batchError, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
            remove
            {
                TransactionBatchErrorDelegate previousDelegates,
                    currentDelegates = this.batchError;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionBatchErrorDelegate newDelegates =
                        (TransactionBatchErrorDelegate)Delegate.Remove(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionBatchErrorDelegate>(
                        ref this.batchError, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
        }

        /// <summary>
        /// Indicate that an error has occured, and give the exception to the batch
        /// error event listener.
        /// </summary>
        protected void FireTransactionBatchError(Exception e)
        {
            // Error is a terminal state for Cancel, so cancelling after an error does nothing.
            this.State = TransactionState.Error;
            if (this.TransactionManager != null)
            {
                this.TransactionManager.TransactionBatchExecutionFinished(this);
            }
            TransactionBatchErrorDelegate listener = this.batchError;
            if (listener != null)
            {
                if (this.EventsDispatcher != null)
                {
                    // The exception goes to the handlers unchanged, passed as Invoke's argument
                    // when a dispatcher is set.
                    this.EventsDispatcher.Invoke(listener, e);
                }
                else
                {
                    listener(e);
                }
            }
        }

        /// <summary>
        /// Per-transaction events use the same compare-and-swap subscription, here on
        /// transactionStarted.
        /// </summary>
        public event TransactionStartedDelegate TransactionStarted
        {
            add
            {
                TransactionStartedDelegate previousDelegates,
                    currentDelegates = this.transactionStarted;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionStartedDelegate newDelegates =
                        (TransactionStartedDelegate)Delegate.Combine(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionStartedDelegate>(
                        ref this.transactionStarted, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
            remove
            {
                TransactionStartedDelegate previousDelegates,
                    currentDelegates = this.transactionStarted;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionStartedDelegate newDelegates =
                        (TransactionStartedDelegate)Delegate.Remove(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionStartedDelegate>(
                        ref this.transactionStarted, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
        }

        /// <summary>
        /// Per-transaction Fire methods never change State or notify the manager; they only forward
        /// to subscribers.
        /// </summary>
        protected void FireTransactionStarted(Transaction transaction)
        {
            TransactionStartedDelegate listener = this.transactionStarted;
            if (listener != null)
            {
                if (this.EventsDispatcher != null)
                {
                    this.EventsDispatcher.Invoke(listener, transaction);
                }
                else
                {
                    listener(transaction);
                }
            }
        }

        /// <summary>
        /// Uses the same compare-and-swap subscription, applied to transactionMessage.
        /// </summary>
        public event TransactionMessageDelegate TransactionMessage
        {
            add
            {
                TransactionMessageDelegate previousDelegates,
                    currentDelegates = this.transactionMessage;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionMessageDelegate newDelegates =
                        (TransactionMessageDelegate)Delegate.Combine(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionMessageDelegate>(
                        ref this.transactionMessage, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
            remove
            {
                TransactionMessageDelegate previousDelegates,
                    currentDelegates = this.transactionMessage;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionMessageDelegate newDelegates =
                        (TransactionMessageDelegate)Delegate.Remove(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionMessageDelegate>(
                        ref this.transactionMessage, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
        }

        /// <summary>
        /// Private, unlike its siblings, so it is reached only through the nested listener.
        /// </summary>
        private void FireTransactionMessage(Transaction transaction, string message)
        {
            TransactionMessageDelegate listener = this.transactionMessage;
            if (listener != null)
            {
                if (this.EventsDispatcher != null)
                {
                    this.EventsDispatcher.Invoke(listener, transaction, message);
                }
                else
                {
                    listener(transaction, message);
                }
            }
        }

        /// <summary>
        /// Uses the same compare-and-swap subscription, applied to transactionFinished.
        /// </summary>
        public event TransactionFinishedDelegate TransactionFinished
        {
            add
            {
                TransactionFinishedDelegate previousDelegates,
                    currentDelegates = this.transactionFinished;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionFinishedDelegate newDelegates =
                        (TransactionFinishedDelegate)Delegate.Combine(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionFinishedDelegate>(
                        ref this.transactionFinished, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
            remove
            {
                TransactionFinishedDelegate previousDelegates,
                    currentDelegates = this.transactionFinished;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionFinishedDelegate newDelegates =
                        (TransactionFinishedDelegate)Delegate.Remove(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionFinishedDelegate>(
                        ref this.transactionFinished, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
        }
        /// <summary>
        /// The transaction's result object goes through unchanged. One transaction finishing does
        /// not finish the batch, which happens only through FireTransactionBatchFinished.
        /// </summary>
        protected void FireTransactionFinished(Transaction transaction, object result)
        {
            TransactionFinishedDelegate listener = this.transactionFinished;
            if (listener != null)
            {
                if (this.EventsDispatcher != null)
                {
                    this.EventsDispatcher.Invoke(listener, transaction, result);
                }
                else
                {
                    listener(transaction, result);
                }
            }
        }

        /// <summary>
        /// Uses the same compare-and-swap subscription, applied to transactionError.
        /// </summary>
        public event TransactionErrorDelegate TransactionError
        {
            add
            {
                TransactionErrorDelegate previousDelegates,
                    currentDelegates = this.transactionError;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionErrorDelegate newDelegates =
                        (TransactionErrorDelegate)Delegate.Combine(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionErrorDelegate>(
                        ref this.transactionError, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
            remove
            {
                TransactionErrorDelegate previousDelegates,
                    currentDelegates = this.transactionError;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionErrorDelegate newDelegates =
                        (TransactionErrorDelegate)Delegate.Remove(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionErrorDelegate>(
                        ref this.transactionError, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
        }
        /// <summary>
        /// Internal rather than protected, so code elsewhere in the assembly can raise a
        /// transaction error for this batch.
        /// </summary>
        internal void FireTransactionError(Transaction transaction, Exception e)
        {
            TransactionErrorDelegate listener = this.transactionError;
            if (listener != null)
            {
                if (this.EventsDispatcher != null)
                {
                    this.EventsDispatcher.Invoke(listener, transaction, e);
                }
                else
                {
                    listener(transaction, e);
                }
            }
        }

        /// <summary>
        /// Uses the same compare-and-swap subscription, applied to transactionCancelRequested.
        /// </summary>
        public event TransactionCancelRequestedDelegate TransactionCancelRequested
        {
            add
            {
                TransactionCancelRequestedDelegate previousDelegates,
                    currentDelegates = this.transactionCancelRequested;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionCancelRequestedDelegate newDelegates =
                        (TransactionCancelRequestedDelegate)Delegate.Combine(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionCancelRequestedDelegate>(
                        ref this.transactionCancelRequested, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
            remove
            {
                TransactionCancelRequestedDelegate previousDelegates,
                    currentDelegates = this.transactionCancelRequested;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionCancelRequestedDelegate newDelegates =
                        (TransactionCancelRequestedDelegate)Delegate.Remove(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionCancelRequestedDelegate>(
                        ref this.transactionCancelRequested, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
        }

        /// <summary>
        /// Reports a single transaction's cancel request. The batch State stays as it is until one
        /// of the batch-level Fire methods runs.
        /// </summary>
        protected void FireTransactionCancelRequested(Transaction transaction)
        {
            TransactionCancelRequestedDelegate listener = this.transactionCancelRequested;
            if (listener != null)
            {
                if (this.EventsDispatcher != null)
                {
                    this.EventsDispatcher.Invoke(listener, transaction);
                }
                else
                {
                    listener(transaction);
                }
            }
        }

        /// <summary>
        /// Uses the same compare-and-swap subscription, applied to transactionCancelled.
        /// </summary>
        public event TransactionCancelledDelegate TransactionCancelled
        {
            add
            {
                TransactionCancelledDelegate previousDelegates,
                    currentDelegates = this.transactionCancelled;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionCancelledDelegate newDelegates =
                        (TransactionCancelledDelegate)Delegate.Combine(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionCancelledDelegate>(
                        ref this.transactionCancelled, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
            remove
            {
                TransactionCancelledDelegate previousDelegates,
                    currentDelegates = this.transactionCancelled;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionCancelledDelegate newDelegates =
                        (TransactionCancelledDelegate)Delegate.Remove(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionCancelledDelegate>(
                        ref this.transactionCancelled, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
        }
        /// <summary>
        /// A single transaction being cancelled does not mark the batch cancelled. Only Cancel or a
        /// subclass call to FireTransactionBatchCancelled does that.
        /// </summary>
        protected void FireTransactionCancelled(Transaction transaction)
        {
            TransactionCancelledDelegate listener = this.transactionCancelled;
            if (listener != null)
            {
                if (this.EventsDispatcher != null)
                {
                    this.EventsDispatcher.Invoke(listener, transaction);
                }
                else
                {
                    listener(transaction);
                }
            }
        }

        /// <summary>
        /// Uses the same compare-and-swap subscription, applied to transactionProgress.
        /// </summary>
        public event TransactionProgressDelegate TransactionProgress
        {
            add
            {
                TransactionProgressDelegate previousDelegates,
                    currentDelegates = this.transactionProgress;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionProgressDelegate newDelegates =
                        (TransactionProgressDelegate)Delegate.Combine(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionProgressDelegate>(
                        ref this.transactionProgress, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
            remove
            {
                TransactionProgressDelegate previousDelegates,
                    currentDelegates = this.transactionProgress;
                do
                {
                    previousDelegates = currentDelegates;
                    TransactionProgressDelegate newDelegates =
                        (TransactionProgressDelegate)Delegate.Remove(previousDelegates, value);
                    currentDelegates = System.Threading.Interlocked.CompareExchange<TransactionProgressDelegate>(
                        ref this.transactionProgress, newDelegates, previousDelegates);
                } while (currentDelegates != previousDelegates);
            }
        }

        /// <summary>
        /// Value and total reach handlers exactly as given. For example, value 512 and total 2048
        /// arrive as 512 and 2048, and any fraction is left for the handler to compute.
        /// </summary>
        protected void FireTransactionProgress(Transaction transaction, Int64 value, Int64 total)
        {
            TransactionProgressDelegate listener = this.transactionProgress;
            if (listener != null)
            {
                if (this.EventsDispatcher != null)
                {
                    this.EventsDispatcher.Invoke(listener, transaction, value, total);
                }
                else
                {
                    listener(transaction, value, total);
                }
            }
        }
    }
}
