/*
 * Keeps a registry of transactions and of incoming and outgoing batches, each keyed by id, and
 * runs standalone outgoing transactions and outgoing batches on a shared executor built with a
 * pool size of 1. Long operations go to a separate executor built with a pool size of 2. The
 * internal Handle methods receive lifecycle notifications and raise the public events, through
 * EventsDispatcher when it is set. The started notification is what queues a standalone outgoing
 * transaction. Finished, error, cancel-requested and cancelled notifications drop the transaction
 * from the registry unless RetainTransactionsInList is true. Start must run before anything is
 * queued: StartOutgoingTransaction and LongRunningOp quietly do nothing otherwise, and
 * StartOutgoingTransactionBatch throws.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;

using log4net.Core;
using log4net;

using CALSARIX.Devices;

namespace CALSARIX.Transactions
{
	public class TransactionManager
    {
		public event TransactionAddedDelegate TransactionAdded;
        public event TransactionStartedDelegate TransactionStarted;
		public event TransactionProgressDelegate TransactionProgress;
		public event TransactionFinishedDelegate TransactionFinished;
		public event TransactionErrorDelegate TransactionError;
		public event TransactionCancelRequestedDelegate TransactionCancelRequested;
        public event TransactionCancelledDelegate TransactionCancelled;

		/// <summary>
		/// When set, every event except TransactionAdded is raised with Dispatcher.Invoke, which
		/// blocks the notifying thread until the handlers have run on the dispatcher's thread. When
		/// null, handlers run on the notifying thread.
		/// </summary>
		public Dispatcher EventsDispatcher { get; set; }

		/// <summary>
		/// The registry lock is held while the collection is built, so adds and removes on other
		/// threads cannot change the dictionary during that enumeration. Filtering by device id and
		/// type is left to TransactionCollection.
		/// </summary>
		public TransactionCollection FindDeviceTransactions(String deviceId, Type transactionType) {
			lock(transactions) {
				return new TransactionCollection(transactions.Values, deviceId, transactionType);
			}
		}

		public TransactionCollection GetIncomingTransactions() {
			return FindDeviceTransactions(null, typeof(IncomingTransaction));
		}

		public TransactionCollection GetOutgoingTransactions() {
			return FindDeviceTransactions(null, typeof(OutgoingTransaction));
		}

		public TransactionCollection GetTransactions() {
			return FindDeviceTransactions(null, null);
		}

		/// <summary>
		/// Scans every transaction and compares Id instead of using the dictionary key. It returns
		/// the first match, and returns null for an unknown id; a null id matches nothing.
		/// </summary>
		public Transaction GetTransactionById(String id) {
			lock(transactions) {
				foreach(Transaction t in transactions.Values) {
					if(t.Id != null && t.Id.Equals(id))
						return t;
				}
			}

			return null;
		}

		/// <summary>
		/// The id must be non-empty. An existing entry with the same id is replaced without error,
		/// unlike batches, which reject duplicates. TransactionAdded is raised while the registry
		/// lock is held and on the calling thread, even when EventsDispatcher is set.
		/// </summary>
		public OutgoingTransaction AddOutgoingTransaction(OutgoingTransaction outgoingTransaction) {
			if(outgoingTransaction.Id == null || outgoingTransaction.Id.Length == 0)
				throw new InvalidOperationException("Transaction has no id");

			lock(transactions) {
				outgoingTransaction.TransactionManager = this;
				transactions[outgoingTransaction.Id] = outgoingTransaction;
				
				HandleTransactionAdded(outgoingTransaction);

				return outgoingTransaction;
			}
		}

		public IncomingTransaction AddIncomingTransaction(IncomingTransaction incomingTransaction) {
			if(incomingTransaction.Id == null || incomingTransaction.Id.Length == 0)
				throw new InvalidOperationException("Transaction has no id");

			lock(transactions) {
				incomingTransaction.TransactionManager = this;
				transactions[incomingTransaction.Id] = incomingTransaction;

				HandleTransactionAdded(incomingTransaction);

                return incomingTransaction;
			}
		}

		/// <summary>
		/// Refuses running transactions. Removing an id that is not registered does nothing.
		/// </summary>
		public void RemoveTransaction(Transaction transaction) {
			if(transaction.IsRunning())
				throw new InvalidOperationException("Can't remove running transaction");

			lock(transactions) {
				transactions.Remove(transaction.Id);
			}
		}

		/// <summary>
		/// A second batch with an id already present throws ArgumentException and leaves the first
		/// one in place.
		/// </summary>
		public void AddIncomingTransactionBatch(IncomingTransactionBatch incomingTransactionBatch) {
			if(incomingTransactionBatch.Id == null || incomingTransactionBatch.Id.Length == 0)
				throw new InvalidOperationException("Transaction batch has no id");

			lock(incomingTransactionBatches) {
				if(incomingTransactionBatches.ContainsKey(incomingTransactionBatch.Id))
					throw new ArgumentException("Incoming transaction batch already added. Id " + incomingTransactionBatch.Id);

				incomingTransactionBatch.SetTransactionManager(this);
				incomingTransactionBatches[incomingTransactionBatch.Id] = incomingTransactionBatch;
			}
		}

		/// <summary>
		/// Clears the batch's manager reference and removes it by id, with no check of its state.
		/// </summary>
		public void RemoveIncomingTransactionBatch(IncomingTransactionBatch incomingTransactionBatch) {
			lock(incomingTransactionBatches) {
				incomingTransactionBatch.SetTransactionManager(null);
				incomingTransactionBatches.Remove(incomingTransactionBatch.Id);
			}
		}

		/// <summary>
		/// Returns null for an unknown id. Both lookups sit under one lock, so the entry cannot
		/// vanish between them.
		/// </summary>
		public IncomingTransactionBatch GetIncomingTransactionBatchById(String id) {
			lock(incomingTransactionBatches) {
				if(!incomingTransactionBatches.ContainsKey(id))
					return null;

				return incomingTransactionBatches[id];
			}
		}

		public void AddOutgoingTransactionBatch(OutgoingTransactionBatch outgoingTransactionBatch) {
			if(outgoingTransactionBatch.Id == null || outgoingTransactionBatch.Id.Length == 0)
				throw new InvalidOperationException("Transaction batch has no id");

			lock(outgoingTransactionBatches) {
				if(outgoingTransactionBatches.ContainsKey(outgoingTransactionBatch.Id))
					throw new ArgumentException("Outgoing transaction batch already added. Id " + outgoingTransactionBatch.Id);

				outgoingTransactionBatch.SetTransactionManager(this);
				outgoingTransactionBatches[outgoingTransactionBatch.Id] = outgoingTransactionBatch;
			}
		}

		public void RemoveOutgoingTransactionBatch(OutgoingTransactionBatch outgoingTransactionBatch) {
			// Removal is refused only while the batch is both in the Started state and still
			// holding a queued task. A batch whose task has finished or been cancelled can be
			// removed.
			if (outgoingTransactionBatch.State == TransactionState.Started) {
				lock (startedOutgoingTransactionBatchTasksLock) {
					if (startedOutgoingTransactionBatchTasks.ContainsKey(outgoingTransactionBatch))
						throw new ArgumentException("Can't remove started outgoing transaction batch. Id " + outgoingTransactionBatch.Id);
				}
			}

			lock(outgoingTransactionBatches) {
				outgoingTransactionBatch.SetTransactionManager(this);
				outgoingTransactionBatches.Remove(outgoingTransactionBatch.Id);
			}
		}

		public OutgoingTransactionBatch GetOutgoingTransactionBatchById(String id) {
			lock(outgoingTransactionBatches) {
				if(!outgoingTransactionBatches.ContainsKey(id))
					return null;

				return outgoingTransactionBatches[id];
			}
		}

		public void StopDeviceTransactions(Device device) {
			logger.Debug("StopDeviceTransactions: " + device);

			lock(transactions) {
				// a copy: a transaction ending here leaves the list
				foreach(Transaction t in new List<Transaction>(transactions.Values)) {
					// DeviceRemoved runs on this thread while it holds the registry lock. Monitor
					// locks are re-entrant, so the registry can be changed from inside that call.
					// Changing the dictionary while enumerating it directly would throw, which is
					// why the loop walks a copy.
					if(t.HasDevice(device))
						t.DeviceRemoved(device);
				}
			}
		}

		/// <summary>
		/// When true, finished transactions and batches stay in their maps until they are removed
		/// explicitly.
		/// </summary>
		public Boolean RetainTransactionsInList { get; set; }

		public void Start() {
			// The started flag is read before the lock is taken, so a repeated call only logs a
			// warning.
			if(started) {
				logger.Warn("start: already started");
				return;
			}

			lock(thislock) {
				started = true;
				shutdown = false;
				singleThreadExecutor.Start();
				longRunningExecutor.Start();
			}
		}

		public void Stop() {
			if(!started) {
				logger.Warn("start: already stopped");
				return;
			}

			lock(thislock) {
				// shutdown is set before the executors stop, so StartOutgoingTransaction,
				// StartOutgoingTransactionBatch and LongRunningOp stop accepting work first.
				shutdown = true;

				singleThreadExecutor.Stop();
				longRunningExecutor.Stop();

				started = false;
			}
		}

		private void StartOutgoingTransaction(OutgoingTransaction transaction) {
			if(shutdown || !started)
				return;

			// Members of a batch run as part of the batch's own task, so they are not queued on
			// their own.
			if(transaction.IsInBatch()) {
				logger.Debug("StartTransaction: transaction is in batch");
				return;
			}

			lock (startedOutgoingTransactionTasksLock) {
				// The task map stops the same transaction from being queued twice while its
				// earlier task is still pending or running.
				if (startedOutgoingTransactionTasks.ContainsKey(transaction)) {
					logger.Debug("StartTransaction: transaction " + transaction + " is already in started queue");
					return;
				}

				ThreadPoolExecutor.ActionItem actionItem = singleThreadExecutor.Submit(() => {
					// The finally block drops the task entry and the registry entry whether or not
					// Perform throws.
					try {
						transaction.Perform();
					} finally {
						lock (startedOutgoingTransactionTasksLock) {
							startedOutgoingTransactionTasks.Remove(transaction);
						}

						TransactionExecutionFinished(transaction);
                    }
                });

				// The entry is stored inside the same lock that the task's finally block takes. If
				// the task finishes at once, its removal waits until this insert is done, so no
				// stale entry is left behind.
				startedOutgoingTransactionTasks[transaction] = actionItem;
			}
		}

		/// <summary>
		/// Does nothing for a transaction with no queued task. Removing the entry lets a later
		/// start queue the transaction again.
		/// </summary>
		internal void CancelOutgoingTransaction(OutgoingTransaction transaction) {
			lock (startedOutgoingTransactionTasksLock) {
				if (!startedOutgoingTransactionTasks.ContainsKey(transaction))
					return;

				ThreadPoolExecutor.ActionItem actionItem = startedOutgoingTransactionTasks[transaction];
				actionItem.Cancel();

				startedOutgoingTransactionTasks.Remove(transaction);
			}
		}

		internal void StartOutgoingTransactionBatch(OutgoingTransactionBatch transactionBatch) {
			// Unlike StartOutgoingTransaction, this throws when the manager is not running instead
			// of returning quietly.
			if(shutdown || !started) {
				logger.Error("StartOutgoingTransactionBatch: transaction manager is not started");
				throw new InvalidOperationException("Transaction manager is not started");
			}

			// Put transactions to list first
			foreach(Transaction transaction in transactionBatch.Transactions) {
				// Every member is registered, and TransactionAdded is raised for it, before the
				// batch is queued. This happens even when the duplicate check below then returns.
				// A member that is not an OutgoingTransaction makes the cast throw
				// InvalidCastException.
				AddOutgoingTransaction((OutgoingTransaction)transaction);
			}

			lock (startedOutgoingTransactionBatchTasksLock) {
				if (startedOutgoingTransactionBatchTasks.ContainsKey(transactionBatch)) {
					logger.Debug("StartOutgoingTransactionBatch: transaction batch " + transactionBatch + " is already in started queue");
					return;
				}

				ThreadPoolExecutor.ActionItem actionItem = singleThreadExecutor.Submit(() => {
					try {
						transactionBatch.Perform();
					} finally {
						lock (startedOutgoingTransactionBatchTasksLock) {
							startedOutgoingTransactionBatchTasks.Remove(transactionBatch);
						}

						TransactionBatchExecutionFinished(transactionBatch);
					}
				});

				// Stored under the lock for the same reason as the transaction task map: the
				// task's finally block cannot remove the entry before it exists.
				startedOutgoingTransactionBatchTasks[transactionBatch] = actionItem;
			}
		}

		internal void CancelOutgoingTransactionBatch(OutgoingTransactionBatch transactionBatch) {
			lock (startedOutgoingTransactionBatchTasksLock) {
				if (!startedOutgoingTransactionBatchTasks.ContainsKey(transactionBatch)) {
					logger.Debug("CancelOutgoingTransactionBatch: transaction batch " + transactionBatch + " is not in queue");
					return;
				}

				ThreadPoolExecutor.ActionItem actionItem = startedOutgoingTransactionBatchTasks[transactionBatch];
				actionItem.Cancel();

				startedOutgoingTransactionBatchTasks.Remove(transactionBatch);
			}
		}

		/// <summary>
		/// Can run more than once for one transaction, from a Handle method and from the task's
		/// finally block. Removing an id that is already gone does nothing.
		/// </summary>
		private void TransactionExecutionFinished(Transaction transaction) {
			if(RetainTransactionsInList)
				return;

			// Remove transaction from the list
			lock(transactions) {
				transactions.Remove(transaction.Id);
			}
		}

		internal void TransactionBatchExecutionFinished(TransactionBatch transactionBatch) {
			if(RetainTransactionsInList)
				return;

			// Only the map matching the batch's type is touched; a batch of any other type is left
			// as it is.
			if(transactionBatch is IncomingTransactionBatch)
				lock(incomingTransactionBatches) {
					incomingTransactionBatches.Remove(transactionBatch.Id);
				}
			else if(transactionBatch is OutgoingTransactionBatch)
				lock(outgoingTransactionBatches) {
					outgoingTransactionBatches.Remove(transactionBatch.Id);
				}
		}

		/// <summary>
		/// Always raised on the calling thread, never through EventsDispatcher.
		/// </summary>
		internal void HandleTransactionAdded(Transaction transaction) {
			if(TransactionAdded != null)
				TransactionAdded(transaction);
		}

		internal void HandleTransactionStarted(Transaction transaction) {
			// The transaction is queued before the event is raised. Incoming transactions and
			// batch members only raise the event.
			if(transaction is OutgoingTransaction && !transaction.IsInBatch())
				StartOutgoingTransaction((OutgoingTransaction)transaction);

			if(TransactionStarted != null) {
				if(EventsDispatcher != null) {
					// The delegate's arguments are passed as an object array that matches the
					// delegate's parameters.
					EventsDispatcher.Invoke(TransactionStarted, new Object[] { transaction });
                    }
				else
					TransactionStarted(transaction);
                }
            }

		internal void HandleTransactionProgress(Transaction transaction, Int64 value, Int64 total) {
			if(TransactionProgress != null) {
				if(EventsDispatcher != null) {
					EventsDispatcher.Invoke(TransactionProgress, new Object[] { transaction, value, total });
				}
				else
					TransactionProgress(transaction, value, total);
            }
        }

		/// <summary>
		/// TransactionFinished is raised before the transaction is removed from the registry, so
		/// handlers can still find it by id.
		/// </summary>
		internal void HandleTransactionFinished(Transaction transaction, Object result) {
			if(TransactionFinished != null) {
				if(EventsDispatcher != null) {
					EventsDispatcher.Invoke(TransactionFinished, new Object[] { transaction, result });
				}
				else
					TransactionFinished(transaction, result);
            }

			TransactionExecutionFinished(transaction);
        }

		internal void HandleTransactionError(Transaction transaction, Exception thr) {
			if(TransactionError != null) {
				if(EventsDispatcher != null) {
					EventsDispatcher.Invoke(TransactionError, new Object[] { transaction, thr });
				}
				else
					TransactionError(transaction, thr);
            }

			TransactionExecutionFinished(transaction);
        }

		internal void HandleTransactionCancelRequested(Transaction transaction) {
			if(TransactionCancelRequested != null) {
				if(EventsDispatcher != null) {
					EventsDispatcher.Invoke(TransactionCancelRequested, new Object[] { transaction });
				}
				else
					TransactionCancelRequested(transaction);
			}

			// The transaction leaves the registry as soon as cancellation is requested. The later
			// cancelled notification removes it again, which does nothing.
			TransactionExecutionFinished(transaction);
		}

		internal void HandleTransactionCancelled(Transaction transaction) {
			if(TransactionCancelled != null) {
				if(EventsDispatcher != null) {
					EventsDispatcher.Invoke(TransactionCancelled, new Object[] { transaction });
				}
				else
					TransactionCancelled(transaction);
			}

			TransactionExecutionFinished(transaction);
		}

		/// <summary>
		/// Execute a long running operation in the background.
		/// </summary>
		public void LongRunningOp(Action action) {
			// The action is dropped with no error when the manager is not running.
			if(shutdown || !started)
				return;

			// Runs on its own executor, so long operations do not hold up the executor that runs
			// outgoing transactions.
			longRunningExecutor.Submit(action);
		}

		#region Private members

		/// <summary>
		/// Read without a lock in several methods, so a start or stop on another thread may not be
		/// seen at once.
		/// </summary>
		private Boolean started;
		private Boolean shutdown;
		/// <summary>
		/// Maps each queued standalone outgoing transaction to its executor item. An entry lives
		/// from submission until the task's finally block or a cancel.
		/// </summary>
		private Dictionary<OutgoingTransaction, ThreadPoolExecutor.ActionItem> startedOutgoingTransactionTasks = new Dictionary<OutgoingTransaction, ThreadPoolExecutor.ActionItem>();
		private Dictionary<OutgoingTransactionBatch, ThreadPoolExecutor.ActionItem> startedOutgoingTransactionBatchTasks = new Dictionary<OutgoingTransactionBatch, ThreadPoolExecutor.ActionItem>();
		private Object startedOutgoingTransactionTasksLock = new Object();
		private Object startedOutgoingTransactionBatchTasksLock = new Object();
		/// <summary>
		/// Keyed by transaction Id, with incoming and outgoing transactions stored together.
		/// </summary>
		private Dictionary<String, Transaction> transactions = new Dictionary<String, Transaction>();
		private Dictionary<String, IncomingTransactionBatch> incomingTransactionBatches = new Dictionary<String, IncomingTransactionBatch>();
		private Dictionary<String, OutgoingTransactionBatch> outgoingTransactionBatches = new Dictionary<String, OutgoingTransactionBatch>();
		private Object thislock = new Object();
		/// <summary>
		/// Built with a pool size of 1 and shared by standalone outgoing transactions and outgoing
		/// batches.
		/// </summary>
		private ThreadPoolExecutor singleThreadExecutor = new ThreadPoolExecutor(1);
		private ThreadPoolExecutor longRunningExecutor = new ThreadPoolExecutor(2);
		private static readonly ILog logger = LogManager.GetLogger("TransactionManager");

		#endregion
	}
}
