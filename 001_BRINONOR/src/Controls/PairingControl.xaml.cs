/*
 * Pairing prompt for one device: shows the device's icon and name, and on Allow swaps the buttons
 * for a generated code the user enters on the device, plus a Close button. Allow stores the code
 * for the device through the local device and then answers YES. Deny answers NO and closes the
 * prompt at once. Device must be set before any button is clicked, since every handler uses it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BRINONOR.I18N;

namespace BRINONOR.Controls
{
    /// <summary>
    /// Interaction logic for PairingControl.xaml
    /// </summary>
    public partial class PairingControl : UserControl
    {
        private CALSARIX.Devices.Device device;

        public PairingControl()
        {
            InitializeComponent();
        }

        public CALSARIX.Devices.Device Device
        {
            get { return device; }
            // The setter needs a non-null device. It fills the %device% placeholder from the XAML
            // text with the device name.
            set
            {
                device = value;

                imageDevice.Source = DevicePresentation.GetTypeIcon(device.DeviceInfo.DeviceType);
                labelMessage.Text = labelMessage.Text.Replace("%device%", device.Name);
            }
        }

        private void buttonAllow_Click(object sender, RoutedEventArgs e)
        {
            // Removing the message also removes the Allow and Deny buttons, so neither can be
            // clicked again.
            panelContent.Children.Clear();
            string password = CALSARIX.Utils.GenerateRandomNumberPassword(5);

            TextBlock tbInfo = new TextBlock();
            tbInfo.Foreground = (Brush)FindResource("Foreground");
            tbInfo.Text = BMEXI18N.enter_pair_password_on_device.Replace("%device%", device.Name);
            tbInfo.FontSize = 18;
            tbInfo.TextWrapping = TextWrapping.Wrap;
            tbInfo.TextAlignment = TextAlignment.Center;
            tbInfo.HorizontalAlignment = HorizontalAlignment.Stretch;
            tbInfo.Height = 64;
            panelContent.Children.Add(tbInfo);

            Label lblPassword = new Label();
            lblPassword.Content = password;
            lblPassword.FontWeight = System.Windows.FontWeights.Bold;
            lblPassword.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            panelContent.Children.Add(lblPassword);

            Button button = new Button();
            button.Style = FindResource("RoundButton") as Style;
            button.Background = new SolidColorBrush(Color.FromRgb(121, 170, 55));
            button.Foreground = Brushes.White;
            button.Content = BMEXI18N.close;
            button.Width = 100;
            button.Height = 32;
            button.Click += new RoutedEventHandler(buttonClose_Click);
            panelContent.Children.Add(button);
            

            // The code is stored for the device before the YES answer is given. Close only
            // dismisses the prompt and sends no further answer.
            CALSARIXObjects.Get().LocalDevice.SetDevicePairPassword(device, password);
            NotificationHelper.Get().SetAnswer(device, CALSARIX.Security.RequestAnswer.Allow);
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            NotificationHelper.Get().CloseUserNotify(device);
        }

        private void buttonDeny_Click(object sender, RoutedEventArgs e)
        {
            NotificationHelper.Get().SetAnswer(device, CALSARIX.Security.RequestAnswer.Deny);
            NotificationHelper.Get().CloseUserNotify(device);
        }
    }
}
