/*
 * Runs a group of outgoing transactions as one batch around subclass hooks. Start hands the batch
 * to its transaction manager, which must already be set. Perform runs PreAction, then each
 * transaction's PerformInBatch in order, then PostAction, firing batch events along the way. A
 * PreAction failure is reported to every transaction and ends the batch. A transaction failure
 * ends it only when StopAllOnError is set and the failure is not a thread interruption. Cancelling
 * fires the cancelled event, cancels every transaction and notifies the manager.
 */
using System;
using System.Threading;
using log4net;

namespace CALSARIX.Transactions
{
	/// <summary>
	/// Outgoing transaction batch is for grouping multiple outgoing transactions.
	/// 
	/// Use Start() to open a session, authenticate, and perform the transactions, 
	/// and to close the session afterwards.
	/// 
	/// </summary>
	public abstract class OutgoingTransactionBatch : TransactionBatch
	{
		private static readonly ILog logger = LogManager.GetLogger("OutgoingTransactionBatch");

		public bool StopAllOnError { get; set; }

		public OutgoingTransactionBatch(String id, CALSARIX.Devices.LocalDevice localDevice, CALSARIX.Devices.Device device) :
				base(id, localDevice)
		{
			Device = device;
		}

		public CALSARIX.Devices.Device Device { get; private set; }

		protected abstract void PreAction();

		protected abstract void PostAction();

		protected abstract void Error(Exception e);

		public void Start()
		{
			var manager = TransactionManager;
			if (manager == null)
			{
				throw new InvalidOperationException("Outgoing transaction batch is not added to transaction manager");
			}
			manager.StartOutgoingTransactionBatch(this);
		}

		/// <summary>
		/// Cancel all transactions and disconnect
		/// </summary>
		protected override void DoCancel()
		{
			var manager = TransactionManager;
			if (manager == null)
			{
				throw new InvalidOperationException("Outgoing transaction batch is not added to transaction manager");
			}
			FireTransactionBatchCancelled();
			foreach (Transaction t in Transactions)
			{
				t.Cancel();
			}
			manager.CancelOutgoingTransactionBatch(this);
		}

		/// <summary>
		/// Start performing transactions
		/// 
		/// Should be called from a separate thread.
		/// </summary>
		internal void Perform()
		{
			FireTransactionBatchStarted();
			try
			{
				logger.Debug("Perform: PreAction");
				PreAction();
			}
			catch (Exception e)
			{
				foreach (Transaction t in Transactions)
				{
					t.FireError(e);
				}
				logger.Debug("Perform: exception in PreAction", e);
				Error(e);
				FireTransactionBatchError(e);
				return;
			}
			foreach (Transaction t in Transactions)
			{
				// Each item is cast to OutgoingTransaction; an item of another type throws
				// InvalidCastException, which is caught below like any other failure.
				try
				{
					((OutgoingTransaction) t).PerformInBatch();
				}
				catch (Exception e)
				{
					// With StopAllOnError false the failure is swallowed and the loop moves to the
					// next transaction. A ThreadInterruptedException never stops the batch through
					// this branch.
					if (StopAllOnError && !(e is ThreadInterruptedException))
					{
						Error(e);
						FireTransactionBatchError(e);
						return;
					}
				}
			}
			try
			{
				logger.Debug("Perform: postAction");
				PostAction();
			}
			catch (Exception e)
			{
				// Unlike a PreAction failure, a PostAction failure does not return, so the
				// finished event below can still fire after the error event.
				logger.Debug("Perform: exception in postAction", e);
				FireTransactionBatchError(e);
				Error(e);
			}
			// A batch whose state is Cancelled skips the finished event, even though PostAction
			// has already run.
			if (State != TransactionState.Cancelled)
				FireTransactionBatchFinished();
		}
	}
}
