/*
 * Shows a notification asking whether to view the objects just received from a device, and fills
 * its message template from the transaction batch. The constructor keeps the batch so the Yes
 * handler can open those files in the main window. Either button closes the notification through
 * NotificationHelper.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using CALSARIX.Transactions;
using BRINONOR.Content;
using CALSARIX.Security;

namespace BRINONOR.Controls.Incoming
{
    /// <summary>
    /// Interaction logic for IncomingObjectsReceivedControl.xaml
    /// </summary>
    public partial class IncomingObjectsReceivedControl : UserControl
    {
        /// <summary>
        /// Kept only for the Yes handler, which builds the received-files page from it.
        /// </summary>
        private GetServerTransactionBatch transactionBatch;

        public IncomingObjectsReceivedControl(GetServerTransactionBatch transactionBatch)
        {
            InitializeComponent();

            this.transactionBatch = transactionBatch;

            AccessResponse accessResponse = transactionBatch.AccessResponse;

            imageDevice.Source = DevicePresentation.GetTypeIcon(transactionBatch.Device.DeviceInfo.DeviceType);

            // The XAML text is a template: %device%, %count% and %size% are replaced, and each
            // literal backslash-n pair becomes a real line break.
            String str = textMessage.Text;

            str = str.Replace("%device%", transactionBatch.Device.Name)
                    .Replace("%count%", "" + accessResponse.ContentEntries.Length)
                    .Replace("%size%", SizeUtils.PrintSize(accessResponse.TotalSize))
                    .Replace("\\n", "\n");

            textMessage.Text = str;
        }

        private void buttonYes_Click(object sender, RoutedEventArgs e)
        {
            FileContentPage contentPage = new FileContentPage(new ReceivedFilesContentSource(transactionBatch));

            // The window is restored and made visible before navigating, so the page shows even if
            // the window was minimized or hidden.
            if (MainWindow.Get().WindowState == WindowState.Minimized)
            {
                MainWindow.Get().WindowState = WindowState.Normal;
            }
            if (!MainWindow.Get().IsVisible)
            {
                MainWindow.Get().Visibility = Visibility.Visible;
            }
            MainWindow.Get().Navigate(contentPage);

            NotificationHelper.Get().CloseUserNotify(this);
        }

        private void buttonNo_Click(object sender, RoutedEventArgs e)
        {
            NotificationHelper.Get().CloseUserNotify(this);
        }
    }
}
