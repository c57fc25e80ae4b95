/*
 * Holds the application's main window. It keeps a stack of pages and shows the top one in the
 * content frame. It also manages a custom bar with back, settings, info, minimize and close
 * buttons, and a fullscreen mode that hides the bar until the pointer nears the top edge. The
 * constructor wires the updater events. Started with -autostart, the window hides behind a tray
 * icon and initialises the app at once; otherwise Window_Loaded initialises it behind a splash
 * window. IPC notifications show the window or hand it files to send, and closing hands the
 * shutdown work to an ExitWindow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BRINONOR.I18N;
using System.Collections.Generic;
using CALSARIX;
using System.Diagnostics;
using System.Windows.Threading;
using BRINONOR.Content;
using BRINONOR.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using System.Drawing;

namespace BRINONOR
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Notification names compared against the notify argument in MainWindow_IPCNotify.
        /// </summary>
        public const String NOTIFY_SHOW_WINDOW = "ShowWindow";
        public const String NOTIFY_SEND = "Send";

        public event MainWindowFullscreenChanged FullscreenChanged;

        /// <summary>
        /// Navigation history, with the current page on top. NavigateBack never pops the bottom
        /// page, so at least the start page always remains.
        /// </summary>
        private Stack<Page> pages = new Stack<Page>();
        /// <summary>
        /// Set at the very start of the constructor and returned by Get, so pages built during
        /// construction can already reach this window.
        /// </summary>
        private static MainWindow instance;

        /// <summary>
        /// Created only in autostart mode and null otherwise, which Window_Closing checks before
        /// disposing it.
        /// </summary>
        private TaskbarIcon taskbarIcon;

        public MainWindow()
        {
            instance = this;

            // Settings and thumbnail storage are initialised first, before the updater starts and
            // any page is created.
            Settings.Init();
            ThumbnaiStorage.Init();

            Updater.Get().StartCheck();
            Updater.Get().UpdateAvailable += MainWindow_UpdateAvailable;
            Updater.Get().DownloadSucceeded += MainWindow_DownloadSucceeded;
            Updater.Get().DownloadFailed += MainWindow_DownloadFailed;

            // In autostart the window stays hidden with only a tray icon. It is closed when the
            // Windows session ends, so the closing steps still run.
            if (IsAutoStart())
            {
                Visibility = Visibility.Hidden;
                ShowTrayIcon();
                Microsoft.Win32.SystemEvents.SessionEnding += SystemEvents_SessionEnding;
            }

            if (IsAutoStart())
            {
                // In autostart the app is initialised here in the constructor; a normal start
                // defers this to Window_Loaded behind a splash window.
                App.Init(Dispatcher);
                IPCNotify.Get().Notify += MainWindow_IPCNotify;
            }

            // InitializeComponent must run before Navigate, because the CurrentPage setter writes
            // to frameContent, labelTitle and buttonBack.
            InitializeComponent();
            Navigate(new StartPage());
            // Held messages are delivered only once the start page is in place.
            if (IsAutoStart())
            {
                IPCNotify.Get().DeliverPendingMessages();
            }
            // Clamps the window to the primary screen and keeps 30 px of height free. For example,
            // on a 768 px tall screen a designed height of 800 becomes 738.
            Height = Math.Min(SystemParameters.PrimaryScreenHeight - 30, Height);
            Width = Math.Min(SystemParameters.PrimaryScreenWidth, Width);
        }

        private void SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Both known notifications restore the window through RunOnUIThread. For Send, args is the
        /// list of files; unknown names are ignored.
        /// </summary>
        void MainWindow_IPCNotify(string notify, params string[] args)
        {
            if (notify.Equals(NOTIFY_SHOW_WINDOW))
            {
                RunOnUIThread(() =>
                {
                    Visibility = Visibility.Visible;
                    this.WindowState = WindowState.Normal;
                });
            }
            else if (notify.Equals(NOTIFY_SEND))
            {
                RunOnUIThread(() =>
                {
                    Visibility = Visibility.Visible;
                    this.WindowState = WindowState.Normal;
                    SendFiles(args);
                });
            }
        }

        private void SendFiles(String[] files)
        {
            // A progress page on top is popped first, so a DevicesPage beneath it can take the
            // files instead of a second one being pushed.
            if (CurrentPage is ProgressPage)
            {
                NavigateBack();
            }

            // Files are added to a device list that is already open rather than stacking a new
            // DevicesPage.
            if (CurrentPage is DevicesPage)
            {
                ((DevicesPage)CurrentPage).AddFilesToSend(files);
            }
            else
            {
                DevicesPage page = new DevicesPage(files);
                Navigate(page);
            }
        }

        private void RunOnUIThread(Action action)
        {
            // Invoke is synchronous: the caller waits until the action has run on the window's
            // thread.
            Dispatcher.Invoke(action);
        }

        private bool IsAutoStart()
        {
            // The first element is the executable path. The flag must match -autostart exactly,
            // including case, but may appear anywhere in the list.
            String[] args = Environment.GetCommandLineArgs();
            foreach (String s in args)
            {
                if (s.Equals("-autostart"))
                {
                    return true;
                }
            }
            return false;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // While backups are running the user must confirm. A dismissed dialog (null) counts as
            // no and cancels the close.
            if (BackupList.Get().HasBackupsInProgress())
            {
                bool? result = MessageWindow.ShowQuestion(this, BMEXI18N.backups_in_progress, BMEXI18N.has_backups_in_progress);
                if (result == null || result == false)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // From here the close goes ahead. The updater is stopped on the UI thread. The slower
            // steps (stopping device, thumbnail and IPC services and clearing unfinished backups)
            // run on the ExitWindow's background thread while that window is shown.
            Updater.Get().Stop();

            ExitWindow exitWindow = new ExitWindow(() =>
            {
                CALSARIXObjects.Get().Stop();
                RemoteThumbnaiManager.Get().Stop();
                IPCNotify.Get().Stop();
                BackupList.Get().RemoveBackupsInProgress();
            });
            exitWindow.Show();

            if (taskbarIcon != null)
                taskbarIcon.Dispose();
        }

        void MainWindow_DownloadFailed()
        {
            MessageWindow.Show(this, BMEXI18N.update, BMEXI18N.update_download_failed);
        }

        void MainWindow_DownloadSucceeded()
        {
            // Only an explicit yes launches the downloaded installer.
            bool? result = MessageWindow.ShowQuestion(this, BMEXI18N.update, BMEXI18N.new_version_downloaded);
            if (result == true)
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = Updater.Get().UpdateFile;
                // The runas verb asks Windows to start the installer elevated; it is set only when
                // Utils.IsVerbSupported returns true.
                if (Utils.IsVerbSupported())
                {
                    info.Verb = "runas";
                }
                Process p = new Process();
                p.StartInfo = info;
                p.Start();
                // Close goes through Window_Closing, including its backup confirmation and
                // shutdown steps.
                Close();
            }
        }

        void MainWindow_UpdateAvailable()
        {
            bool? result = MessageWindow.ShowQuestion(this, BMEXI18N.update, BMEXI18N.new_version_available);
            if (result == true)
            {
                // The result of the download comes back through the DownloadSucceeded or
                // DownloadFailed handlers.
                Updater.Get().StartDownload();
            }
        }

        /// <summary>
        /// The page is pushed before CurrentPage is assigned, so the setter sees the new stack
        /// depth when it decides whether to show the back button. IPage pages receive Opened after
        /// they are displayed. Duplicate pages are allowed, so callers such as the info and
        /// settings buttons check the current page themselves.
        /// </summary>
        public void Navigate(Page page)
        {
            pages.Push(page);
            CurrentPage = page;
            if (page is IPage)
            {
                ((IPage)page).Opened();
            }
            
        }

        public void NavigateBack()
        {
            if (pages.Count <= 1)
            {
                return;
            }
            if ((CurrentPage is IPage))
            {
                // An IPage can refuse to be left by returning false, and the stack then stays as
                // it is. The page revealed by the pop is not sent Opened again.
                if (!((IPage)CurrentPage).NavigateBack())
                    return;
            }
            pages.Pop();
            CurrentPage = pages.Peek();
        }

        public bool CanNavigateBack
        {
            get
            {
                return pages.Count > 1;
            }
        }

        /// <summary>
        /// Returns the top of the stack, and null only when the stack is empty. The private setter
        /// only updates the display and never touches the stack, so callers push or pop first.
        /// </summary>
        public Page CurrentPage
        {
            get
            {
                if (pages.Count < 1)
                {
                    return null;
                }
                return pages.Peek();
            }
            private set
            {
                frameContent.Content = value;

                labelTitle.Content = value.Title;

                // The back button shows only when there is a page to return to.
                buttonBack.Visibility = this.CanNavigateBack ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Hides Window.Title, so a title set through a MainWindow reference also appears in the
        /// custom label. Each navigation overwrites that label with the page's own title.
        /// </summary>
        public new String Title
        {
            get
            {
                return base.Title;
            }
            set
            {
                labelTitle.Content = value;
                base.Title = value;
            }
        }

        /// <summary>
        /// Fullscreen is simply the maximized state. Setting it to its current value does nothing
        /// and raises no event. When leaving fullscreen, Window_StateChanged brings the bar back.
        /// </summary>
        public bool Fullscreen
        {
            get
            {
                return this.WindowState == WindowState.Maximized;
            }
            set
            {
                if (value == this.Fullscreen)
                    return;

                if (value == true)
                {
                    WindowState = WindowState.Maximized;
                    this.ShowBar(false);
                }
                else
                {
                    WindowState = WindowState.Normal;
                }
                if (FullscreenChanged != null)
                    FullscreenChanged();
            }
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            // In autostart the close button only hides the window, and the tray icon can show it
            // again; a real close comes from session end or another Close call.
            if (IsAutoStart())
            {
                Visibility = Visibility.Hidden;
                return;
            }
            this.Close();
        }

        private void ShowTrayIcon()
        {
            taskbarIcon = new TaskbarIcon();
            taskbarIcon.PopupActivation = PopupActivationMode.All;
            // The icon is read from a resource embedded in the BRINONOR assembly.
            System.IO.Stream iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/BRINONOR;component/BRINONORLogo 32x32.ico")).Stream;
            taskbarIcon.Icon = new Icon(iconStream);
            taskbarIcon.ToolTipText = BMEXI18N.brinonor_click_here_to_open;
            // An icon made in code shows only once created; false keeps Efficiency Mode off.
            taskbarIcon.ForceCreate(false);
            // Tray clicks only make the window visible again; they do not change WindowState.
            taskbarIcon.TrayLeftMouseDown += (sender, args) =>
            {
                Visibility = Visibility.Visible;
            };
            taskbarIcon.TrayBalloonTipClicked += (sender, args) =>
            {
                Visibility = Visibility.Visible;
            };
        }

        private void buttonMinimize_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                WindowState = WindowState.Minimized;
            }
        }

        private void buttonMaximize_Click(object sender, RoutedEventArgs e)
        {
            Fullscreen = !Fullscreen;
        }

        public static MainWindow Get()
        {
            return instance;
        }

        private void buttonBack_Click(object sender, RoutedEventArgs e)
        {
            NavigateBack();
        }

        private void labelTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging the bar row moves the window. DragMove needs the left button to be pressed,
            // which this event ensures.
            DragMove();
        }

        private void buttonInfo_Click(object sender, RoutedEventArgs e)
        {
            // Clicking info while the about page is already on top does nothing, so no duplicate
            // page is pushed.
            if (CurrentPage.GetType() == typeof(AboutPage)) return;
            Navigate(new AboutPage());
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                ShowBar(false);
            }
            else
            {
                ShowBar(true);
            }
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.Fullscreen)
            {
                // In fullscreen the bar appears while the pointer is within the top 50 px, which
                // matches the bar height, and hides again below that.
                if (e.GetPosition(null).Y < 50)
                {
                    ShowBar(true);
                }
                else
                {
                    ShowBar(false);
                }
            }
        }

        private void ShowBar(bool show)
        {
            if (show)
            {
                // Setting the height to 0 collapses the whole bar row, so the rows below move up.
                this.BarRow.Height = new GridLength(50);
                this.buttonBack.Visibility = this.CanNavigateBack ? Visibility.Visible : Visibility.Hidden;
            }
            else
            {
                this.BarRow.Height = new GridLength(0);
                this.buttonBack.Visibility = Visibility.Hidden;
            }
        }

        private void buttonTask_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPage.GetType() == typeof(ProgressPage)) return;
            Navigate(new ProgressPage());
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // On a normal start the window stays hidden while SplashWindow runs init. After
            // App.Init, the UI steps run through the window's dispatcher: show the window, send
            // any files given at launch, then subscribe to IPC before delivering pending messages.
            // That order lets messages held back during startup reach the handler.
            if (!IsAutoStart())
            {
                Visibility = Visibility.Hidden;
                Action init = () =>
                {
                    App.Init(Dispatcher);
                    Dispatcher.Invoke(new Action(() =>
                    {
                        this.Visibility = Visibility.Visible;
                        if (App.IsSend())
                        {
                            SendFiles(App.GetSendFiles());
                        }
                        IPCNotify.Get().Notify += MainWindow_IPCNotify;
                        IPCNotify.Get().DeliverPendingMessages();
                    }));
                };
                new SplashWindow(init).Show();
            }
        }

        private void buttonSettings_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPage is SettingsPage) return;
            Navigate(new SettingsPage());
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The fade runs only on a real change.
            bool show = (bool)e.NewValue;
            bool oldShow = (bool)e.OldValue;
            if (show == oldShow) return;
            DoubleAnimation animation = new DoubleAnimation();
            animation.Duration = new Duration(new TimeSpan(0, 0, 0, 2));
            // All two seconds are spent accelerating, so the fade starts slowly and ends fast.
            // Showing animates Opacity up from 0, and hiding animates it down to 0.
            animation.AccelerationRatio = 1.0;
            if (show)
            {
                animation.From = 0;
                animation.To = 100;
            }
            else
            {
                animation.From = 100;
                animation.To = 0;
            }
            BeginAnimation(OpacityProperty, animation);
        }

    }
}
