/*
 * Shows a sharing set's folders in list or thumbnail layout, adds dropped folders and removes
 * entries on request. Dropped folders are registered at once, then a modal progress window rescans
 * and saves on a worker thread and closes itself. Removal asks first and saves on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BRINONOR.I18N;
using System.IO;

namespace BRINONOR.Share
{
	#region ShareContentPage
	
	public partial class ShareContentPage : Page
	{
		#region Data
		private PageMode mode;
		private ContentSharing contentSharing;
		#endregion
		#region Constructor
		public ShareContentPage()
		{
			InitializeComponent();
			Mode = PageMode.ListMode;
		}
		#endregion

		#region Properties
		public ContentSharing ContentSharing
		{
			get { return contentSharing; }
			// Requires a non-null value, because it reads the share text for the page title and
			// binds the list to the set's elements.
			set {
				contentSharing = value;
				Title = contentSharing.ShareText;
				listView.ItemsSource = contentSharing.Elements;
			}
		}
		public PageMode Mode
		{
			get { return mode; }
			set
			{
				mode = value;
				// Each mode clears the other's setting so that only the grid view or only the
				// thumbnail template applies, each with its own items panel.
				switch (value)
				{
					case PageMode.ListMode:
						listView.ItemTemplate = null;
						listView.View = (ViewBase)this.FindResource("contentListView");
						listView.ItemsPanel = (ItemsPanelTemplate)this.FindResource("listViewItemsPanel");
						break;
					case PageMode.ThumbMode:
						listView.View = null;
						listView.ItemTemplate = (DataTemplate)this.FindResource("contentThumbView");
						listView.ItemsPanel = (ItemsPanelTemplate)this.FindResource("thumbViewItemsPanel");
						break;
				}
			}
		}

		#endregion

		#region Event handlers
		private void buttonListMode_Click(object sender, RoutedEventArgs e)
		{
			Mode = PageMode.ListMode;
		}

		private void buttonThumbMode_Click(object sender, RoutedEventArgs e)
		{
			Mode = PageMode.ThumbMode;
		}

		#endregion

		private void listView_Drop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				string[] droppedFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
				bool hasNew = false;

				List<string> newDirs = new List<string>();

				foreach (string f in droppedFiles)
				{
					// Only existing directories that are not already shared are kept; plain files
					// and known folders are skipped, and nothing happens if none remain.
					if (Directory.Exists(f) && !this.ContentSharing.HasDirectory(f))
					{
						newDirs.Add(f);
						hasNew = true;
					}
				}

				if (hasNew)
				{
					contentSharing.AddDirectories(newDirs.ToArray());

					// The folders are added before the window opens; the window then reconfigures
					// and saves the sharing in the background.
					AddDirectoriesWindow win = new AddDirectoriesWindow(this.ContentSharing, newDirs.ToArray());
					win.ShowDialog();
				}
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			bool? result = MessageWindow.ShowQuestion(MainWindow.Get(), BMEXI18N.remove_sharing, BMEXI18N.remove_this_element_sharing);
			// Only an explicit yes goes on; a no, a closed dialog or a swallowed error all return
			// here.
			if (result != true)
				return;

			BRINONOR.Controls.ItemButton button = e.Source as BRINONOR.Controls.ItemButton;
			SharedElement elem = button.Item as SharedElement;
			this.ContentSharing.RemoveDirectory(elem);
			this.ContentSharing.Save();
		}

		#region AddDirectoriesWindow
		private class AddDirectoriesWindow : MessageWindow
		{
			#region Data
			private ContentSharing contentSharing;
			private String[] directories;
			private System.Threading.Thread scanThread;
			#endregion

			#region Constructor
			public AddDirectoriesWindow(ContentSharing contentSharing, String[] directories)
			{
				this.contentSharing = contentSharing;
				this.directories = directories;

				this.SetupProgress(MainWindow.Get(), BMEXI18N.adding ,BMEXI18N.scanning_directories);
				// With both buttons hidden the user cannot dismiss the window, so it closes only
				// when the scan thread finishes.
				this.NegativeButtonVisible = false;
				this.PositiveButtonVisible = false;
				this.IsVisibleChanged += AddDirectoriesWindow_IsVisibleChanged;
			}
			#endregion

			#region Event Handlers
			void AddDirectoriesWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
			{
				// The handler also fires when the window hides, so it returns early then; the scan
				// starts only when the window becomes visible.
				if (!this.IsVisible)
					return;

				this.scanThread = new System.Threading.Thread(() =>
				{
					this.contentSharing.Reconfigure();
					this.contentSharing.Save();
					// Close must run on the UI thread that owns the window, hence the dispatcher
					// call.
					Dispatcher.Invoke(new Action(() =>
						{
							this.Close();
						}));
				});
				this.scanThread.Start();
			}
			#endregion
		}
		#endregion

	}
	#endregion
}
