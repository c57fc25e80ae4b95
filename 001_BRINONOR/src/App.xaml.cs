/*
 * Starts the program. A second start hands Send (with its files) or ShowWindow to the running one
 * and ends. Otherwise MainWindow opens and calls Init for the start-up work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using BRINONOR.Share;
using BRINONOR.Storage;

namespace BRINONOR
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static readonly ILog logger = LogManager.GetLogger("App");

        private const String LOG_FILE = "BRINONOR.log";

        protected override void OnStartup(StartupEventArgs e)
        {
            if (Utils.IsAppRunning(Process.GetCurrentProcess().MainModule.FileName))
            {
                if (IsSend())
                {
                    IPCNotify.Send(BRINONOR.MainWindow.NOTIFY_SEND, GetSendFiles());
                }
                else
                {
                    IPCNotify.Send(BRINONOR.MainWindow.NOTIFY_SHOW_WINDOW);
                }
                // No MainWindow for this start.
                StartupUri = null;
                Shutdown();
                return;
            }

            // Listens from the start, so messages sent while the splash runs are held.
            IPCNotify.Get();
            Updater.Dispatcher = Dispatcher;
            base.OnStartup(e);
        }

        /// <summary>
        /// Runs on the UI thread with -autostart, else on the splash's worker thread. The shared
        /// folders are loaded before the device starts, which registers them with its services.
        /// </summary>
        internal static void Init(Dispatcher dispatcher)
        {
            PatternLayout layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            FileAppender appender = new FileAppender();
            appender.File = Settings.APP_PATH + "\\" + LOG_FILE;
            appender.Layout = layout;
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);
            logger.Info("Init");

            ContentSharingFactory.Load();
            BackupList.Dispatcher = dispatcher;
            CALSARIXObjects.Get().Start(dispatcher);
            BackupList.Get().Load();
            // the elements' images belong to the UI thread
            dispatcher.Invoke(new Action(() => ContentStorageFactory.Get().Load()));
            RemoteThumbnaiManager.Get().Start();
            ThumbnaiStorage.Get().Start();
        }

        internal static bool IsSend()
        {
            return Array.IndexOf(Utils.GetCommandLineArgs(), Settings.SEND) >= 0;
        }

        /// <summary>
        /// The arguments after -send.
        /// </summary>
        internal static string[] GetSendFiles()
        {
            List<String> args = new List<String>(Utils.GetCommandLineArgs());
            int index = args.IndexOf(Settings.SEND);
            return args.GetRange(index + 1, args.Count - index - 1).ToArray();
        }
    }
}
