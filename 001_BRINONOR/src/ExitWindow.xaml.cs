/*
 * Shows a window while a given action runs on a background thread, then closes itself when the
 * action ends, whether it finishes or throws.
 */
using System;
using System.Windows;

namespace BRINONOR
{
    /// <summary>
    /// Interaktionslogik für ExitWindow.xaml
    /// </summary>
    public partial class ExitWindow : Window
    {
        Action exitAction;
        System.Threading.Thread thread;

        public ExitWindow(Action exitAction)
        {
            InitializeComponent();
            this.exitAction = exitAction;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The thread starts only once the window has loaded, so the window is on screen before
            // the work begins. Exceptions from the action are discarded. The finally block always
            // closes the window, and routes Close through the dispatcher so it runs on the
            // window's thread.
            thread = new System.Threading.Thread(() => {
                try
                {
                    exitAction.Invoke();
                }
                catch (Exception) { }
                finally
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        this.Close();
                    }));
                }
            });
            thread.Start();
        }
    }
}
