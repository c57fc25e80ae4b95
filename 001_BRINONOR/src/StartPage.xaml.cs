/*
 * Root page of the main window: leads to the device list, the shared content, the content stored
 * from devices and the backups.
 */
using System.Windows;
using System.Windows.Controls;
using BRINONOR.Share;
using BRINONOR.Storage;

namespace BRINONOR
{
    /// <summary>
    /// Interaction logic for StartPage.xaml
    /// </summary>
    public partial class StartPage : Page
    {
        public StartPage()
        {
            InitializeComponent();
        }

        private void buttonDevices_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Get().Navigate(new DevicesPage(null));
        }

        private void buttonShare_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Get().Navigate(new ShareContentSelectPage());
        }

        private void buttonStoredContent_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Get().Navigate(new StoredContentSelectPage());
        }

        private void buttonBackups_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Get().Navigate(new BackupsPage());
        }
    }
}
