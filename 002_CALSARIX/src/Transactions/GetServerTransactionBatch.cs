/*
 * Groups incoming GetServerTransactions that fetch the files listed in an AccessResponse's content
 * entries. The batch keeps a set of locations still outstanding and a list of local files
 * received. A listener attached in AddTransaction removes each transaction's FileName from the set
 * when it finishes, is cancelled or fails. FireTransactionBatchFinished is called once that set is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALSARIX.Devices;
using CALSARIX.Security;

namespace CALSARIX.Transactions {
	public class GetServerTransactionBatch : IncomingTransactionBatch {
		private HashSet<string> remainingFileNames = new HashSet<string>();
		private List<string> receivedFiles = new List<string>();

		public GetServerTransactionBatch(LocalDevice localDevice, Device device, AccessResponse accessResponse) :
			base("getFile:" + localDevice.Id + ":" + device.Id + ":" + Guid.NewGuid().ToString(), localDevice, device) {
			this.AccessResponse = accessResponse;
			// ContentEntries must not be null here. Entries that share a Location collapse into
			// one set member.
			AccessRequest.ContentEntry[] contentEntries = accessResponse.ContentEntries;
			foreach (AccessRequest.ContentEntry ce in contentEntries) {
				remainingFileNames.Add(ce.Location);
			}
			// Replaces the id built for the base constructor with the decimal text of the
			// AccessResponse hash code.
			this.Id = accessResponse.GetHashCode() + "";
		}

		public AccessResponse AccessResponse { get; private set; }

		/// <summary>
		/// Returns a copy, so callers cannot change the batch's list.
		/// </summary>
		public string[] ReceivedFiles {
			get {
				return receivedFiles.ToArray();
			}
		}

		/// <summary>
		/// Matching works only because a transaction's FileName equals an entry's Location, which
		/// is what empties the set.
		/// </summary>
		private void UpdateFinishedList(GetServerTransaction getServerTransaction) {
			this.remainingFileNames.Remove(getServerTransaction.FileName);
			this.receivedFiles.Add(getServerTransaction.LocalFile);
		}

		private bool IsAllReceived() {
			return remainingFileNames.Count == 0;
		}

		public override void AddTransaction(Transaction transaction) {
			base.AddTransaction(transaction);
			// The cast assumes a GetServerTransaction, the only kind AcceptTransaction admits.
			transaction.AddListener(new TransactionListener(this, (GetServerTransaction) transaction));
		}

		protected override bool AcceptTransaction(Transaction transaction) {
			return transaction is GetServerTransaction;
		}

		protected override void DoCancel() {
		}

		private class TransactionListener : ITransactionListener {
			private GetServerTransactionBatch transactionBatch;
			private GetServerTransaction transaction;

			internal TransactionListener(GetServerTransactionBatch transactionBatch, GetServerTransaction transaction) {
				this.transactionBatch = transactionBatch;
				this.transaction = transaction;
			}

			public void Started(Transaction transaction) {
			}

			public void Message(Transaction transaction, string message) {
			}

			public void Finished(Transaction transaction, object result) {
				// The listener uses the transaction it was built with, not the parameter. The
				// finished event fires when the last outstanding name is removed.
				transactionBatch.UpdateFinishedList(this.transaction);
				if (transactionBatch.IsAllReceived()) {
					this.transactionBatch.FireTransactionBatchFinished();
				}
			}

			public void CancelRequested(Transaction transaction) {
			}

			// a file that ends unreceived ends the batch too if it was the last, as on the sending side;
			// a cancelled batch is not reported finished
			public void Cancelled(Transaction transaction) {
				transactionBatch.remainingFileNames.Remove(this.transaction.FileName);
				if (transactionBatch.IsAllReceived() && transactionBatch.State != TransactionState.Cancelled) {
					this.transactionBatch.FireTransactionBatchFinished();
				}
			}

			public void Error(Transaction transaction, Exception e) {
				// Like Cancelled, a failed file leaves the set without entering ReceivedFiles, so
				// the batch can finish with fewer files than entries.
				transactionBatch.remainingFileNames.Remove(this.transaction.FileName);
				if (transactionBatch.IsAllReceived() && transactionBatch.State != TransactionState.Cancelled) {
					this.transactionBatch.FireTransactionBatchFinished();
				}
			}

			public void Progress(Transaction transaction, long value, long total) {
			}
		}
	}
}
