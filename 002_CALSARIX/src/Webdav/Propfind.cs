/*
 * Models the body of a WebDAV PROPFIND request as one of three kinds: allprop with optional
 * include names, propname, or prop with a list of property names. It parses that body from XML and
 * writes it back out. Parse loads the XML, checks the root and walks its direct children. It then
 * requires that exactly one kind was given and that include appears only with allprop. Names come
 * from XMLUtils.GetNodeName, and duplicates inside include or prop are rejected with
 * WebdavException.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace CALSARIX.Webdav
{
    public class Propfind
    {
        private PropfindType type;
        private string[] includes;
        private string[] props;

        public Propfind(PropfindType type, string[] strings)
        {
            this.type = type;
            // The array goes to includes for Allprop and to props for Prop. For Propname it is
            // dropped.
            if (type == PropfindType.Allprop) this.includes = strings;
            else if (type == PropfindType.Prop) this.props = strings;
        }

        public Propfind(PropfindType type)
        {
            this.type = type;
        }

        private static readonly ILog logger = LogManager.GetLogger(typeof(Propfind).Name);

        public static Propfind Parse(string content)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities that the document
            // references.
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(content);
            }
            catch (Exception e)
            {
                // Only the parser's message is kept, and the original exception is not attached.
                throw new WebdavException(e.Message);
            }
            XmlElement root = doc.DocumentElement;
            if (!XMLUtils.GetNodeName(root).Equals("propfind"))
            {
                logger.Error("parse: invalid root " + XMLUtils.GetNodeName(root));
                throw new WebdavException("Invalid root " + XMLUtils.GetNodeName(root));
            }

            PropfindType? type = null;
            string[] includes = null;
            string[] props = null;

            XmlNodeList childNodes = root.ChildNodes;
            // Children whose name matches none of the four names are skipped without error.
            for (int i = 0; i < childNodes.Count; i++)
            {
                XmlNode child = childNodes[i];
                if (XMLUtils.GetNodeName(child).Equals("allprop"))
                {
                    // type is shared by allprop, propname and prop, so a second one of any of
                    // them, in any order, is rejected.
                    if (type != null)
                    {
                        logger.Error("parse: propname with allprop or prop is found");
                        throw new WebdavException("propname with allprop or prop is found");
                    }
                    type = PropfindType.Allprop;
                }
                else if (XMLUtils.GetNodeName(child).Equals("propname"))
                {
                    if (type != null)
                    {
                        logger.Error("parse: propname with allprop or prop is found");
                        throw new WebdavException("propname with allprop or prop is found");
                    }
                    type = PropfindType.Propname;
                }
                else if (XMLUtils.GetNodeName(child).Equals("include"))
                {
                    if (includes != null)
                    {
                        logger.Error("parse: duplicate include");
                        throw new WebdavException("Duplicate include");
                    }
                    // include may appear before allprop, so whether it is allowed is checked only
                    // after the loop.
                    includes = ParseInclude(child);
                }
                else if (XMLUtils.GetNodeName(child).Equals("prop"))
                {
                    if (type != null)
                    {
                        logger.Error("parse: propname with allprop or prop is found");
                        throw new WebdavException("propname with allprop or prop is found");
                    }
                    type = PropfindType.Prop;
                    props = ParseProps(child);
                }
            }
            // An empty propfind, or one holding only include, fails here.
            if (type == null)
            {
                logger.Error("parse: no allprop, propname or prop is found");
                throw new WebdavException("No allprop, propname or prop is found");
            }
            // Example: a body with include and prop children passes the loop but fails here,
            // because type is Prop.
            if (type != PropfindType.Allprop && includes != null)
            {
                logger.Error("parse: include found with type not allprop");
                throw new WebdavException("Include found with type not allprop");
            }
            // includes stays null when allprop came without include, and Format then leaves the
            // include element out.
            if (type == PropfindType.Prop) return new Propfind((PropfindType)type, props);
            else if (type == PropfindType.Allprop) return new Propfind((PropfindType)type, includes);
            else return new Propfind((PropfindType)type);
        }

        private static string[] ParseInclude(XmlNode node)
        {
            List<string> includes = new List<string>();
            XmlNodeList childNodes = node.ChildNodes;
            for (int i = 0; i < childNodes.Count; i++)
            {
                XmlNode child = childNodes[i];
                string include = XMLUtils.GetNodeName(child);
                // Names are compared exactly, so names differing only in case both pass. Children
                // named a, b, a throw on the second a.
                if (includes.Contains(include))
                {
                    logger.Error("parse: duplicate include " + include);
                    throw new WebdavException("Duplicate include " + include);
                }
                includes.Add(include);
            }
            return includes.ToArray();
        }

        private static string[] ParseProps(XmlNode node)
        {
            List<string> props = new List<string>();
            XmlNodeList childNodes = node.ChildNodes;
            for (int i = 0; i < childNodes.Count; i++)
            {
                XmlNode child = childNodes[i];
                string prop = XMLUtils.GetNodeName(child);
                // The same duplicate rule as ParseInclude applies, and prop names keep their
                // document order.
                if (props.Contains(prop))
                {
                    logger.Error("parse: duplicate prop " + prop);
                    throw new WebdavException("Duplicate prop " + prop);
                }
                props.Add(prop);
            }
            return props.ToArray();
        }

        public PropfindType Type
        {
            get { return type; }
        }

        public string[] Includes
        {
            get { return includes; }
        }

        public string[] Props
        {
            get { return props; }
        }

        public string Format()
        {
            StringBuilder buf = new StringBuilder();
            // Output always uses the DAV: namespace with prefix D, whatever namespaces the request
            // was parsed from.
            buf.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n");
            buf.Append("<D:propfind xmlns:D=\"DAV:\">\n");
            switch (type)
            {
                case PropfindType.Allprop:
                    buf.Append("<D:allprop/>\n");
                    if (includes != null)
                    {
                        buf.Append("<D:include>\n");
                        foreach (var include in includes)
                        {
                            // Include names are written as given, without the D: prefix that prop
                            // names get below.
                            buf.Append("<").Append(include).Append("/>\n");
                        }
                        buf.Append("</D:include>\n");
                    }
                    break;
                case PropfindType.Propname:
                    buf.Append("<D:propname/>\n");
                    break;
                case PropfindType.Prop:
                    buf.Append("<D:prop>\n");
                    foreach (var prop in props)
                    {
                        // Example: props getcontentlength and displayname produce a D:prop element
                        // holding D:getcontentlength and D:displayname, one per line.
                        buf.Append("<D:").Append(prop).Append("/>\n");
                    }
                    buf.Append("</D:prop>\n");
                    break;
            }
            buf.Append("</D:propfind>");
            return buf.ToString();
        }
    }
}
