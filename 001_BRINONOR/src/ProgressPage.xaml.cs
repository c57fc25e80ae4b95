/*
 * Shows the local device's outgoing file puts and lets the user cancel all of them. The
 * constructor reads the transactions held by the CALSARIX transaction manager at that moment. It
 * keeps only the PutClientTransaction entries, in an observable list bound to listTasks, and the
 * cancel button walks that same list.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CALSARIX;
using CALSARIX.Transactions;

namespace BRINONOR {
    /// <summary>
    /// Interaction logic for ProgressPage.xaml
    /// </summary>
    public partial class ProgressPage : Page {
        #region Constructors

        public ProgressPage() {
            InitializeComponent();

            TransactionManager transactionManager =
                    CALSARIXObjects.Get().LocalDevice.TransactionManager;

            TransactionCollection transactions =
                    transactionManager.GetTransactions();

            // Filled once here, so transactions queued after the page is built don't appear in
            // this list.
            Transactions = new ObservableCollection<Transaction>();
            foreach (Transaction transaction in transactions) {
                if (transaction is PutClientTransaction) {
                    Transactions.Add(transaction);
                }
            }
            this.listTasks.ItemsSource = Transactions;
        }
        #endregion

        #region Public Proerties

        public ObservableCollection<Transaction> Transactions { get; private set; }

        #endregion

        #region Private Events

        /// <summary>
        /// Cancels only the transactions that were in the list when the page was built.
        /// </summary>
        private void buttonCancelAll_Click(object sender, RoutedEventArgs e) {
            // the last first, as TransactionBatch.Cancel does, so that no waiting one starts meanwhile
            foreach (Transaction transaction in Transactions.Reverse()) {
                transaction.Cancel();
            }
        }

        #endregion

    }
}
