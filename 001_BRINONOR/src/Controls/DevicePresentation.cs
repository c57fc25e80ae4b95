/*
 * Wraps a Device for display binding, exposing its name, manufacturer and model plus icons for its
 * device type and online status. Wrappers are cached in a static dictionary and handed out through
 * ForDevice, so a device gets one wrapper and one OnlineChanged subscription. When the device
 * reports an online change, the wrapper raises PropertyChanged for StatusIcon so bound views read
 * the online or offline icon again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using CALSARIX.Devices;
using System.Windows.Media.Imaging;


namespace BRINONOR.Controls
{
    public class DevicePresentation : INotifyPropertyChanged
    {
        static readonly BitmapImage pcIcon = new BitmapImage(new Uri(@"pack://application:,,,/BRINONOR;component/Graphics/PC.png"));
        static readonly BitmapImage smartphoneIcon = new BitmapImage(new Uri(@"pack://application:,,,/BRINONOR;component/Graphics/Smartphone.png"));
        static readonly BitmapImage tabletIcon = new BitmapImage(new Uri(@"pack://application:,,,/BRINONOR;component/Graphics/Tablet.png"));
        static readonly BitmapImage offlineIcon = new BitmapImage(new Uri(@"pack://application:,,,/BRINONOR;component/Graphics/Offline.png"));
        static readonly BitmapImage onlineIcon = new BitmapImage(new Uri(@"pack://application:,,,/BRINONOR;component/Graphics/Online.png"));
        /// <summary>
        /// Cache behind ForDevice, keyed by the Device's own equality; this class adds entries but
        /// never removes them.
        /// </summary>
        static readonly Dictionary<Device, DevicePresentation> devicePresentations = new Dictionary<Device, DevicePresentation>();

        Device device;

        private DevicePresentation(Device device)
        {
            this.device = device;
            device.OnlineChanged += device_OnlineChanged;
        }

        private void device_OnlineChanged(Device device)
        {
            OnlineChanged();
        }

        public Device Device { get { return device; } }
        public string Name { get { return device.Name; } }
        public string Manufacturer { get { return device.DeviceInfo.Manufacturer; } }
        public string Model { get { return device.DeviceInfo.Model; } }

        public BitmapImage TypeIcon
        {
            get { return GetTypeIcon(Device.DeviceInfo.DeviceType); }
        }

        public BitmapImage StatusIcon
        {
            get { return device.Online ? onlineIcon : offlineIcon; }
        }

        public static BitmapImage GetTypeIcon(DeviceType type)
        {
            switch (type)
            {
                case DeviceType.PC: return pcIcon;
                case DeviceType.Smartphone: return smartphoneIcon;
                case DeviceType.Tablet: return tabletIcon;
            }
            // Any DeviceType other than PC, Smartphone or Tablet yields null, so a bound image
            // shows nothing.
            return null;
        }

        public void OnlineChanged()
        {
            // Only StatusIcon is announced; TypeIcon, Name and the other properties raise no
            // change notification.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("StatusIcon"));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        internal static DevicePresentation ForDevice(Device device)
        {
            if (!devicePresentations.ContainsKey(device))
            {
                devicePresentations[device] = new DevicePresentation(device);
            }
            return devicePresentations[device];
        }
    }
}
