/*
 * Pairs a peer's DeviceInfo with run-time state: online and paired flags, advertised service ids
 * and a socket address. Name and Id read through DeviceInfo, so they need it to be non-null.
 * Setting Online or Paired to a new value raises the matching event synchronously on the setting
 * thread; setting the same value raises nothing. Equality and hashing rest only on DeviceInfo, so
 * two instances with equal info compare equal whatever their flags. CopyInfo refreshes discovered
 * data from another instance and leaves the flags alone.
 */
using System;
using System.Net;
using System.Windows.Threading;

namespace CALSARIX.Devices
{
    /// <summary>
    /// Device consists of it's DeviceInfo, advertised over DevicesProvider,
    /// and run-time data, such as paired and online.
    /// </summary>
    public class Device
    {
        public event DeviceOnlineChangedDelegate OnlineChanged;
        public event DevicePairedChangedDelegate PairedChanged;

        /// <summary>
        /// Dispatcher for the events (PairedChanged and OnlineChanged). The events are delivered
        /// by the thread, that changes the states.
        /// </summary>
        public Dispatcher EventsDispatcher { get; set; }

        public Device(DeviceInfo deviceInfo)
        {
            this.DeviceInfo = deviceInfo;
        }

        public String Name
        {
            get
            {
                return DeviceInfo.DeviceName;
            }
        }

        public String Id
        {
            get
            {
                return DeviceInfo.DeviceId;
            }
        }

        public DeviceInfo DeviceInfo { get; internal set; }

        /// <summary>
        /// Checks each id with case-sensitive string equality; with no ids recorded, it reports
        /// false.
        /// </summary>
        public bool HasService(string serviceId)
        {
            if (ServiceIds == null)
            {
                return false;
            }

            foreach (string id in ServiceIds)
            {
                if (id.Equals(serviceId)) return true;
            }
            return false;
        }

        internal string[] ServiceIds { get; set; }

        private bool online;

        public bool Online
        {
            get
            {
                return online;
            }
            internal set
            {
                // The old value is captured first so the change can be detected. The field is
                // still updated when nobody is subscribed.
                bool oldValue = online;
                online = value;

                if (oldValue == value || OnlineChanged == null)
                {
                    return;
                }

                // Handlers run on the caller's thread after the field is written, so they already
                // read the new value.
                OnlineChanged(this);
            }
        }

        private bool paired;

        public bool Paired
        {
            get
            {
                return paired;
            }
            internal set
            {
                bool oldValue = paired;
                paired = value;

                if (oldValue == value || PairedChanged == null)
                {
                    return;
                }

                PairedChanged(this);
            }
        }

        public IPEndPoint SocketAddress { get; set; }

        /// <summary>
        /// Copies information, available to the device, that was discovered at the
        /// time other device were instantiated. The information that was available
        /// at the time of device creation, is not copied.
        /// </summary>
        /// <param name="other"></param>
        public void CopyInfo(Device other)
        {
            // This is a reference comparison, not the overridden Equals, so an equal but distinct
            // instance is still copied from.
            if (this == other)
            {
                return;
            }

            ServiceIds = other.ServiceIds;
            SocketAddress = other.SocketAddress;
            // The copy constructor gives this instance its own DeviceInfo object. The ServiceIds
            // array above, in contrast, is shared by reference.
            DeviceInfo = new DeviceInfo(other.DeviceInfo);
        }

        public override string ToString()
        {
            return "Device [deviceInfo=" + DeviceInfo + ", paired=" + paired + ", online="
                 + online + ", socketAddress=" + SocketAddress + ", serviceIds=" + Utils.PrintArray(ServiceIds) + "]";
        }

        public override int GetHashCode()
        {
            // For example, a DeviceInfo hash of 5 gives 31 * 1 + 5 = 36, and a null DeviceInfo
            // gives 31. This agrees with Equals, which compares only DeviceInfo.
            int prime = 31;
            int result = 1;
            result = prime * result + ((DeviceInfo == null) ? 0 : DeviceInfo.GetHashCode());
            return result;
        }

        public override bool Equals(Object obj)
        {
            if (this == obj)
                return true;
            if (obj == null)
                return false;
            // Exact type comparison means a subclass instance never equals a plain Device, even
            // with the same info.
            if (GetType() != obj.GetType())
                return false;
            Device other = (Device)obj;
            if (DeviceInfo == null)
            {
                if (other.DeviceInfo != null)
                    return false;
            }
            else if (!DeviceInfo.Equals(other.DeviceInfo))
                return false;
            return true;
        }
    } 
}
