/*
 * Converts between a service's state variables and SCPD XML text. Format writes an XML
 * declaration, a root element carrying the device's config id, a fixed spec version 1.1, and one
 * stateVariable entry per variable. The allowedValueList element appears only when the variable
 * has one. Parse loads the text, checks the root name, then walks the serviceStateTable,
 * stateVariable and allowedValueList children by exact element name. It ignores any other child
 * elements and finally replaces the service's variable array with what it found.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using log4net;
using CALSARIX.Webdav;

namespace CALSARIX.Devices.Discovery.MicroUPnP
{
    class UPnPServiceDescription
    {

        public const string SCPD = "scpd";
        public const string SERVICESTATETABLE = "serviceStateTable";
        public const string STATEVARIABLE = "stateVariable";
        public const string NAME = "name";
        public const string DATATYPE = "dataType";
        public const string DEFAULTVALUE = "defaultValue";
        public const string ALLOWEDVALUELIST = "allowedValueList";
        public const string ALLOWEDVALUE = "allowedValue";
        private static readonly ILog logger = LogManager.GetLogger("UPnPServiceDescription");

        public static string Format(UPnPDevice device, UPnPService service)
        {
            StringBuilder buf = new StringBuilder();
            buf.Append("<?xml version=\"1.0\"?>").Append("\r\n");
            // The configId attribute comes from the device, not the service, and the namespace is
            // the device schema.
            buf.Append("<" + SCPD + " xmlns=\"urn:schemas-upnp-org:device-1-0\" " + "configId=\"").Append(device.ConfigId).Append("\">").Append("\r\n");
            XMLFormatUtils.PrintTag(buf, "specVersion");
            XMLFormatUtils.PrintTag(buf, "major", "1");
            XMLFormatUtils.PrintTag(buf, "minor", "1");
            XMLFormatUtils.PrintTagClose(buf, "specVersion");
            XMLFormatUtils.PrintTag(buf, SERVICESTATETABLE);
            // Variables must be non-null here; an empty array produces an empty serviceStateTable
            // element.
            foreach (UPnPVariable v in service.Variables)
            {
                XMLFormatUtils.PrintTag(buf, STATEVARIABLE);
                XMLFormatUtils.PrintTag(buf, NAME, v.Name);
                XMLFormatUtils.PrintTag(buf, DATATYPE, v.DataType);
                XMLFormatUtils.PrintTag(buf, DEFAULTVALUE, v.DefaultValue);
                String[] vl = v.AllowedValueList;
                // A null list omits the allowedValueList element entirely, while an empty array
                // writes an empty list element.
                if (vl != null)
                {
                    XMLFormatUtils.PrintTag(buf, ALLOWEDVALUELIST);
                    foreach (string s in vl)
                    {
                        XMLFormatUtils.PrintTag(buf, ALLOWEDVALUE, s);
                    }
                    XMLFormatUtils.PrintTagClose(buf, ALLOWEDVALUELIST);
                }
                XMLFormatUtils.PrintTagClose(buf, STATEVARIABLE);
            }
            XMLFormatUtils.PrintTagClose(buf, SERVICESTATETABLE);
            XMLFormatUtils.PrintTagClose(buf, SCPD);
            return buf.ToString();
        }

        public static void Parse(UPnPService service, String scpdXml)
        {
            XmlDocument doc = new XmlDocument();
            // With a null resolver the document does not fetch external resources such as a
            // referenced DTD while loading.
            doc.XmlResolver = null;
            // Malformed text makes LoadXml throw XmlException before the root check below runs.
            doc.LoadXml(scpdXml);
            XmlElement scpd = doc.DocumentElement;

            // Name is the qualified name, so the comparison is exact and includes any prefix; a
            // root written as upnp:scpd fails this check.
            if (!scpd.Name.Equals(SCPD))
            {
                logger.Error("parse: invalid root " + scpd.Name);
                throw new Exception("Invalid root " + scpd.Name);
            }

            ParseScpdNode(service, scpd);
        }

        /// <summary>
        /// Parses &lt;scpd&gt; node
        /// </summary>
        /// <param name="service"></param>
        /// <param name="node"></param>
        private static void ParseScpdNode(UPnPService service, XmlNode node)
        {
            // Stays null when no serviceStateTable child exists, and the service's Variables then
            // become null.
            UPnPVariable[] varArr = null;

            XmlNodeList list = node.ChildNodes;
            for (int i = 0; i < list.Count; i++)
            {
                XmlNode childNode = list[i];
                String childNodeName = childNode.Name;
                if (childNodeName.Equals(SERVICESTATETABLE))
                {
                    // The earlier result is passed in: null on the first table and non-null on any
                    // later one. XMLUtils.CheckDuplicate judges the repeat from that.
                    XMLUtils.CheckDuplicate(varArr, SERVICESTATETABLE);
                    varArr = ParseServiceStateTableNode(childNode);
                }
            }
            // Replaces whatever variables the service held before parsing.
            service.Variables = varArr;
        }


        /// <summary>
        /// Parses &lt;serviceStateTable&gt; node
        /// </summary>
        /// <param name="node"></param>
        private static UPnPVariable[] ParseServiceStateTableNode(XmlNode node)
        {
            List<UPnPVariable> variables = new List<UPnPVariable>();
            XmlNodeList list = node.ChildNodes;
            for (int i = 0; i < list.Count; i++)
            {
                XmlNode childNode = list[i];
                String childNodeName = childNode.Name;
                // Other children, including whitespace and comment nodes, are skipped. A table
                // with no stateVariable returns an empty array.
                if (childNodeName.Equals(STATEVARIABLE))
                {
                    variables.Add(ParseStateVariable(childNode));
                }
            }
            return variables.ToArray();
        }

        private static UPnPVariable ParseStateVariable(XmlNode node)
        {
            // Each field starts null so a repeated child can be told from a first one. The
            // optional defaultValue and allowedValueList stay null when absent.
            string name = null;
            string dataType = null;
            string defaultValue = null;
            string[] allowedValueList = null;

            XmlNodeList list = node.ChildNodes;
            for (int i = 0; i < list.Count; i++)
            {
                XmlNode childNode = list[i];
                String childNodeName = childNode.Name;
                if (childNodeName.Equals(NAME))
                {
                    XMLUtils.CheckDuplicate(name, NAME);
                    // InnerText concatenates all text beneath the element, so any nested markup is
                    // flattened into one string.
                    name = childNode.InnerText;
                }
                else if (childNodeName.Equals(DATATYPE))
                {
                    XMLUtils.CheckDuplicate(dataType, DATATYPE);
                    dataType = childNode.InnerText;
                }
                else if (childNodeName.Equals(DEFAULTVALUE))
                {
                    XMLUtils.CheckDuplicate(defaultValue, DEFAULTVALUE);
                    defaultValue = childNode.InnerText;
                }
                else if (childNodeName.Equals(ALLOWEDVALUELIST))
                {
                    XMLUtils.CheckDuplicate(allowedValueList, ALLOWEDVALUELIST);
                    allowedValueList = ParseAllowedValueList(childNode);
                }
            }
            // Only name and dataType are checked as required, after the loop, so child order in
            // the XML does not matter.
            XMLUtils.CheckMissing(name, NAME);
            XMLUtils.CheckMissing(dataType, DATATYPE);

            return new UPnPVariable(name, dataType, defaultValue, allowedValueList);
        }

        private static string[] ParseAllowedValueList(XmlNode node)
        {
            List<string> allowedValueList = new List<string>();
            XmlNodeList list = node.ChildNodes;
            for (int i = 0; i < list.Count; i++)
            {
                XmlNode childNode = list[i];
                String childNodeName = childNode.Name;
                if (childNodeName.Equals(ALLOWEDVALUE))
                {
                    allowedValueList.Add(childNode.InnerText);
                }
            }
            // Returns an empty array rather than null for a list with no allowedValue children;
            // Format would then write an empty list element.
            return allowedValueList.ToArray();
        }


        public UPnPServiceDescription()
        {
        }
    }
}
