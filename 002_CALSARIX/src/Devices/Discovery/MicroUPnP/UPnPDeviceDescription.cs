/*
 * Converts between a UPnP device description XML document and a UPnPDevice with its services.
 * Format writes the document by hand into a StringBuilder through the PrintTag helpers, which
 * write an opening tag, raw text and a closing tag and do no escaping of their own. Parse loads
 * the XML, checks the root element and passes the first device child to ParseDeviceNode.
 * ParseDeviceNode reads the device fields and hands the serviceList to ParseServicesNode and
 * ParseServiceNode. When parsed, the type and id strings are split on colons into domain and name
 * parts, and Format rebuilds them in the same urn shape.
 */
using CALSARIX.Webdav;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace CALSARIX.Devices.Discovery.MicroUPnP
{
    class UPnPDeviceDescription
    {
        /// <summary>
        /// Element names of a device description. The parse methods compare node names to these
        /// with ordinal Equals, so case and spelling must match the XML exactly.
        /// </summary>
        public const string SPECVERSION = "specVersion";
        public const string MAJOR = "major";
        public const string MINOR = "minor";
        public const string DEVICETYPE = "deviceType";
        public const string FRIENDLYNAME = "friendlyName";
        public const string MANUFACTURER = "manufacturer";
        public const string MANUFACTURERURL = "manufacturerURL";
        public const string MODELDESCRIPTION = "modelDescription";
        public const string MODELNAME = "modelName";
        public const string UDN = "UDN";
        public const string SERVICELIST = "serviceList";
        public const string SERVICE = "service";
        public const string SERVICETYPE = "serviceType";
        public const string SERVICEID = "serviceId";
        public const string SCPDURL = "SCPDURL";
        public const string CONTROLURL = "controlURL";
        public const string EVENTSUBURL = "eventSubURL";
        public const string DEVICELIST = "deviceList";
        public const string DEVICE = "device";
        public const string PRESENTATIONURL = "presentationURL";

        /// <summary>
        /// Builds the description text for one device in a fixed tag order: specVersion 1.1, then
        /// the device block, whose serviceList holds one service element per entry of
        /// device.Services. Only the friendly name, manufacturer, manufacturer URL, model
        /// description and model name go through XMLUtils.Escape; the type, id and URL values are
        /// written as they are.
        /// </summary>
        public static string Format(UPnPDevice device)
        {
            var _out = new StringBuilder();
            // Line breaks follow only the XML declaration and the root start tag, and every later
            // element is appended on the same line.
            _out.Append(@"<?xml version=""1.0""?>").Append("\r\n");
            _out.Append(@"<root xmlns=""urn:schemas-upnp-org:device-1-0"" configId=""")
                .Append(device.ConfigId).Append(
                @""">").Append("\r\n");
            PrintTag(_out, SPECVERSION);
            PrintTag(_out, MAJOR, "1");
            PrintTag(_out, MINOR, "1");
            PrintTagClose(_out, SPECVERSION);
            PrintTag(_out, DEVICE);
            // Domain "schemas-upnp-org" and DeviceType "MediaServer:1" give
            // "urn:schemas-upnp-org:device:MediaServer:1", the same string that ParseDeviceNode
            // splits back into those two parts.
            PrintTag(_out, DEVICETYPE, "urn:" + device.Domain + ":device:" + device.DeviceType);
            PrintTag(_out, FRIENDLYNAME, XMLUtils.Escape(device.FriendlyName));
            PrintTag(_out, MANUFACTURER, XMLUtils.Escape(device.Manufacturer));
            // The manufacturer URL and model description are left out entirely when null, and
            // ParseDeviceNode does not read either element.
            if (device.ManufacturerURL != null)
                PrintTag(_out, MANUFACTURERURL, XMLUtils.Escape(device.ManufacturerURL));
            if (device.ModelDescription != null)
                PrintTag(_out, MODELDESCRIPTION, XMLUtils.Escape(device.ModelDescription));
            PrintTag(_out, MODELNAME, XMLUtils.Escape(device.ModelName));
            // ParseDeviceNode strips this "uuid:" prefix, so Uuid holds the bare identifier.
            PrintTag(_out, UDN, "uuid:" + device.Uuid);
            PrintTag(_out, SERVICELIST);
            foreach (var service in device.Services)
            {
                PrintTag(_out, SERVICE);
                PrintTag(_out, SERVICETYPE, "urn:" + service.Domain + ":service:" +
                    service.ServiceType);
                PrintTag(_out, SERVICEID, "urn:" + service.ServiceIdDomain + ":serviceId:" +
                    service.ServiceId);
                PrintTag(_out, SCPDURL, service.ScpdUrl);
                PrintTag(_out, CONTROLURL, service.ControlUrl);
                // A missing event URL still produces an empty eventSubURL element, and parsing
                // that element gives an empty string rather than null.
                PrintTag(_out, EVENTSUBURL, service.EventsSubUrl != null ? service.EventsSubUrl : "");
                PrintTagClose(_out, SERVICE);
            }
            PrintTagClose(_out, SERVICELIST);
            PrintTagClose(_out, DEVICE);
            PrintTagClose(_out, "root");
            return _out.ToString();
        }

        /// <summary>
        /// Writes the tag, the value and the closing tag. The value is appended unchanged, so text
        /// that may hold markup characters must be escaped by the caller, and a null value leaves
        /// an empty element.
        /// </summary>
        public static void PrintTag(StringBuilder _out, string tag, string value)
        {
            PrintTag(_out, tag);
            _out.Append(value);
            PrintTagClose(_out, tag);
        }

        public static void PrintTag(StringBuilder _out, string tag)
        {
            _out.Append("<" + tag + ">");
        }

        public static void PrintTagClose(StringBuilder _out, string tag)
        {
            _out.Append("</" + tag + ">");
        }

        public static UPnPDevice Parse(string deviceXml)
        {
            var doc = new XmlDocument();
            // With no resolver, LoadXml does not fetch any external DTD or entity that the
            // incoming text refers to.
            doc.XmlResolver = null;
            doc.LoadXml(deviceXml);
            XmlElement deviceNode = doc.DocumentElement;
            // Name includes any prefix, so a prefixed root such as u:root is rejected along with
            // any other name.
            if (!deviceNode.Name.Equals("root"))
            {
                logger.Error("parseDeviceXml: invalid root " + deviceNode.Name);
                throw new Exception("Invalid root " + deviceNode.Name);
            }
            XmlNodeList children = deviceNode.ChildNodes;
            // Only the first child named device is parsed. Later device elements and other
            // children of root are ignored, and a root with no device child throws.
            for (int i = 0; i < children.Count; i++)
            {
                XmlNode node = children[i];
                string name = node.Name;
                if (name.Equals(DEVICE))
                {
                    return ParseDeviceNode(node);
                }
            }
            throw new Exception("device node not found");
        }

        /// <summary>
        /// Reads the device fields from the children of a device element in any order and ignores
        /// unknown children. deviceType, UDN and friendlyName must be present, while manufacturer,
        /// modelName and the service list may be absent and then stay null.
        /// </summary>
        private static UPnPDevice ParseDeviceNode(XmlNode node)
        {
            string domain = null;
            string deviceType = null;
            string uuid = null;
            string friendlyName = null;
            string manufacturer = null;
            string modelName = null;
            UPnPService[] upnpServices = null;
            XmlNodeList children = node.ChildNodes;
            for (int i = 0; i < children.Count; i++)
            {
                XmlNode child = children[i];
                string name = child.Name;
                if (name.Equals(DEVICETYPE))
                {
                    // The check gets the value stored so far, before it is overwritten, so a
                    // repeated element is seen while the earlier value is still held. The same
                    // pattern guards every field below.
                    XMLUtils.CheckDuplicate(deviceType, DEVICETYPE);
                    deviceType = child.InnerText;
                    // "urn:schemas-upnp-org:device:MediaServer:1" splits into five parts with
                    // "device" at index 2, giving domain "schemas-upnp-org" and deviceType
                    // "MediaServer:1". A domain that contains a colon produces more than five
                    // parts and is rejected.
                    string[] split = deviceType.Split(new char[] { ':' });
                    if (split.Length != 5 || !DEVICE.Equals(split[2]))
                    {
                        throw new Exception("invalid deviceType " + deviceType);
                    }
                    domain = split[1];
                    deviceType = split[3] + ":" + split[4];
                }
                else if (name.Equals(UDN))
                {
                    XMLUtils.CheckDuplicate(uuid, UDN);
                    uuid = child.InnerText;
                    // The prefix is optional, and a UDN without it is kept whole.
                    if (uuid.StartsWith("uuid:"))
                    {
                        uuid = uuid.Substring("uuid:".Length);
                    }
                }
                else if (name.Equals(FRIENDLYNAME))
                {
                    XMLUtils.CheckDuplicate(friendlyName, FRIENDLYNAME);
                    friendlyName = child.InnerText;
                }
                else if (name.Equals(MANUFACTURER))
                {
                    XMLUtils.CheckDuplicate(manufacturer, MANUFACTURER);
                    manufacturer = child.InnerText;
                }
                else if (name.Equals(MODELNAME))
                {
                    XMLUtils.CheckDuplicate(modelName, MODELNAME);
                    modelName = child.InnerText;
                }
                else if (name.Equals(SERVICELIST))
                {
                    XMLUtils.CheckDuplicate(upnpServices, SERVICELIST);
                    upnpServices = ParseServicesNode(child);
                }
            }
            XMLUtils.CheckMissing(deviceType, DEVICETYPE);
            XMLUtils.CheckMissing(uuid, UDN);
            XMLUtils.CheckMissing(friendlyName, FRIENDLYNAME);
            // With no serviceList element, upnpServices is still null when it reaches the
            // constructor; an empty serviceList gives an empty array instead.
            var result = new UPnPDevice(uuid, domain, deviceType, upnpServices);
            result.FriendlyName = friendlyName;
            result.Manufacturer = manufacturer;
            result.ModelName = modelName;
            return result;
        }

        /// <summary>
        /// Builds one UPnPService per service child, in document order, and skips every other child
        /// node.
        /// </summary>
        private static UPnPService[] ParseServicesNode(XmlNode node)
        {
            var result = new List<UPnPService>();
            XmlNodeList children = node.ChildNodes;
            for (int i = 0; i < children.Count; i++)
            {
                XmlNode child = children[i];
                string name = child.Name;
                if (name.Equals(SERVICE))
                {
                    result.Add(ParseServiceNode(child));
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// serviceType, serviceId and SCPDURL are required, while controlURL and eventSubURL stay
        /// null when absent.
        /// </summary>
        private static UPnPService ParseServiceNode(XmlNode node)
        {
            string domain = null;
            string serviceType = null;
            string serviceId = null;
            string idDomain = null;
            string scpdUrl = null;
            string controlUrl = null;
            string eventSubUrl = null;
            XmlNodeList children = node.ChildNodes;
            for (int i = 0; i < children.Count; i++)
            {
                XmlNode child = children[i];
                string name = child.Name;
                if (name.Equals(SERVICETYPE))
                {
                    XMLUtils.CheckDuplicate(serviceType, SERVICETYPE);
                    serviceType = child.InnerText;
                    string[] split = serviceType.Split(new char[] { ':' });
                    if (split.Length != 5 || !SERVICE.Equals(split[2]))
                    {
                        throw new Exception("invalid serviceType " + serviceType);
                    }
                    domain = split[1];
                    serviceType = split[3] + ":" + split[4];
                }
                else if (name.Equals(SERVICEID))
                {
                    XMLUtils.CheckDuplicate(serviceId, SERVICEID);
                    serviceId = child.InnerText;
                    // "urn:upnp-org:serviceId:ContentDirectory" splits into four parts with
                    // "serviceId" at index 2, giving idDomain "upnp-org" and serviceId
                    // "ContentDirectory".
                    string[] split = serviceId.Split(new char[] { ':' });
                    if (split.Length != 4 || !SERVICEID.Equals(split[2]))
                    {
                        throw new Exception("invalid serviceId " + serviceId);
                    }
                    idDomain = split[1];
                    serviceId = split[3];
                }
                else if (name.Equals(SCPDURL))
                {
                    XMLUtils.CheckDuplicate(scpdUrl, SCPDURL);
                    scpdUrl = child.InnerText;
                }
                else if (name.Equals(CONTROLURL))
                {
                    XMLUtils.CheckDuplicate(controlUrl, CONTROLURL);
                    controlUrl = child.InnerText;
                }
                else if (name.Equals(EVENTSUBURL))
                {
                    XMLUtils.CheckDuplicate(eventSubUrl, EVENTSUBURL);
                    eventSubUrl = child.InnerText;
                }
            }
            XMLUtils.CheckMissing(serviceType, SERVICETYPE);
            XMLUtils.CheckMissing(serviceId, SERVICEID);
            XMLUtils.CheckMissing(scpdUrl, SCPDURL);
            // State variables are not read from the description, so the service gets an empty
            // variable array and only its URLs are set afterwards.
            var result = new UPnPService(domain, serviceType, serviceId, idDomain, new UPnPVariable[0]);
            result.ControlUrl = controlUrl;
            result.ScpdUrl = scpdUrl;
            result.EventsSubUrl = eventSubUrl;
            return result;
        }

        static readonly log4net.ILog logger =
            log4net.LogManager.GetLogger("UPnPDeviceDescription");
    }
}
