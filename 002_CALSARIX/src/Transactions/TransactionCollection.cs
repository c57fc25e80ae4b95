/*
 * A read-only, filtered snapshot of transactions. The constructor copies in those that match an
 * optional device id and an optional type. Enumeration, indexing and lookup all work only on that
 * copy.
 */
using System;
using System.Collections.Generic;

namespace CALSARIX.Transactions
{
    public class TransactionCollection : IEnumerable<Transaction>
    {
        private List<Transaction> transactions;
        private String deviceId;
        private Type transactionType;

        public TransactionCollection(IEnumerable<Transaction> transactions, String deviceId, Type transactionType)
        {
            this.transactions = new List<Transaction>();
            this.deviceId = deviceId;
            this.transactionType = transactionType;
            foreach (Transaction transaction in transactions)
            {
                // Filtering happens once, here, so changes to the source sequence afterwards are
                // not reflected.
                if (AcceptTransaction(transaction)) this.transactions.Add(transaction);
            }
        }

        private bool AcceptTransaction(Transaction transaction)
        {
            // A null filter accepts everything, so with both filters null every transaction is
            // copied.
            if (deviceId != null && !transaction.HasDevice(deviceId)) return false;
            // IsInstanceOfType also accepts subclasses and implementers of transactionType.
            if (transactionType != null && !transactionType.IsInstanceOfType(transaction)) return false;
            return true;
        }

        public bool HasTransaction(Transaction transaction)
        {
            foreach (Transaction _transaction in transactions)
            {
                // Items are compared with ==, so unless Transaction overloads that operator, only
                // the same instance matches, not an equal copy.
                if (_transaction == transaction) return true;
            }
            return false;
        }

        public int Count
        {
            get { return transactions.Count; }
        }

        public Transaction this[int position]
        {
            get { return transactions[position]; }
        }

        #region IEnumerable<Transaction> Members

        public IEnumerator<Transaction> GetEnumerator()
        {
            return transactions.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return transactions.GetEnumerator();
        }

        #endregion

    }
}
