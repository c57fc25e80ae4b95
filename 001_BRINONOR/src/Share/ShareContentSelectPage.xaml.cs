/*
 * Offers one button per content kind. Each button maps to a ShareContentType, gets the matching
 * sharing object from ContentSharingFactory, attaches it to a new ShareContentPage and navigates
 * the main window there.
 */
using System.Windows;
using System.Windows.Controls;

namespace BRINONOR.Share
{
	/// <summary>
	/// Interaction logic for ShareContentSelectPage.xaml
	/// </summary>
	public partial class ShareContentSelectPage : Page
	{
		public ShareContentSelectPage()
		{
			InitializeComponent();
		}

		/// <summary>
		/// A new page is built on every click, so no sharing state is kept between visits.
		/// </summary>
		private void ShowContentSharingPage(ShareContentType contentType)
		{
			var page = new ShareContentPage();
			page.ContentSharing = ContentSharingFactory.Get( contentType );
			MainWindow.Get().Navigate( page );
		}

		private void buttonPhotos_Click(object sender, RoutedEventArgs e)
		{
			ShowContentSharingPage(ShareContentType.Photo);
		}

		private void buttonVideos_Click(object sender, RoutedEventArgs e)
		{
			ShowContentSharingPage(ShareContentType.Video);
		}

		private void buttonMusic_Click(object sender, RoutedEventArgs e)
		{
			ShowContentSharingPage(ShareContentType.Music);
		}

		private void buttonFiles_Click(object sender, RoutedEventArgs e)
		{
			ShowContentSharingPage(ShareContentType.File);
		}

		private void buttonDocs_Click(object sender, RoutedEventArgs e)
		{
			ShowContentSharingPage(ShareContentType.Document);
		}
	}
}
