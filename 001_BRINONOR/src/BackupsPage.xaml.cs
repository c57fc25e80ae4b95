/*
 * Shows stored backups and those still in progress, either for every device or, once Device is
 * set, for one device. It lets the user delete a backup after confirming. Both lists are
 * dependency properties bound in the view, and each setter moves the CollectionChanged handler
 * from the old collection to the new one. Changes to a list then refresh the empty-state label or
 * resize the in-progress row.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Specialized;
using BRINONOR.I18N;
using CALSARIX.Devices;

namespace BRINONOR
{
	/**
 * List the available backups and allow to remove them
 */
	public partial class BackupsPage : Page
	{
		private Device device;

		private static readonly DependencyProperty backupListProperty = DependencyProperty.Register(
			"BackupList", typeof(ObservableCollection<Backup>), typeof(BackupsPage),
			new PropertyMetadata());
		private static readonly DependencyProperty backupInProgressListProperty = DependencyProperty.Register(
			"BackupInProgressList", typeof(ObservableCollection<Backup>), typeof(BackupsPage),
			new PropertyMetadata());

		public BackupsPage()
		{
			InitializeComponent();
			BackupList = BRINONOR.BackupList.Get().GetBackups();
			BackupInProgressList = BRINONOR.BackupList.Get().GetBackupsInProgress();
		}

		public Device Device
		{
			get { return device; }
			set
			{
				device = value;
				// Replaces the all-device lists that the constructor assigned with this device's
				// lists.
				BackupList = BRINONOR.BackupList.Get().GetBackupsForDevice(device);
				BackupInProgressList = BRINONOR.BackupList.Get().GetBackupsInProgressForDevice(device);
				var view = listViewbackups.View as GridView;
				// Drops the grid view's fourth column for the per-device view.
				view.Columns.RemoveAt(3);
				UpdateLabelNoBackups();
			}
		}

		public ObservableCollection<Backup> BackupList
		{
			get { return (ObservableCollection<Backup>)GetValue(backupListProperty); }
			set
			{
				// Unsubscribing from the old collection stops it from updating this page after it
				// has been replaced.
				if (BackupList != null)
					BackupList.CollectionChanged -= backupList_CollectionChanged;
				if (value != null)
					value.CollectionChanged += backupList_CollectionChanged;
				SetValue(backupListProperty, value);
				UpdateLabelNoBackups();
			}
		}

		void backupList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			UpdateLabelNoBackups();
		}

		public ObservableCollection<Backup> BackupInProgressList
		{
			get { return (ObservableCollection<Backup>)GetValue(backupInProgressListProperty); }
			set
			{
				if (BackupInProgressList != null)
					BackupInProgressList.CollectionChanged -= backupInProgressList_CollectionChanged;
				if (value != null)
					value.CollectionChanged += backupInProgressList_CollectionChanged;
				SetValue(backupInProgressListProperty, value);
				UpdateBackupsInProgress();
			}
		}

		void backupInProgressList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			UpdateBackupsInProgress();
		}

		void ItemButton_Click(object sender, RoutedEventArgs e)
		{
			bool? yes = MessageWindow.ShowQuestion(MainWindow.Get(), BMEXI18N.remove_backup, BMEXI18N.are_you_sure_remove_backup);
			// Goes ahead only on an explicit yes; a dialog that is closed gives null or false.
			if (yes.GetValueOrDefault() && yes.HasValue)
			{
				// The clicked ItemButton carries the row's Backup in Item.
				var button = e.Source as Controls.ItemButton;
				BRINONOR.BackupList.Get().RemoveBackup(button.Item as Backup);
				// a page for one device shows a copy of the main list
				BackupList.Remove(button.Item as Backup);
				UpdateLabelNoBackups();
			}
		}

		void UpdateLabelNoBackups()
		{
			// Dispatcher.Invoke runs the update on the page's UI thread and waits for it, so this
			// can be called from any thread.
			Dispatcher.Invoke(new Action(() =>
			  {
			  	labelNoBackups.Content = (Device != null)
                        ? BMEXI18N.there_are_no_backups_for_this_device : BMEXI18N.there_are_no_backups;
			  	labelNoBackups.Visibility = (BackupList == null || BackupList.Count == 0)
					? Visibility.Visible : Visibility.Hidden;
			  })
			);
		}

		void UpdateBackupsInProgress()
		{
			Dispatcher.Invoke(new Action(() =>
			  {
			  	if (BackupInProgressList.Count != 0)
			  	{
			  		double height = ActualHeight;
			  		// Before layout ActualHeight is 0, so 600 is assumed. For example, a page 800
			  		// high gives a row of 400, and an unmeasured page gives 300.
			  		if (height <= 0)
			  			height = 600;
			  		rowBackupsInProgress.Height = new GridLength(height / 2);
			  	}
			  	else
			  		rowBackupsInProgress.Height = new GridLength(0);
			  }));
		}

		void ItemButton_Click_1(object sender, RoutedEventArgs e)
		{
		}
	}
}
