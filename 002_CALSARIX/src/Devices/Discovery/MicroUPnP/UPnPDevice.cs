namespace CALSARIX.Devices.Discovery.MicroUPnP
{
    /// <summary>
    /// Device
    /// </summary>
    internal class UPnPDevice
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="uuid"></param>
        /// <param name="deviceType"></param>
        /// <param name="services"></param>
        public UPnPDevice(string uuid, string deviceType, params UPnPService[] services)
            : this(uuid, "schemas-upnp-org", deviceType, services)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="uuid"></param>
        /// <param name="domain"></param>
        /// <param name="deviceType"></param>
        /// <param name="services"></param>
        public UPnPDevice(string uuid, string domain, string deviceType, params UPnPService[] services)
        {
            Uuid = uuid;
            BootId = new System.Random().Next(10000);
            ConfigId = 1;
            Domain = domain;
            DeviceType = deviceType;
            Services = services;
        }

        /// <summary>
        /// UUID
        /// </summary>
        internal string Uuid { get; private set; }

        /// <summary>
        /// Boot id
        /// </summary>
        internal int BootId { get; set; }

        /// <summary>
        /// Configuration id
        /// </summary>
        internal int ConfigId { get; set; }

        /// <summary>
        /// Type of device
        /// </summary>
        internal string DeviceType { get; private set; }

        /// <summary>
        /// Domain where device is running
        /// </summary>
        internal string Domain { get; private set; }

        /// <summary>
        /// URL where device info is available
        /// </summary>
        internal string Location { get; set; }

        /// <summary>
        /// Device friendly name
        /// </summary>
        internal string FriendlyName { get; set; }

        /// <summary>
        /// Device manufacturer
        /// </summary>
        internal string Manufacturer { get; set; }

        /// <summary>
        /// Device manufacturer URL
        /// </summary>
        internal string ManufacturerURL { get; set; }

        /// <summary>
        /// Device model description
        /// </summary>
        internal string ModelDescription { get; set; }

        /// <summary>
        /// Device model name
        /// </summary>
        internal string ModelName { get; set; }

        /// <summary>
        /// Device services
        /// </summary>
        internal UPnPService[] Services { get; private set; }

        /// <summary>
        /// Find service by type
        /// </summary>
        /// <param name="type">Service type</param>
        /// <returns>Found service or null</returns>
        internal UPnPService FindServiceByType(string type)
        {
            foreach (UPnPService service in this.Services)
            {
                if (type != null && type.Equals(service.ServiceType))
                {
                    return service;
                }
            }
            return null;
        }
    }
}
