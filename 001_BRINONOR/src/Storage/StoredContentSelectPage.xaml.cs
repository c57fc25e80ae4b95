/*
 * Offers one button per kind of stored content. The photo, video, music and document buttons send
 * the main window to a FileContentPage over that kind's storage singleton. The files button opens
 * the mobile storage directory instead of showing a page.
 */
using System.Windows;
using System.Windows.Controls;

using BRINONOR.Content;

namespace BRINONOR.Storage
{
    /// <summary>
    /// Interaction logic for StoredContentSelectPage.xaml
    /// </summary>
    public partial class StoredContentSelectPage : Page
    {
        public StoredContentSelectPage()
        {
            InitializeComponent();
        }

        private void buttonPhotos_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Get().Navigate(new FileContentPage(PhotoStorage.Get()));
        }

        private void buttonVideos_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Get().Navigate(new FileContentPage(VideoStorage.Get()));
        }

        private void buttonMusic_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Get().Navigate(new FileContentPage(MusicStorage.Get()));
        }

        private void buttonDocs_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Get().Navigate(new FileContentPage(DocumentStorage.Get()));
        }

        private void buttonFiles_Click(object sender, RoutedEventArgs e)
        {
            // Utils.OpenFile is given the directory itself, not a file.
            Utils.OpenFile(Settings.Get().MobileStorageDirectory);
        }
    }
}
