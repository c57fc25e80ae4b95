/*
 * Defines transaction lifecycle states, plus the delegates and internal listener interface that
 * report a transaction's progress, messages, results, errors and cancellation. Per-transaction
 * delegates carry the Transaction, while batch delegates carry nothing or only the Exception.
 */
using System;


namespace CALSARIX.Transactions {

	/// <summary>
	/// The declared order is not the lifecycle order: Cancelled has value 2 and CancelRequested has
	/// 3, so states should not be compared numerically.
	/// </summary>
	public enum TransactionState {
		NotStarted,
		Started,
		Cancelled,
		CancelRequested,
		Finished,
		Error
	};

	// Transfer observing
	public delegate void TransactionAddedDelegate(Transaction transaction);
	public delegate void TransactionStartedDelegate(Transaction transaction);
	public delegate void TransactionMessageDelegate(Transaction transaction, string message);
	public delegate void TransactionFinishedDelegate(Transaction transaction, object result);
	public delegate void TransactionErrorDelegate(Transaction transaction, Exception e);
	public delegate void TransactionProgressDelegate(Transaction transaction, long done, long total);
	public delegate void TransactionBatchStartedDelegate();
	public delegate void TransactionBatchFinishedDelegate();
	public delegate void TransactionBatchErrorDelegate(Exception e);
	public delegate void TransactionCancelledDelegate(Transaction transaction);
	public delegate void TransactionBatchCancelledDelegate();
	public delegate void TransactionCancelRequestedDelegate(Transaction transaction);
	public delegate void TransactionBatchCancelRequestedDelegate();

	/// <summary>
	/// Internal, so it can only be implemented inside this assembly; it mirrors the per-transaction
	/// delegates except TransactionAddedDelegate.
	/// </summary>
	internal interface ITransactionListener {
		void Started(Transaction transaction);
		void Message(Transaction transaction, string message);
		void Finished(Transaction transaction, object result);
		void CancelRequested(Transaction transaction);
		void Cancelled(Transaction transaction);
		void Error(Transaction transaction, Exception e);
		void Progress(Transaction transaction, long value, long total);
	}
}
