/*
 * Shows a borderless dialog that pairs the local device with the given device through an
 * asynchronous PairTransaction started in the constructor. The window follows the transaction's
 * events: a PeerAcknowledged message reveals the password box, OK passes the password to the
 * transaction, and a finish or an error closes the window, with errors reported first. Cancel
 * cancels the transaction before closing.
 */
using System;
using System.Windows;
using System.Windows.Input;
using BRINONOR.I18N;
using CALSARIX;
using CALSARIX.Devices;
using CALSARIX.Transactions;

namespace BRINONOR.Controls
{
	/// <summary>
	/// Interaction logic for PairingInitiatorWindow.xaml
	/// </summary>
	public partial class PairingInitiatorWindow : Window
	{
		private PairTransaction pairTransaction;

		public PairingInitiatorWindow(Device device)
		{
			InitializeComponent();
			Owner = MainWindow.Get();
			string s = BMEXI18N.pairing_with;
			s = s.Replace("%device%", device.Name);
			labelMessage.Content = s;
			imageDevice.Source = DevicePresentation.GetTypeIcon(device.DeviceInfo.DeviceType);

			// The handlers and the window's Dispatcher are attached before Start, so the
			// transaction is fully wired when it begins.
			pairTransaction = CALSARIXObjects.Get().LocalDevice.PairWithAsync(device);
			pairTransaction.TransactionError += pairTransaction_TransactionError;
			pairTransaction.TransactionMessage += pairTransaction_TransactionMessage;
			pairTransaction.TransactionFinished += pairTransaction_TransactionFinished;
			pairTransaction.EventsDispatcher = Dispatcher;
			pairTransaction.Start();
		}

		private void pairTransaction_TransactionFinished(Transaction Transaction, object result)
		{
			Close();
		}

		private void pairTransaction_TransactionMessage(Transaction Transaction, string message)
		{
			// Only this message changes the view, and any other message text is ignored.
			if ("PeerAcknowledged".Equals(message))
			{
				string s = BMEXI18N.pairing_with_enter_password;
				s = s.Replace("%device%", pairTransaction.Device.Name);
				labelMessage.Content = s;
				textPassword.Visibility = Visibility.Visible;
				textPassword.Focus();
			}
		}

		private void pairTransaction_TransactionError(Transaction Transaction, Exception thr)
		{
			MessageWindow.ShowError(this,
									BMEXI18N.error,
			                        BMEXI18N.error_is_occured + Errors.GetErrorString(thr));
			Close();
		}

		private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			pairTransaction.Cancel();
			Close();
		}

		private void buttonOk_Click(object sender, RoutedEventArgs e)
		{
			// A password made only of whitespace is rejected, and the transaction is left
			// untouched.
			if (textPassword.Text.Trim().Length == 0)
			{
				MessageWindow.ShowError(this, BMEXI18N.error, BMEXI18N.password_is_empty);
				return;
			}
			// Once the password is sent, the box and OK are hidden and the waiting text returns.
			// The window stays open until the transaction finishes or fails.
			pairTransaction.SetPassword(textPassword.Text);
			string s = BMEXI18N.pairing_with;
			s = s.Replace("%device%", pairTransaction.Device.Name);
			labelMessage.Content = s;
			textPassword.Visibility = Visibility.Collapsed;
			buttonOk.Visibility = Visibility.Collapsed;
		}
	}
}
