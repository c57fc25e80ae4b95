/*
 * Shows a progress balloon for one incoming transaction and closes itself when the transaction
 * finishes, fails or is cancelled. The constructor gives the transaction this control's Dispatcher
 * and subscribes four handlers. On each progress report the handler updates the bar and the
 * percent, size and speed labels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CALSARIX.Transactions;

namespace BRINONOR.Controls
{
    /// <summary>
    /// Interaction logic for IncomingObjectProgressBaloonControl.xaml
    /// </summary>
    public partial class IncomingObjectProgressBaloonControl : UserControl
    {
        private IncomingTransaction transaction;

        public IncomingObjectProgressBaloonControl(IncomingTransaction transaction)
        {
            InitializeComponent();

            this.transaction = transaction;

            // Set before subscribing, so the transaction has the dispatcher of the thread that
            // owns these controls, which the handlers write to directly.
            transaction.EventsDispatcher = Dispatcher;

            transaction.TransactionProgress += new TransactionProgressDelegate(transaction_TransactionProgress);
            transaction.TransactionFinished += new TransactionFinishedDelegate(transaction_TransactionFinished);
            transaction.TransactionError += new TransactionErrorDelegate(transaction_TransactionError);
            transaction.TransactionCancelled += new TransactionCancelledDelegate(transaction_TransactionCancelled);

            // Cancel starts hidden, so its click handler runs only if something shows the button.
            buttonCancel.Visibility = System.Windows.Visibility.Hidden;
        }

        private void transaction_TransactionCancelled(Transaction Transaction)
        {
            NotificationHelper.Get().CloseUserNotify(this);
        }

        private void transaction_TransactionError(Transaction Transaction, Exception thr)
        {
            NotificationHelper.Get().CloseUserNotify(this);
        }

        private void transaction_TransactionFinished(Transaction Transaction, object result)
        {
            NotificationHelper.Get().CloseUserNotify(this);
        }

        private void transaction_TransactionProgress(Transaction transaction, long done, long total)
        {
            progress.Maximum = total;
            progress.Value = done;

            // A zero total counts as complete, which avoids dividing by zero; e.g. done 512 of
            // total 2048 gives 25, shown as "25%".
            double percent = total == 0 ? 100 : 100.0 * done / total;
            labelPercent.Content = "" + Math.Round(percent) + "%";
            // The size text is left-padded with spaces to at least 19 characters.
            labelSize.Content = SizeUtils.AddSpaces(SizeUtils.PrintSize(done, total), 19);
            labelSpeed.Content = Utils.PrintSpeed(transaction.Speed, 2);
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            transaction.Cancel();
        }
    }
}
