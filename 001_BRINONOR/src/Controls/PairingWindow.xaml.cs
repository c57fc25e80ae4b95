/*
 * Dialog that shows the pairing control for one device. It is owned by the main window and can be
 * dragged by pressing the left mouse button on its grid.
 */
using System.Windows;
using System.Windows.Input;
using BRINONOR.I18N;
using CALSARIX.Devices;

namespace BRINONOR.Controls
{
    public partial class PairingWindow : Window
    {
    	public PairingWindow(Device device)
    	{
			Owner = MainWindow.Get();
        	InitializeComponent();
        	
        	labelTitle.Content = BMEXI18N.pairing;
        	pairingControl.Device = device;
    	}
    	
    	void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    	{
    		DragMove();
    	}
    }
}
