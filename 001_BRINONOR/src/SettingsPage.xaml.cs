/*
 * Lets the user edit the device name, the start-on-boot flag and the backups, inbox and mobile
 * data folders, reading them from the shared Settings object when the page is built and writing
 * them back on Save. Save checks the name and each folder. If the mobile data folder changed, it
 * either moves the existing data through a modal progress window or just records the new path.
 * Only after that does it apply the other values, save and navigate back. The move runs on a
 * worker thread, and its result is applied on the UI thread before the window closes.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using BRINONOR;
using BRINONOR.I18N;
using BRINONOR.Storage;
using CALSARIX;
using CALSARIX.Devices;
using Path = System.IO.Path;

namespace BRINONOR
{
	/// <summary>
	/// Interaction logic for SettingsPage.xaml
	/// </summary>
	public partial class SettingsPage : Page
	{
		public SettingsPage()
		{
			InitializeComponent();

			textDeviceName.Text = Settings.Get().DeviceName;
			textBackupDir.Text = Settings.Get().BackupsDirectory;
			textInboxDir.Text = Settings.Get().InboxDirectory;
			textMobileStorageDir.Text = Settings.Get().MobileStorageDirectory;

			checkStartOnBoot.IsChecked = Settings.Get().StartOnBoot;			
		}

		private void buttonSave_Click(object sender, RoutedEventArgs e)
		{
			// A name made only of whitespace counts as empty, so nothing is saved and the page
			// stays open.
			if (textDeviceName.Text.Trim().Length == 0)
			{
				MessageWindow.ShowError(MainWindow.Get(), 
										BMEXI18N.error, 
				                        BMEXI18N.empty_device_name);
				return;
			}
			if(!CheckPath(textBackupDir, BMEXI18N.backups_folder))
				return;
			if (!CheckPath(textInboxDir, BMEXI18N.inbox_folder))
				return;
			if (!CheckPath(textMobileStorageDir, BMEXI18N.mobile_data_folder))
				return;
			// The move question is asked only when the folder text differs exactly from the stored
			// path. ShowDialog blocks until the move window closes, so on success the stored path
			// is already updated before Save below writes it.
			if (!Settings.Get().MobileStorageDirectory.Equals(textMobileStorageDir.Text))
			{
				bool? res = MessageWindow.ShowQuestion(MainWindow.Get(), BMEXI18N.move, BMEXI18N.mobile_folder_changed);
				// This is true only when the dialog returned a value and that value was true.
				// Closing it without an answer counts as no, which leaves the data in place and
				// just records the new path.
				if (res.GetValueOrDefault() && res.HasValue)
				{
					var moveWindow = new MoveFolderWindow(Settings.Get().MobileStorageDirectory, textMobileStorageDir.Text);
					moveWindow.ShowDialog();
				}
				else
					Settings.Get().MobileStorageDirectory = textMobileStorageDir.Text;
			}
			
			// The comparison runs before the assignment below, so the local device is renamed only
			// when the name has actually changed.
			if(!Settings.Get().DeviceName.Equals(textDeviceName.Text))
				CALSARIXObjects.Get().LocalDevice.Name = textDeviceName.Text;

			Settings.Get().DeviceName = textDeviceName.Text;
			Settings.Get().BackupsDirectory = textBackupDir.Text;
			CALSARIXObjects.Get().GetInboxDeviceService().InboxDir = textInboxDir.Text;
			Settings.Get().InboxDirectory = textInboxDir.Text;
			Settings.Get().StartOnBoot = checkStartOnBoot.IsChecked.GetValueOrDefault() && checkStartOnBoot.IsChecked.HasValue;
			Settings.Get().Save();
			MainWindow.Get().NavigateBack();
		}

		/// <summary>
		/// Reports only the first problem found, checking for invalid path characters before
		/// emptiness. The message joins a localized prefix to the folder label, for example invalid
		/// plus backups_folder. Returns true only when the text passes both checks.
		/// </summary>
		private static bool CheckPath(TextBox textBox, string msg)
		{
			if (textBox.Text.IndexOfAny(Path.GetInvalidPathChars()) != -1)
			{
				MessageWindow.ShowError(MainWindow.Get(), 
										BMEXI18N.error, 
				                        BMEXI18N.invalid + msg);
				return false;
			}
			if (textBox.Text.Trim().Length == 0)
			{
				MessageWindow.ShowError(MainWindow.Get(), 
										BMEXI18N.error, 
				                        BMEXI18N.empty + msg);
				return false;
			}
			return true;
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			MainWindow.Get().NavigateBack();
		}

		private void buttonSelectBackupDir_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new System.Windows.Forms.FolderBrowserDialog();
			dlg.SelectedPath = textBackupDir.Text;
			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				textBackupDir.Text = dlg.SelectedPath;
		}

		private void buttonSelectInboxDir_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new System.Windows.Forms.FolderBrowserDialog();
			dlg.SelectedPath = textInboxDir.Text;
			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				textInboxDir.Text = dlg.SelectedPath;
		}

		private void buttonSelectMobileStorageDir_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new System.Windows.Forms.FolderBrowserDialog();
			dlg.SelectedPath = textMobileStorageDir.Text;
			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				textMobileStorageDir.Text = dlg.SelectedPath;
		}

		#region Nested type: MoveFolderWindow

		private class MoveFolderWindow : MessageWindow
		{
			private string oldFolder;
			private string newFolder;
			private Thread moveThread;

			public MoveFolderWindow(string oldFolder, string newFolder)
			{
				this.oldFolder = oldFolder;
				this.newFolder = newFolder;
				SetupProgress(MainWindow.Get(), BMEXI18N.moving, BMEXI18N.moving_files);
				NegativeButtonVisible = false;
				PositiveButtonVisible = false;
				IsVisibleChanged += MoveFolderWindow_IsVisibleChanged;
			}

			/// <summary>
			/// The move starts the first time the window becomes visible, and the moveThread check
			/// stops a later show from starting a second move.
			/// </summary>
			private void MoveFolderWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
			{
				if (!(bool) e.NewValue || moveThread != null)
					return;
				moveThread = new Thread(() =>
				                        	{
				                        		bool res = ContentStorageFactory.Get().Move(oldFolder, newFolder);
												// The result is applied on the UI thread. On failure
												// the old folder stays in Settings. The window
												// closes either way, which lets ShowDialog in
												// buttonSave_Click return.
												Dispatcher.Invoke(new Action(() =>
																			 {
																				 if (res)
																				 {
																					 Settings.Get().MobileStorageDirectory = newFolder;
																					 ContentStorageFactory.Get().Load();
																					 Settings.Get().Save();
																				 }
																				 Close();
																			 })	
				                        		); 
				                        	});
				moveThread.Start();
			}
		}

		#endregion
	}
}
