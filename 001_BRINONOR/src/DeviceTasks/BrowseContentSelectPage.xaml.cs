/*
 * Lets the user pick a content kind on the current device. Each handler builds a remote content
 * source for that kind and navigates the main window to a page that browses it.
 */
using System.Windows.Controls;
using System.Windows;
using BRINONOR.Content;
using BRINONOR.I18N;
using CALSARIX.Devices;

namespace BRINONOR.DeviceTasks
{
	public partial class BrowseContentSelectPage : Page
	{
		public BrowseContentSelectPage() 
		{
			this.InitializeComponent();
		}
		#region buttonPhotos
		void buttonPhotos_Click(object sender, RoutedEventArgs e)
		{
			// The device comes from the shared CurrentDevice holder, which stays null until
			// something sets it.
			Device device=CurrentDevice.Get();
			// The source takes the device, a kind key, the localized title and a flag that differs
			// between kinds, set to true here as it is for videos.
			RemoteContentSource source=new RemoteContentSource(device,"photos",BMEXI18N.content_photos,true);
			MainWindow.Get().Navigate(new FileContentPage(source,device));
		}
		#endregion

		#region buttonContacts
		void buttonContacts_Click(object sender, RoutedEventArgs e)
		{
			Device device=CurrentDevice.Get();
			RemoteContentSource source=new RemoteContentSource(device,"contacts",BMEXI18N.content_contacts,false);
			// Contacts open in their own page type; every other kind uses FileContentPage.
			MainWindow.Get().Navigate(new ContactsPage(source,device));
		}
		#endregion

		#region buttonStoredVideos
		void buttonStoredVideos_Click(object sender, RoutedEventArgs e)
		{
			Device device=CurrentDevice.Get();
			RemoteContentSource source=new RemoteContentSource(device,"videos",BMEXI18N.content_videos,true);
			MainWindow.Get().Navigate(new FileContentPage(source,device));
		}
		#endregion

		#region buttonMusic
		void buttonMusic_Click(object sender, RoutedEventArgs e)
		{
			Device device=CurrentDevice.Get();
			RemoteContentSource source=new RemoteContentSource(device,"music",BMEXI18N.content_music,false);
			MainWindow.Get().Navigate(new FileContentPage(source,device));
		}
		#endregion

		#region buttonDocs
		void buttonDocs_Click(object sender, RoutedEventArgs e)
		{
			Device device=CurrentDevice.Get();
			RemoteContentSource source=new RemoteContentSource(device,"documents",BMEXI18N.content_documents,false);
			MainWindow.Get().Navigate(new FileContentPage(source,device));
		}
		#endregion

	}
}
