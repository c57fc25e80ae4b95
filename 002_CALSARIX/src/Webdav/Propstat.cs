/*
 * Holds one WebDAV propstat: an href, a property map from name to value, and a status line whose
 * HTTP status is derived each time it is set. Format writes these as a D:propstat fragment with
 * one element per property and the escaped status line. Property values are inserted into the
 * output as stored, so escaping is decided when a property is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security;

namespace CALSARIX.Webdav
{
    /// <summary>
    /// Webdav Propstat element
    /// </summary>
    public class Propstat
    {
        private String statusLine;
        /// <summary>
        /// Values are stored as raw XML. AddProp escapes name and value first, while
        /// AddPropNoEscape and the three-argument constructor keep them as given.
        /// </summary>
        protected Dictionary<string, string> props = new Dictionary<string, string>();
               
        /// <summary>
        /// With this constructor StatusLine stays null until assigned.
        /// </summary>
        public Propstat(String href)
        {
            Href = href;
        }

        public Propstat(String href, Dictionary<string, string> props, string statusLine)
        {
            Href = href;
            // The caller's dictionary is referenced, not copied, so later AddProp calls change it
            // too.
            this.props = props;
            StatusLine = statusLine;
        }
        
        public String Href { get; set; }

        /// <summary>
        /// Adds a new propstat property
        /// 
        /// Use for textual properties and values
        /// 
        /// For binary data, use AddBase64Prop
        /// @param name property name
        /// @param value property value
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void AddProp(String name, String value)
        {
            AddPropNoEscape(XMLUtils.Escape(name), XMLUtils.Escape(value));
        }

        /// <summary>
        ///  Adds a new propstat property
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void AddPropNoEscape(String name, String value)
        {
            // Removing first makes this replace an existing property rather than throw, as
            // Dictionary.Add would on a duplicate key.
            if (props.ContainsKey(name))
            {
                props.Remove(name);
            }
            props.Add(name, value);
        }

        public String GetProp(String name)
        {
            if (!props.ContainsKey(name))
            {
                return null;
            }
            return props[name];
        }

        public bool IsCollection
        {
            get
            {
                // The property is looked up under the raw key resourcetype, the same key the
                // setter below writes.
                String resourceType = GetProp("resourcetype");
                if (resourceType == null)
                {
                    return false;
                }
                return WebdavProperties.IsCollection(resourceType);
            }
            set
            {
                if (value)
                {
                    // The value is raw markup, which is why it goes through AddPropNoEscape.
                    AddPropNoEscape("resourcetype", "<D:collection/>");
                }
                else
                {
                    // Format writes this empty value as a self-closing resourcetype element.
                    AddPropNoEscape("resourcetype", "");
                }
            }
        }

        public String StatusLine 
        { 
            get 
            { 
                return statusLine; 
            }
            set 
            { 
                statusLine = value;
                // Status is recomputed on every assignment, so it stays in step with the line.
                Status = HTTPResponse.GetStatusFromStatusLine(statusLine);
            }
        }

        public HTTPStatus Status { get; private set;}

        public String[] PropNames
        {
            get
            {
                return props.Keys.ToArray();
            }
        }

        public void Format(StringBuilder formatted)
        {
            formatted.Append("<D:propstat>\n");
            formatted.Append("<D:prop>\n");
            string propValue;
            // Properties appear in the dictionary's enumeration order.
            foreach (string propName in props.Keys)
            {
                propValue = props[propName];
                // A null or empty value produces a self-closing element; for example, resourcetype
                // with "" becomes <resourcetype/>.
                if (propValue != null && propValue.Length > 0)
                {
                    formatted.Append("<").Append(propName).Append(">");
                    formatted.Append(propValue);
                    formatted.Append("</").Append(propName).Append(">\n");

                }
                else
                {
                    formatted.Append("<").Append(propName).Append("/>\n");
                }
            }
            formatted.Append("</D:prop>\n");
            // Only the status line is escaped here, because property names and values were
            // escaped, or deliberately left raw, when they were added.
            formatted.Append("<D:status>").Append(SecurityElement.Escape(StatusLine)).Append("</D:status>\n");
            formatted.Append("</D:propstat>\n");
        }

        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            Format(b);
            return b.ToString();
        }
    }
}
