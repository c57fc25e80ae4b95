/*
 * Shows a splash window while a startup action runs on a worker thread, fading in and out, and
 * keeps the current device in a static holder.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using log4net;
using System.Windows.Media.Animation;
using CALSARIX.Devices;

namespace BRINONOR
{
	public partial class SplashWindow : Window
	{
		#region data
		private static readonly log4net.ILog logger = log4net.LogManager.GetLogger("SplashWindow");
		private Action initAction;
		private Thread thread;
		#endregion

		#region Constructor
		public SplashWindow(Action initAction)
		{
			InitializeComponent();
			this.initAction = initAction;
		}
		#endregion

		#region Window_Loaded
		private void Window_Loaded(object sender, RoutedEventArgs _e)
		{
			// Started from Loaded so the window is on screen before work begins. Errors are
			// logged, and the finally block closes the window on the UI thread whether or not the
			// action failed.
			thread = new Thread(() =>
			{
				try
				{
					initAction();
				}
				catch (Exception e)
				{
					logger.Error("exception in initAction", e);
				}
				finally
				{
					Dispatcher.Invoke(new Action(() =>
					{
						Close();
					}));
				}
			});
			thread.Start();
		}
		#endregion

		void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			bool show = (bool)e.NewValue;
			bool oldShow = (bool)e.OldValue;

			if (show == oldShow)
				return;

			DoubleAnimation anim = new DoubleAnimation();
			// Fades over five seconds, slower than the message dialog's two.
			anim.Duration = new Duration(new TimeSpan(0, 0, 0, 5));
			anim.AccelerationRatio = 1;

			if (show)
			{
				anim.From = 0;
				anim.To = 100;
			}
			else
			{
				anim.From = 100;
				anim.To = 0;
			}
			this.BeginAnimation(Window.OpacityProperty, anim);
		}
	}

    #region CurrentDevice
    public class CurrentDevice
    {
        #region
        /// <summary>
        /// Shared by all pages; Get returns null until Set is called.
        /// </summary>
        private static Device currentDevice;
        #endregion
        public static Device Get() { return currentDevice; }
        public static void Set(Device device) { currentDevice = device; }
    }
    #endregion

}
