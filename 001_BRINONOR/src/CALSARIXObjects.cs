/*
 * Builds, starts and stops the single LocalDevice of the networking library, and answers the
 * requests it raises. Start loads the saved device list, sets up discovery, peer key storage and
 * event handlers, and registers the browse, inbox and backup services before starting the device.
 * Stop saves the device list again. Session, service and inbox access requests are always allowed.
 * A pairing request is handed to the user through a tray balloon or a PairingWindow, and
 * NotificationHelper keeps the answer. Incoming transfers show tray balloons, which are closed and
 * disposed through NotificationHelper. One instance is shared through Get.
 */
using System;

using CALSARIX;
using CALSARIX.Devices;
using CALSARIX.Devices.Discovery;
using CALSARIX.Devices.Services;
using System.IO;
using System.Windows.Threading;
using System.Windows;
using CALSARIX.Security;
using log4net;

using BRINONOR.Controls;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using BRINONOR.Share;
using BRINONOR.Controls.Incoming;

namespace BRINONOR
{
    /// <summary>
    /// This class holds a singletone instance of LocalDevice
    /// </summary>
    class CALSARIXObjects
    {
        private static readonly ILog logger = LogManager.GetLogger("CALSARIXObjects");

        /// <summary>
        /// File name of the saved device list under Settings.APP_PATH; it is read in Start and
        /// written in Stop.
        /// </summary>
        private const String DEVICE_LIST = "devicelist.xml";

        /// <summary>
        /// File name under Settings.APP_PATH that FilePeerKeyStorage is given for peer keys.
        /// </summary>
        private const String PEERS_XML = "peers.xml";

        //
        // instance
        //
        private static CALSARIXObjects instance;
        //
        // LocalDevice instance
        //
        internal LocalDevice LocalDevice { get; private set; }

        /// <summary>
        /// Kept from Start so that InitServices and the batch handler can hand the same UI
        /// dispatcher to the inbox service and to each transaction batch.
        /// </summary>
        private Dispatcher eventsDispatcher;

        //
        // Starts application
        //
        internal void Start(Dispatcher dispatcher)
        {
            // A second call only restarts the existing device, so the dispatcher passed in then is
            // ignored and services are not registered twice.
            if (LocalDevice != null)
            {
                LocalDevice.Start();
                return;
            }

            eventsDispatcher = dispatcher;

            // The device identity comes from the current settings: name and id, two empty strings,
            // and the PC type.
            DeviceInfo info = new DeviceInfo(Settings.Get().DeviceName,
                Settings.Get().DeviceId, "", "", DeviceType.PC);

            DeviceList deviceList = new DeviceList();
            String deviceListFile = GetDeviceListFile();
            // With no saved file the device starts with an empty list. A load failure is only
            // logged, so a damaged file does not stop startup.
            if (File.Exists(deviceListFile))
            {
                try
                {
                    deviceList.Load(deviceListFile);
                }
                catch (Exception ex)
                {
                    logger.Warn("Start: exception is occurred when loading device list", ex);
                }
            }

            LocalDevice = new LocalDevice(info, deviceList);
            LocalDevice.DeviceDiscoveryProvider = UPnPDeviceDiscoveryProvider.Get();
            LocalDevice.PeerKeyStorage = new FilePeerKeyStorage(GetPeerKeyFile());

            LocalDevice.DisableTls = false;

            LocalDevice.TransactionManager.RetainTransactionsInList = true;
            // The handlers wired below create WPF windows and tray icons, so the device is given
            // the UI dispatcher passed to Start.
            LocalDevice.EventsDispatcher = dispatcher;

            LocalDevice.Pairing += new PairingDelegate(LocalDevice_Pairing);
            // The paired-changed handler is attached to the list object, not to LocalDevice,
            // because that object is the one loaded from disk and given to the device.
            deviceList.DevicePairedChanged += new DevicePairedChangedDelegate(DeviceList_DevicePairedChanged);
            LocalDevice.SessionOpen += new SessionOpenDelegate(LocalDevice_SessionOpen);
            LocalDevice.ServiceOpen += new ServiceOpenDelegate(LocalDevice_ServiceOpen);

            // Services are added before LocalDevice.Start, so they are already registered when the
            // device starts.
            InitServices();

            LocalDevice.Start();

        }

        /// <summary>
        /// Start must have run first, because LocalDevice is dereferenced here. The list is saved
        /// before the device stops.
        /// </summary>
        internal void Stop()
        {
            LocalDevice.DeviceList.Save(GetDeviceListFile());
            LocalDevice.Stop();
        }

        private String GetPeerKeyFile()
        {
            return Settings.APP_PATH + "\\" + PEERS_XML;
        }

        private String GetDeviceListFile()
        {
            return Settings.APP_PATH + "\\" + DEVICE_LIST;
        }


        BrowseDeviceService browseDeviceService;

        private InboxDeviceService inboxDeviceService;

        private BackupDeviceService backupDeviceService;

        /// <summary>
        /// Registers three local services on LocalDevice: browse, inbox and backup. Browse gets a
        /// thumbnail handler, and inbox gets its directory, dispatcher and event handlers.
        /// </summary>
        private void InitServices()
        {
            browseDeviceService = new BrowseDeviceService();

            ContentSharingFactory.SetupBrowseDeviceService(browseDeviceService);

            // Requests under the thumbnails path are served by a handler that wraps the browse
            // service's own file handler together with the thumbnail storage.
            browseDeviceService.AddContentHandler(Paths.THUMBNAILS_PATH,
                new CALSARIX.Webdav.Content.ThumbnailContentHandler(
                    browseDeviceService.FileContentHandler,
                    ThumbnaiStorage.Get()));

            LocalDevice.AddLocalService(browseDeviceService);

            inboxDeviceService = new InboxDeviceService();
            // The inbox directory is read from settings once, when the service is created.
            inboxDeviceService.InboxDir = Settings.Get().InboxDirectory;
            inboxDeviceService.EventsDispatcher = eventsDispatcher;
            inboxDeviceService.AccessRequest += 
                new AccessRequestDelegate(inboxDeviceService_AccessRequest);
            inboxDeviceService.IncomingTransactionBatchStarted += 
                new IncomingTransactionBatchStartedDelegate(
                inboxDeviceService_IncomingTransactionBatchStarted);
            inboxDeviceService.IncomingTransactionStarted +=
                new CALSARIX.Devices.Services.IncomingTransactionStartedDelegate(
                    inboxDeviceService_IncomingTransactionStarted);
            LocalDevice.AddLocalService(inboxDeviceService);

            backupDeviceService = new BackupDeviceService();
            LocalDevice.AddLocalService(backupDeviceService);
        }

        /// <summary>
        /// Each incoming transaction gets its own tray icon with a progress balloon. The cleanup
        /// delegate given to NotificationHelper closes that balloon and disposes that icon.
        /// </summary>
        private void inboxDeviceService_IncomingTransactionStarted(CALSARIX.Transactions.GetServerTransaction transaction)
        {
            TaskbarIcon taskbarIcon = new TaskbarIcon();
            taskbarIcon.PopupActivation = PopupActivationMode.All;
            Stream iconStream = 
                Application.GetResourceStream(new Uri("pack://application:,,,/BRINONOR;component/BRINONORLogo 32x32.ico")).Stream;
            taskbarIcon.Icon = new System.Drawing.Icon(iconStream);
            taskbarIcon.Visibility = System.Windows.Visibility.Visible;
            taskbarIcon.ForceCreate(false);
            IncomingObjectProgressBaloonControl control = 
                new IncomingObjectProgressBaloonControl(transaction);
            taskbarIcon.ShowCustomBalloon(control,
                System.Windows.Controls.Primitives.PopupAnimation.Fade, null);

            NotificationHelper.Get().SetUserNotified(control, delegate() { 
                taskbarIcon.CloseBalloon(); 
                taskbarIcon.Dispose(); });
        }

        /// <summary>
        /// The batch is only watched here. When the batch finishes, its finished event, raised
        /// through the UI dispatcher, shows the files-received balloon.
        /// </summary>
        private void inboxDeviceService_IncomingTransactionBatchStarted(CALSARIX.Transactions.GetServerTransactionBatch transactionBatch)
        {
            transactionBatch.EventsDispatcher = eventsDispatcher;
            transactionBatch.TransactionBatchFinished +=
                delegate() {
                    ShowFilesReceived(transactionBatch);
                };
        }

        /// <summary>
        /// Works like the per-transaction balloon, but shows the received-objects control for the
        /// whole batch.
        /// </summary>
        private void ShowFilesReceived(CALSARIX.Transactions.GetServerTransactionBatch transactionBatch)
        {
            TaskbarIcon taskbarIcon = new TaskbarIcon();
            taskbarIcon.PopupActivation = PopupActivationMode.All;
            Stream iconStream =
                Application.GetResourceStream(new Uri("pack://application:,,,/BRINONOR;component/BRINONORLogo 32x32.ico")).Stream;
            taskbarIcon.Icon = new System.Drawing.Icon(iconStream);
            taskbarIcon.Visibility = System.Windows.Visibility.Visible;
            taskbarIcon.ForceCreate(false);
            IncomingObjectsReceivedControl control =
                new IncomingObjectsReceivedControl(transactionBatch);
            taskbarIcon.ShowCustomBalloon(control,
                System.Windows.Controls.Primitives.PopupAnimation.Fade, null);

            NotificationHelper.Get().SetUserNotified(control, delegate() { 
                taskbarIcon.CloseBalloon(); 
                taskbarIcon.Dispose(); });
        }

        private RequestAnswer LocalDevice_ServiceOpen(Device device, DeviceService requestedService)
        {
             return RequestAnswer.Allow;
        }

        private RequestAnswer LocalDevice_SessionOpen(Device device)
        {
            return RequestAnswer.Allow;
        }

        // a pairing that changed (made or removed) is asked anew next time
        private void DeviceList_DevicePairedChanged(Device device)
        {
            NotificationHelper.Get().RemoveAnswer(device);
        }

        /// <summary>
        /// A device already being asked, or one with a stored answer, gets the stored answer from
        /// NotificationHelper. Otherwise the user is asked, and Wait is returned so the answer can
        /// come later.
        /// </summary>
        private RequestAnswer LocalDevice_Pairing(Device device)
        {
            if (NotificationHelper.Get().IsUserNotified(device) ||
                NotificationHelper.Get().HasAnswer(device))
            {
                return NotificationHelper.Get().GetAnswer(device);
            }

            // WindowState other than Normal also includes Maximized. So a visible, maximized main
            // window still gets a tray balloon, and only a visible window in the Normal state
            // opens a PairingWindow.
            if (MainWindow.Get().WindowState != WindowState.Normal || !MainWindow.Get().IsVisible)
            {
                TaskbarIcon taskbarIcon = new TaskbarIcon();
                taskbarIcon.PopupActivation = PopupActivationMode.All;
                Stream iconStream =
                    Application.GetResourceStream(new Uri("pack://application:,,,/BRINONOR;component/BRINONORLogo 32x32.ico")).Stream;
                taskbarIcon.Icon = new System.Drawing.Icon(iconStream);
                taskbarIcon.Visibility = System.Windows.Visibility.Visible;
                taskbarIcon.ForceCreate(false);
                PairingBaloonControl control =
                    new PairingBaloonControl(device);
                taskbarIcon.ShowCustomBalloon(control,
                    System.Windows.Controls.Primitives.PopupAnimation.Fade, null);

                // The cleanup is registered against the device, so the balloon or window can be
                // closed once that device has an answer.
                NotificationHelper.Get().SetUserNotified(device,
                    delegate()
                    {
                        taskbarIcon.CloseBalloon();
                        taskbarIcon.Dispose();
                    });

            }
            else
            {
                PairingWindow pairingWindow = new PairingWindow(device);
                pairingWindow.Show();
                NotificationHelper.Get().SetUserNotified(device, 
                    delegate() { pairingWindow.Close(); });
            }
            return RequestAnswer.Wait;
        }

        private AccessResponse inboxDeviceService_AccessRequest(Device device, AccessRequest accessRequest)
        {
            return new AccessResponse(RequestAnswer.Allow);
        }

        /// <summary>
        /// Creates the instance on the first call and returns the same one afterwards.
        /// </summary>
        internal static CALSARIXObjects Get()
        {
            if (instance == null)
            {
                instance = new CALSARIXObjects();
            }
            return instance;
        }

        internal InboxDeviceService GetInboxDeviceService()
        {
            // Looks the inbox service up by the name "Inbox" and casts the result to
            // InboxDeviceService.
            return (InboxDeviceService) LocalDevice.GetLocalService("Inbox");
        }
    }
}
