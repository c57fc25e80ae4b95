/*
 * Lists the local device's devices, online or not, and follows the device list's events while
 * shown; a device scan runs for as long as the page is shown. The device the user picks becomes
 * the CurrentDevice, and the buttons lead to its tasks: send (the files handed in, or SendPage),
 * browse, stored content, backups, pairing and its removal.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using BRINONOR.Controls;
using BRINONOR.DeviceTasks;
using BRINONOR.I18N;
using CALSARIX.Devices;
using CALSARIX.Devices.Discovery;
using CALSARIX.Transactions;

namespace BRINONOR
{
    /// <summary>
    /// Interaction logic for DevicesPage.xaml
    /// </summary>
    public partial class DevicesPage : Page
    {
        /// <summary>
        /// The handlers find an entry by a fresh DevicePresentation.ForDevice result, so Contains
        /// and Remove match only where that result equals the one already held.
        /// </summary>
        private ObservableCollection<DevicePresentation> devices = new ObservableCollection<DevicePresentation>();
        /// <summary>
        /// Emptied once a send has started, so the next Send press opens SendPage.
        /// </summary>
        private ObservableCollection<string> filesToSend = new ObservableCollection<string>();

        /// <summary>
        /// files may be null when there is nothing to send yet.
        /// </summary>
        public DevicesPage(string[] files)
        {
            InitializeComponent();

            listViewDevices.ItemsSource = devices;
            listBoxFilesToSend.ItemsSource = filesToSend;

            // AddFilesToSend would fail on a null array; with null, the panel keeps the visibility
            // set in the XAML.
            if (files != null)
            {
                AddFilesToSend(files);
            }
        }

        /// <summary>
        /// The files go to the device picked next when the user presses Send.
        /// </summary>
        public void AddFilesToSend(string[] files)
        {
            foreach (string file in files)
            {
                filesToSend.Add(file);
            }
            // Shown on every call, even for an empty array.
            panelFilesToSend.Visibility = Visibility.Visible;
        }

        private LocalDevice LocalDevice
        {
            get { return CALSARIXObjects.Get().LocalDevice; }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            DeviceList deviceList = LocalDevice.DeviceList;

            // Rebuilt on each load, so returning to the page neither keeps stale entries nor adds
            // duplicates.
            devices.Clear();
            foreach (Device device in deviceList.GetDevices())
            {
                devices.Add(DevicePresentation.ForDevice(device));
            }
            if (CurrentDevice.Get() != null && deviceList.HasDevice(CurrentDevice.Get()))
            {
                // Reselecting raises SelectionChanged, which enables the task buttons again for
                // the remembered device.
                listViewDevices.SelectedItem = DevicePresentation.ForDevice(CurrentDevice.Get());
            }

            deviceList.DeviceAdded += deviceList_DeviceAdded;
            deviceList.DeviceRemoved += deviceList_DeviceRemoved;
            deviceList.DeviceUpdated += deviceList_DeviceUpdated;
            deviceList.AllDevicesRemoved += deviceList_AllDevicesRemoved;

            // Started on each load; Page_Unloaded stops it, so the scan runs only while the page
            // is shown.
            LocalDevice.DeviceDiscoveryProvider.StartScan();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            DeviceList deviceList = LocalDevice.DeviceList;

            deviceList.DeviceAdded -= deviceList_DeviceAdded;
            deviceList.DeviceRemoved -= deviceList_DeviceRemoved;
            deviceList.DeviceUpdated -= deviceList_DeviceUpdated;
            deviceList.AllDevicesRemoved -= deviceList_AllDevicesRemoved;

            // Only a running scan is stopped.
            DeviceDiscoveryProvider provider = LocalDevice.DeviceDiscoveryProvider;
            if (provider.IsScanning())
            {
                provider.StopScan();
            }
        }

        // The device list fires its events on the discovery threads.
        private void deviceList_DeviceAdded(Device device)
        {
            // The collection is bound to the ListView, so it is changed only through the
            // Dispatcher. The Contains check skips a device that Page_Loaded has already listed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                DevicePresentation presentation = DevicePresentation.ForDevice(device);
                if (!devices.Contains(presentation))
                {
                    devices.Add(presentation);
                }
            }));
        }

        private void deviceList_DeviceRemoved(Device device)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                devices.Remove(DevicePresentation.ForDevice(device));
            }));
        }

        private void deviceList_DeviceUpdated(Device device)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // An update changes no membership in the collection, so the items are redrawn to
                // show the device's new details.
                listViewDevices.Items.Refresh();
            }));
        }

        private void deviceList_AllDevicesRemoved()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                devices.Clear();
            }));
        }

        private void listViewDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With the selection cleared, CurrentDevice keeps its last value, but the task panel
            // is disabled, so no task runs on it.
            DevicePresentation presentation = listViewDevices.SelectedItem as DevicePresentation;
            if (presentation != null)
            {
                CurrentDevice.Set(presentation.Device);
            }
            panelDeviceTasks.IsEnabled = presentation != null;
        }

        /// <summary>
        /// Files handed in are sent at once, as SendPage sends its list; without them SendPage
        /// opens.
        /// </summary>
        private void buttonSend_Click(object sender, RoutedEventArgs e)
        {
            if (filesToSend.Count == 0)
            {
                MainWindow.Get().Navigate(new SendPage());
                return;
            }

            PutClientTransactionBatch batch = new PutClientTransactionBatch(LocalDevice, CurrentDevice.Get());
            // Maps each local path to its remote name. CreateRemoteName is given the names
            // assigned so far in this batch.
            CALSARIX.TwowayMap<string, string> remoteNames = new CALSARIX.TwowayMap<string, string>();
            foreach (string file in filesToSend)
            {
                remoteNames.Add(file, SendPage.CreateRemoteName(remoteNames, file));
                new PutClientTransaction(batch, file, remoteNames.GetForward(file));
            }
            // The batch is registered with the transaction manager before it starts.
            LocalDevice.TransactionManager.AddOutgoingTransactionBatch(batch);
            batch.Start();

            // Cleared only after the batch has started; hiding the panel makes the page look as it
            // does when opened without files.
            filesToSend.Clear();
            panelFilesToSend.Visibility = Visibility.Collapsed;
            MainWindow.Get().Navigate(new ProgressPage());
        }

        private void buttonBrowse_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Get().Navigate(new BrowseContentSelectPage());
        }

        private void buttonStoredContent_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Get().Navigate(new ManageStoredContentPage());
        }

        private void buttonBackups_Click(object sender, RoutedEventArgs e)
        {
            // Opened from here it is bound to the picked device; StartPage opens it with no
            // device.
            BackupsPage page = new BackupsPage();
            page.Device = CurrentDevice.Get();
            MainWindow.Get().Navigate(page);
        }

        private void buttonPair_Click(object sender, RoutedEventArgs e)
        {
            new PairingInitiatorWindow(CurrentDevice.Get()).ShowDialog();
        }

        private void buttonRemovePairing_Click(object sender, RoutedEventArgs e)
        {
            // A null answer, as when the window is closed without a choice, counts as no.
            bool? yes = MessageWindow.ShowQuestion(MainWindow.Get(), BMEXI18N.Remove_pairing, BMEXI18N.are_you_sure_to_remove_pairing);
            if (yes.GetValueOrDefault())
            {
                LocalDevice.RemovePairing(CurrentDevice.Get());
            }
        }
    }
}
