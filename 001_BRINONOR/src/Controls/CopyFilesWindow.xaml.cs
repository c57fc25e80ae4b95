/*
 * Shows a progress window for one outgoing transaction batch. The constructor wires the batch's
 * events to handlers on this window and then starts the batch. Progress handlers update the bar
 * and labels. The end events either close the window or switch it to a finished state with Show
 * and Close buttons. The batch is kept in a field so that Cancel and Show can reach it, and the
 * batch-level error and cancel paths also remove it from the local device's transaction manager.
 */
using BRINONOR.I18N;
using CALSARIX.Transactions;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace BRINONOR.Controls {
	/// <summary>
	/// Interaction logic for CopyFilesWindow.xaml
	/// </summary>
	public partial class CopyFilesWindow : Window {

		private OutgoingTransactionBatch transactionBatch;

		/// <summary>
		/// Owner is set before InitializeComponent. Every handler is attached before Start so that
		/// no event raised as the batch starts is missed, and the batch is given this window's
		/// Dispatcher as its events dispatcher.
		/// </summary>
		public CopyFilesWindow(OutgoingTransactionBatch transactionBatch) {
			this.Owner = MainWindow.Get();
			InitializeComponent();
			Title = BMEXI18N.copying;

			this.transactionBatch = transactionBatch;

			transactionBatch.EventsDispatcher = Dispatcher;
			transactionBatch.TransactionError += transactionBatch_TransactionError;
			transactionBatch.TransactionBatchStarted += transactionBatch_TransactionBatchStarted;
			transactionBatch.TransactionBatchError += transactionBatch_TransactionBatchError;
			transactionBatch.TransactionBatchFinished += transactionBatch_TransactionBatchFinished;
			transactionBatch.TransactionBatchCancelled += transactionBatch_TransactionBatchCancelled;
			transactionBatch.TransactionStarted += transactionBatch_TransactionStarted;
			transactionBatch.TransactionProgress += transactionBatch_TransactionProgress;

			transactionBatch.Start();
		}

		private void transactionBatch_TransactionBatchStarted() {
			this.progress.Visibility = Visibility.Visible;
		}

		private void transactionBatch_TransactionProgress(Transaction Transaction, long done, long total) {
			this.progress.Value = Utils.ProgressLongToInt(done, total);
			this.progress.Maximum = Utils.ProgressLongToInt(total, total);

			// A zero total counts as complete, which avoids dividing by zero; for example, done
			// 512 of total 2048 gives 25, shown as "25%".
			double percent = total == 0 ? 100 : 100.0 * done/total;
			labelPercent.Content = "" + Math.Round(percent) + "%";
			labelSize.Content = SizeUtils.AddSpaces(SizeUtils.PrintSize(done, total), 19);
			labelSpeed.Content = Utils.PrintSpeed(Transaction.Speed, 2);
		}

		private void transactionBatch_TransactionStarted(Transaction Transaction) {
			this.textDetails.Text = Transaction.ObjectName;
		}

		private void transactionBatch_TransactionBatchError(Exception e) {
			MessageWindow.ShowError(MainWindow.Get(), BMEXI18N.error, Errors.GetErrorString(e));
			this.Close();
			// Removal from the transaction manager happens here and in the cancel handler, but not
			// in the per-transaction error handler below.
			CALSARIXObjects.Get().LocalDevice.TransactionManager.RemoveOutgoingTransactionBatch(this.transactionBatch);
		}

		private void transactionBatch_TransactionBatchCancelled() {
			this.Close();
			CALSARIXObjects.Get().LocalDevice.TransactionManager.RemoveOutgoingTransactionBatch(this.transactionBatch);
		}

		/// <summary>
		/// Switches the window to its finished state: the bar is hidden, Cancel and the three
		/// labels collapse, Show and Close appear, and the details line shows the saved message.
		/// </summary>
		private void transactionBatch_TransactionBatchFinished() {
			this.progress.Visibility = Visibility.Hidden;
			this.buttonCancel.Visibility = Visibility.Collapsed;
			this.buttonShow.Visibility = Visibility.Visible;
			this.buttonClose.Visibility = Visibility.Visible;
			this.labelPercent.Visibility = Visibility.Collapsed;
			this.labelSize.Visibility = Visibility.Collapsed;
			this.labelSpeed.Visibility = Visibility.Collapsed;
			this.textDetails.Text = BMEXI18N.files_are_saved;
		}

		private void transactionBatch_TransactionError(Transaction Transaction, Exception thr) {
			MessageWindow.ShowError(MainWindow.Get(), BMEXI18N.error, Errors.GetErrorString(thr));
			this.Close();
		}

		private void labelTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			DragMove();
		}

		private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
			bool newVisible = (bool)e.NewValue;
			bool oldVisible = (bool)e.OldValue;
			if (newVisible == oldVisible) {
				return;
			}
			DoubleAnimation anim = new DoubleAnimation();
			// Opacity is animated between 0 and 100 over two seconds, and AccelerationRatio 1
			// makes the change speed up for the whole duration; the early return above means this
			// runs only on a real change of visibility.
			anim.Duration = new Duration(new TimeSpan(0, 0, 0, 2));
			anim.AccelerationRatio = 1;
			if (newVisible) {
				anim.From = 0;
				anim.To = 100;
			} else {
				anim.From = 100;
				anim.To = 0;
			}
			this.BeginAnimation(Window.OpacityProperty, anim);
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e) {
			// The window is not closed here; it closes when the batch raises its cancelled event.
			this.transactionBatch.Cancel();
		}

		private void buttonShow_Click(object sender, RoutedEventArgs e) {
			// Only the first transaction's object is opened, so the batch must hold at least one
			// transaction.
			string path = this.transactionBatch.Transactions[0].ObjectName;
			Utils.ShowFile(path);
			Close();
		}

		private void buttonClose_Click(object sender, RoutedEventArgs e) {
			Close();
		}
	}
}
