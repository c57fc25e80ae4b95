/*
 * Tray balloon form of the pairing prompt: the PairingControl for one device inside a bordered
 * box.
 */
using System.Windows.Controls;
using CALSARIX.Devices;

namespace BRINONOR.Controls
{
    /// <summary>
    /// Interaction logic for PairingBaloonControl.xaml
    /// </summary>
    public partial class PairingBaloonControl : UserControl
    {
        public PairingBaloonControl(Device device)
        {
            InitializeComponent();

            pairingControl.Device = device;
        }
    }
}
