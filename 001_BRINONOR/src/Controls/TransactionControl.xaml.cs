/*
 * Shows a single transfer with its name, file size, a progress bar, a state message and a cancel
 * button. Setting the Transaction dependency property triggers UpdateTransaction. That method
 * subscribes to the transaction's started, progress, finished, error and cancelled events through
 * this control's dispatcher. Each of those events re-renders through UpdateState, except progress,
 * which only moves the bar.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CALSARIX.Transactions;
using System.IO;
using BRINONOR.I18N;

namespace BRINONOR.Controls
{
    /// <summary>
    /// Interaction logic for TransactionControl.xaml
    /// </summary>
    public partial class TransactionControl : UserControl
    {
        /// <summary>
        /// Registered with TransactionChanged as its change callback, so binding or assigning
        /// Transaction is what starts the event wiring.
        /// </summary>
        private static readonly DependencyProperty transactionProperty =
            DependencyProperty.Register("Transaction", typeof(Transaction), typeof(TransactionControl),
                                        new PropertyMetadata(TransactionChanged));

        //
        // Constructor
        //
        public TransactionControl()
        {
            InitializeComponent();
            // The labels stay empty until a transaction is set.
            labelSize.Content = "";
            labelMessage.Content = "";
        }

        private static void TransactionChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TransactionControl me = o as TransactionControl;
            me.UpdateTransaction((Transaction)e.NewValue);
        }

        /// <summary>
        /// A null value changes nothing on screen.
        /// </summary>
        private void UpdateTransaction(Transaction transaction)
        {
            if (transaction == null)
            {
                return;
            }
           
            marqueName.Text = transaction.ObjectName;
            try
            {
                // The size is read from a file at the path ObjectName. If that path is not a
                // readable file, the exception is swallowed and the size label keeps its earlier
                // content.
                labelSize.Content = SizeUtils.PrintSize( new FileInfo(transaction.ObjectName).Length);
            }
            catch (Exception)
            {
            }

            // The transaction's events are raised through this dispatcher, so the handlers below
            // can touch the controls.
            transaction.EventsDispatcher = this.Dispatcher;
            transaction.TransactionStarted +=
                new TransactionStartedDelegate(Transaction_TransactionStarted);
            transaction.TransactionProgress += 
                new TransactionProgressDelegate(Transaction_TransactionProgress);
            transaction.TransactionFinished +=
                new TransactionFinishedDelegate(Transaction_TransactionFinished);
            transaction.TransactionError +=
                new TransactionErrorDelegate(Transaction_TransactionError);
            transaction.TransactionCancelled +=
                new TransactionCancelledDelegate(Transaction_TransactionCancelled);

            // The current state is shown at once, so a transaction that has already started or
            // finished displays correctly before any event arrives.
            UpdateState(transaction);
        }


        public Transaction Transaction
        {
            get
            {
                return (Transaction)GetValue(transactionProperty);
            }
            set
            {
                SetValue(transactionProperty, value);
            }
        }

        private void Transaction_TransactionCancelled(Transaction transaction)
        {
            UpdateState(transaction);
        }

        private void Transaction_TransactionError(Transaction transaction, Exception thr)
        {
            UpdateState(transaction);
        }

        private void Transaction_TransactionFinished(Transaction transaction, object result)
        {
            UpdateState(transaction);
        }

        private void Transaction_TransactionProgress(Transaction transaction, long done, long total)
        {
            // The value and the maximum both go through Utils.ProgressLongToInt with the same
            // total, so both share one scale.
            progress.Value = Utils.ProgressLongToInt(done, total);
            progress.Maximum = Utils.ProgressLongToInt(total, total);
        }

        private void Transaction_TransactionStarted(Transaction transaction)
        {
            UpdateState(transaction);
        }

        /// <summary>
        /// A message view hides the progress bar, keeps the button's space but hides it, and shows
        /// the label.
        /// </summary>
        private void ShowMessage(String message)
        {
            progress.Visibility = Visibility.Collapsed;
            labelMessage.Visibility = Visibility.Visible;
            button.Visibility = Visibility.Hidden;

            labelMessage.Content = message;
        }

        /// <summary>
        /// Maps each TransactionState to a view. Started shows the progress bar and cancel button,
        /// and every other listed state shows a localized message instead.
        /// </summary>
        private void UpdateState(Transaction transaction)
        {
            switch (transaction.State)
            {
                case TransactionState.Cancelled:
                    ShowMessage(BMEXI18N.cancelled);
                    break;

                case TransactionState.Error:
                    // The error text includes transaction.Exception.Message.
                    ShowMessage(BMEXI18N.error+": "+transaction.Exception.Message);
                    break;

                case TransactionState.Finished:
                    ShowMessage(BMEXI18N.finished);
                    break;

                case TransactionState.NotStarted:
                    ShowMessage(BMEXI18N.waiting);
                    break;

                case TransactionState.Started: {
                    progress.Visibility = Visibility.Visible;
                    labelMessage.Visibility = Visibility.Collapsed;
                    button.Visibility = Visibility.Visible;
                }
                break;
            }
        }

        /// <summary>
        /// Cancels whatever transaction is bound right now.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            Transaction.Cancel();
        }

    }
}
