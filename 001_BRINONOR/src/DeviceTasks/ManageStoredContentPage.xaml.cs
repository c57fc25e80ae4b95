/*
 * Acts as a menu for the current device's stored content. The photo, video, music and document
 * buttons each wrap the matching storage singleton in a new FileContentPage, give it the current
 * device and push it onto the main window's page stack. The browse button instead opens the
 * device's folder in Windows Explorer.
 */
using System.Windows;
using System.Windows.Controls;
using BRINONOR.Content;
using BRINONOR.Storage;
using System.Diagnostics;

namespace BRINONOR.DeviceTasks
{
    /// <summary>
    /// Interaction logic for ManageStoredContentPage.xaml
    /// </summary>
    public partial class ManageStoredContentPage : Page
    {

        public ManageStoredContentPage()
        {
            InitializeComponent();
        }

        private void buttonPhotos_Click(object sender, RoutedEventArgs e)
        {
            // All four content handlers follow the same steps. The device is assigned before
            // Navigate, so it is already set when the page is pushed and shown.
            FileContentPage page = new FileContentPage(PhotoStorage.Get());
            page.Device = CurrentDevice.Get();
            MainWindow.Get().Navigate(page);
        }

        private void buttonBrowse_Click(object sender, RoutedEventArgs e)
        {
            //Open Windows Explorer
            Process p = new Process();
            // Shell execution lets the bare name explorer be found and started. The device
            // directory is passed both as the working directory and as the argument, so Explorer
            // opens at that folder.
            p.StartInfo.UseShellExecute = true;
            p.StartInfo.WorkingDirectory = ContentStorageFactory.GetDeviceDirectory(CurrentDevice.Get());
            p.StartInfo.Arguments = ContentStorageFactory.GetDeviceDirectory(CurrentDevice.Get());
            p.StartInfo.FileName = "explorer";
            // Any exception from starting the process is swallowed, so a failed launch leaves the
            // page as it was and shows no message.
            try
            {
                p.Start();
            }
            catch (System.Exception) {}
        }

        private void buttonStoredVideos_Click(object sender, RoutedEventArgs e)
        {
            FileContentPage page = new FileContentPage(VideoStorage.Get());
            page.Device = CurrentDevice.Get();
            MainWindow.Get().Navigate(page);
        }

        private void buttonMusic_Click(object sender, RoutedEventArgs e)
        {
            FileContentPage page = new FileContentPage(MusicStorage.Get());
            page.Device = CurrentDevice.Get();
            MainWindow.Get().Navigate(page);
        }

        private void buttonDocs_Click(object sender, RoutedEventArgs e)
        {
            FileContentPage page = new FileContentPage(DocumentStorage.Get());
            page.Device = CurrentDevice.Get();
            MainWindow.Get().Navigate(page);
        }
    }
}
