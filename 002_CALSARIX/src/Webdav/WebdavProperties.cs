/*
 * Parses WebDAV multistatus XML into Propstat objects grouped by href, and writes them back out as
 * multistatus XML. Parse walks the document with a forward-only XmlReader and hands each response
 * to ParseResponse, which hands each propstat to ParsePropstat, which in turn hands the prop
 * element to ParseProps. Every level reads up to its own end tag and returns, leaving the shared
 * reader positioned for its caller to continue. The DAV namespace prefix is picked up while
 * reading and passed down, so the server may use any prefix. Parsed propstats go through
 * AddPropstat, which fills both the per-href map used by Format and the flat list returned by
 * GetPropstats.
 */
using System;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using CALSARIX;
using System.IO;
using log4net;

namespace CALSARIX.Webdav
{
	/// <summary>
	/// PROPFIND response for webdav resource
	/// multistatus parser and generator
	/// </summary>
	public class WebdavProperties
	{
		private static readonly ILog logger =
			LogManager.GetLogger("WebdavProperties");

		public const string XMLNS_DAV = "xmlns:D";
		public const string DAV_PREFIX = "D:";

		public const string DAV_NS = "DAV:";

		public const string MULTISTATUS = "multistatus";
		public const string RESPONSE = "response";
		public const string HREF = "href";
		public const string PROPSTAT = "propstat";
		public const string PROP = "prop";
		public const string STATUS = "status";
		public const string COLLECTION = "collection";

		public const string CREATIONDATE = "creationdate";
		public const string DISPLAYNAME = "displayname";
		public const string GETCONTENTLANGUAGE = "getcontentlanguage";
		public const string GETCONTENTLENGTH = "getcontentlength";
		public const string GETCONTENTTYPE = "getcontenttype";
		public const string GETETAG = "getetag";
		public const string GETLASTMODIFIED = "getlastmodified";
		public const string LOCKDISCOVERY = "lockdiscovery";
		public const string RESOURCETYPE = "resourcetype";
		public const string SUPPORTEDLOCK = "supportedlock";

		/// <summary>
		/// Standard DAV property names. ParseProps stores these without a namespace prefix, so
		/// callers can look them up by bare name.
		/// </summary>
		private static readonly HashSet<string> standardPropNames;

		static WebdavProperties()
		{
			standardPropNames = new HashSet<string>();
			standardPropNames.Add(CREATIONDATE);
			standardPropNames.Add(DISPLAYNAME);
			standardPropNames.Add(GETCONTENTLANGUAGE);
			standardPropNames.Add(GETCONTENTLENGTH);
			standardPropNames.Add(GETCONTENTTYPE);
			standardPropNames.Add(GETETAG);
			standardPropNames.Add(GETLASTMODIFIED);
			standardPropNames.Add(LOCKDISCOVERY);
			standardPropNames.Add(RESOURCETYPE);
			standardPropNames.Add(SUPPORTEDLOCK);
		}

		/// <summary>
		/// href ==> propstats
		/// </summary>
		private Dictionary<string, List<Propstat>> propstatsMap = new Dictionary<string, List<Propstat>>();
		/// <summary>
		/// Every propstat in the order it was added, kept apart from the grouping by href.
		/// </summary>
		private List<Propstat> allpropstats = new List<Propstat>();

		public WebdavProperties()
		{
		}

		public WebdavProperties(params Propstat[] propstats)
		{
			foreach (Propstat propstat in propstats)
				AddPropstat(propstat);
		}

		/// <summary>
		/// Parses webdav multistatus response
		/// </summary>
		/// <param name="content">XML content</param>
		public static WebdavProperties Parse(string content)
		{
			using (StringReader reader = new StringReader(content))
				return Parse(reader);
		}

		public static WebdavProperties Parse(Stream stream)
		{
			// Passing false turns off byte-order-mark detection, so the bytes are always decoded
			// with HTTPServer.ENCODING. Disposing the reader also disposes the stream.
			using (StreamReader reader = new StreamReader(stream, HTTPServer.ENCODING, false))
				return Parse(reader);
		}

		public static WebdavProperties Parse(TextReader textReader)
		{
			using (XmlReader reader = XmlReader.Create(textReader))
			{
				// expectedRootTag stays null until the first element is read, which marks that
				// element as the root to validate.
				string expectedRootTag = null;
				string davPrefix = null; // namespace prefix for dav
				string currentElement = null;
				string currentElementPrefix = null;
				WebdavProperties props = new WebdavProperties();

				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							{
								currentElement = reader.Name;
								// Whenever XMLUtils.GetPrefix yields a prefix for the DAV
								// namespace, it replaces davPrefix, so later IsTag checks match
								// the prefix the server actually chose.
								currentElementPrefix = XMLUtils.GetPrefix(reader, DAV_NS);
								if (currentElementPrefix != null)
									davPrefix = currentElementPrefix;

								if (expectedRootTag == null)
								{
									// The first element must be multistatus under the DAV prefix;
									// anything else is rejected with WebdavException before any
									// response is read.
									expectedRootTag = currentElement;
									// root
									if (!IsTag(expectedRootTag, davPrefix, MULTISTATUS))
									{
										logger.Error("Parse: invalid root element " + expectedRootTag);
										throw new WebdavException("Invalid root element");
									}
								}
								else if (IsTag(currentElement, davPrefix, RESPONSE))
									props.ParseResponse(reader, davPrefix);
							}
							break;
						case XmlNodeType.EndElement:
							{
								currentElement = reader.Name;
								currentElementPrefix = XMLUtils.GetPrefix(reader, DAV_NS);
								if (currentElementPrefix != null)
									davPrefix = currentElementPrefix;

								// Returning at the closing multistatus tag ignores whatever
								// follows it. A document that ends without that tag still returns
								// the responses read so far.
								if (IsTag(currentElement, davPrefix, MULTISTATUS))
								{
									// done
									return props;
								}
								currentElement = null;
							}
							break;
					} // switch reader.NodeType
				} // while
				return props;
			}
		}

		/// <summary>
		/// Reads one response element from the shared reader, starting just after its start tag and
		/// returning at its end tag. The href and the propstats it owns are collected along the
		/// way.
		/// </summary>
		private void ParseResponse(XmlReader reader, string davPrefix)
		{
			string currentElement = null;
			string currentElementPrefix = null;
			string href = null;
			while (reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Element:
						{
							currentElement = reader.Name;
							currentElementPrefix = XMLUtils.GetPrefix(reader, DAV_NS);
							if (currentElementPrefix != null)
								davPrefix = currentElementPrefix;

							if (IsTag(currentElement, davPrefix, HREF))
							{
								// The duplicate check runs when a second href start tag appears;
								// the value itself comes from the text node that follows.
								XMLUtils.CheckDuplicate(href, HREF);
							}
							else if (IsTag(currentElement, davPrefix, PROPSTAT))
							{
								// A propstat can only be attributed to a resource whose href came
								// earlier in the same response, so href is checked before the
								// propstat is parsed.
								XMLUtils.CheckMissing(href, HREF);
								AddPropstat(ParsePropstat(reader, davPrefix, href));
							}
						}
						break;
					case XmlNodeType.Text:
						if (IsTag(currentElement, davPrefix, HREF))
						{
							// The href text is URI-decoded here, so map keys and Propstat.Href
							// hold the decoded path.
							href = reader.Value;
							href = HTTPUtils.DecodeUriPath(href);
						}
						break;
					case XmlNodeType.EndElement:
						{
							currentElement = reader.Name;
							currentElementPrefix = XMLUtils.GetPrefix(reader, DAV_NS);
							if (currentElementPrefix != null)
								davPrefix = currentElementPrefix;

							if (IsTag(currentElement, davPrefix, RESPONSE))
							{
								// done
								return;
							}
							currentElement = null;
						}
						break;
					case XmlNodeType.Attribute:
						break;
				} // switch reader.NodeType
			} // while
		}

		/// <summary>
		/// Collects the props and the status of one propstat, and returns a Propstat for the given
		/// href at the propstat end tag.
		/// </summary>
		private Propstat ParsePropstat(XmlReader reader, string davPrefix, string href)
		{
			Dictionary<string, string> props = new Dictionary<string, string>();

			string status = null;
			string currentElement = null;
			string currentElementPrefix = null;
			while (reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Element:
						{
							currentElement = reader.Name;
							currentElementPrefix = XMLUtils.GetPrefix(reader, DAV_NS);
							if (currentElementPrefix != null)
								davPrefix = currentElementPrefix;

							if (IsTag(currentElement, davPrefix, PROP) && !reader.IsEmptyElement) // prop
							{
								ParseProps(reader, davPrefix, props);
							}
							else if (IsTag(currentElement, davPrefix, STATUS)) // status
							{
								XMLUtils.CheckDuplicate(status, STATUS);
							}
						}
						break;
					case XmlNodeType.Text:
						if (IsTag(currentElement, davPrefix, STATUS)) // status
						{
							status = reader.Value;
						}
						break;
					case XmlNodeType.EndElement:
						{
							currentElement = reader.Name;
							currentElementPrefix = XMLUtils.GetPrefix(reader, DAV_NS);
							if (currentElementPrefix != null)
								davPrefix = currentElementPrefix;

							if (IsTag(currentElement, davPrefix, PROPSTAT))
							{
								XMLUtils.CheckMissing(status, STATUS);
								return new Propstat(href, props, status);
							}
							currentElement = null;
						}
						break;
					case XmlNodeType.Attribute:
						break;
				}
			}
			// Reached only if the input ends inside a propstat; the same status check and the same
			// result apply as at its end tag.
			XMLUtils.CheckMissing(status, STATUS);
			return new Propstat(href, props, status);
		}

		/// <summary>
		/// Reads the children of one prop element into props and returns at the closing prop tag.
		/// Example: &lt;D:getetag&gt;x&lt;/D:getetag&gt; is stored under getetag, and an empty
		/// &lt;D:displayname/&gt; is stored under displayname with an empty value.
		/// &lt;Z:quota&gt;5&lt;/Z:quota&gt; keeps its full name Z:quota because it is not a
		/// standard DAV property.
		/// </summary>
		private void ParseProps(XmlReader reader, string davPrefix, Dictionary<string, string> props)
		{
			string currentElement = null;
			string currentElementPrefix = null;
			string currentPropName = null;
			string currentPropValue = "";

			string collectionTag = null;

			while (reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Element:
						{
							currentElement = reader.Name;
							currentElementPrefix = XMLUtils.GetPrefix(reader, DAV_NS);
							if (currentElementPrefix != null)
								davPrefix = currentElementPrefix;

							// The qualified resourcetype name under the current prefix, such as
							// D:resourcetype. It is used to recognise a collection marker inside
							// resourcetype.
							collectionTag = (davPrefix != null && davPrefix.Length > 0 ? davPrefix + ":" : "") + RESOURCETYPE;

							if (IsTag(currentElement, davPrefix, COLLECTION))
							{
								// A collection child inside resourcetype makes its value the fixed text
								// <D:collection/>, whatever prefix the server used. The closing
								// resourcetype tag stores it, so other markers beside it, such as a
								// calendar, stay inside resourcetype.
								if (currentPropName.Equals(collectionTag) || currentPropName.Equals(RESOURCETYPE))
								{
									currentPropValue = "<" + DAV_PREFIX + COLLECTION + "/>";
								}
							}
							else if (currentPropName == null) // property or namespace
							{
								// Only a first-level child of prop starts a property. Elements
								// nested inside a property value are skipped, but their text still
								// reaches the value.
								currentPropName = currentElement;
								currentPropValue = "";
								// An empty element produces no end tag event, so it is stored here
								// with an empty value.
								if (reader.IsEmptyElement)
								{
									string nonNsPropName = XMLUtils.RemovePrefix(currentPropName);
									if (IsStandardPropertyName(nonNsPropName))
										props[nonNsPropName] = currentPropValue;
									else
										props[currentPropName] = currentPropValue;

									currentPropName = null;
								}
							}
						}
						break;
					case XmlNodeType.Text:
						if (currentPropName != null)
							currentPropValue = reader.Value;
						break;
					case XmlNodeType.EndElement:
						{
							currentElement = reader.Name;
							currentElementPrefix = XMLUtils.GetPrefix(reader, DAV_NS);
							if (currentElementPrefix != null)
								davPrefix = currentElementPrefix;

							// The end tag is matched against the full qualified name the property
							// was opened with.
							if (currentElement.Equals(currentPropName))
							{
								string nonNsPropName = XMLUtils.RemovePrefix(currentPropName);
								if (IsStandardPropertyName(nonNsPropName))
									props[nonNsPropName] = currentPropValue;
								else
									props[currentPropName] = currentPropValue;

								currentPropName = null;
							}
							if (IsTag(currentElement, davPrefix, PROP))
								return;
						}
						break;
					case XmlNodeType.Attribute:
						break;
				} // switch reader.NodeType
			} // while
		}

		/// <summary>
		/// Loads the whole document into an XmlDocument; with XmlResolver set to null, no external
		/// resources are fetched while loading. Load errors become a WebdavException carrying the
		/// parser's message.
		/// </summary>
		[Obsolete("Use Parse()")]
		public static WebdavProperties ParseOld(string content)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			try
			{
				doc.LoadXml(content);
			}
			catch (Exception e)
			{
				throw new WebdavException(e.Message);
			}

			XmlElement multistatus = doc.DocumentElement;
			// Unlike Parse, this path compares names through XMLUtils.GetNodeName rather than
			// against a discovered prefix.
			if (!XMLUtils.GetNodeName(multistatus).Equals(MULTISTATUS))
				throw new WebdavException("Invalid root element");

			WebdavProperties props = new WebdavProperties();
			XmlNodeList ndlResponses = multistatus.ChildNodes;
			for (int i = 0; i < ndlResponses.Count; i++)
			{
				XmlNode child = ndlResponses[i];
				if (child.NodeType == XmlNodeType.Element && XMLUtils.GetNodeName(child).Equals(RESPONSE))
				{
					props.ParseResponse(child);
				}
			}

			return props;
		}

		[Obsolete()]
		private void ParseResponse(XmlNode node)
		{
			string href = null;
			XmlNodeList children = node.ChildNodes;
			for (int i = 0; i < children.Count; i++)
			{
				XmlNode child = children[i];
				if (child.NodeType == XmlNodeType.Element)
				{
					if (XMLUtils.GetNodeName(child).Equals(HREF))
					{
						if (href != null)
							throw new WebdavException("Duplicate href");

						// Unlike the reader-based path, this href is kept as it is, without URI
						// decoding.
						href = child.InnerText;
					}
					else if (XMLUtils.GetNodeName(child).Equals(PROPSTAT))
					{
						if (href == null)
							throw new WebdavException("Missing href");

						AddPropstat(ParsePropstat(href, child));
					}
				}
			}
		}

		[Obsolete()]
		private static Propstat ParsePropstat(string href, XmlNode nodePropstat)
		{
			Dictionary<string, string> props = new Dictionary<string, string>();
			string status = null;
			XmlNodeList children = nodePropstat.ChildNodes;
			for (int i = 0; i < children.Count; i++)
			{
				XmlNode child = children[i];
				if (child.NodeType == XmlNodeType.Element)
				{
					if (XMLUtils.GetNodeName(child).Equals(PROP))
					{
						ParseProps(props, child);
					}
					else if (XMLUtils.GetNodeName(child).Equals(STATUS))
					{
						if (status != null)
							throw new WebdavException("Duplicate status");

						status = child.InnerText;
					}
				}
			}
			if (status == null)
				throw new WebdavException("Missing status");

			return new Propstat(href, props, status);
		}

		[Obsolete()]
		private static void ParseProps(Dictionary<string, string> props, XmlNode propNode)
		{
			XmlNodeList children = propNode.ChildNodes;
			for (int i = 0; i < children.Count; i++)
			{
				XmlNode child = children[i];
				if (child.NodeType == XmlNodeType.Element)
				{
					string name = XMLUtils.GetNodeName(child);
					// resourcetype becomes <D:collection/> when it has a collection child and an
					// empty string otherwise. Every other property takes its inner text.
					if (name.Equals(RESOURCETYPE))
					{
						if (XMLUtils.GetChildNode(child, COLLECTION) != null)
							props[name] = "<" + DAV_PREFIX + COLLECTION + "/>";
						else
							props[name] = "";
					}
					else
						props[name] = child.InnerText;
				}
			}
		}

		/// <summary>
		/// Returns propstats
		/// </summary>
		public Propstat[] GetPropstats()
		{
			return allpropstats.ToArray();
		}

		/// <summary>
		/// Returns XML document with properties
		/// </summary>
		public string Format()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n");
			builder.Append("<D:multistatus xmlns:D=\"DAV:\">\n");
			// The output always uses the D prefix. Each href becomes one response holding all of
			// its propstats, with the href XML-escaped.
			foreach (string href in propstatsMap.Keys)
			{
				builder.Append("<D:response>\n");
				builder.Append("<D:href>").Append(XMLUtils.Escape(href)).Append("</D:href>\n");
				foreach (Propstat propstat in propstatsMap[href])
					propstat.Format(builder);
				builder.Append("</D:response>\n");
			}
			builder.Append("</D:multistatus>\n");
			return builder.ToString();
		}

		public void AddPropstat(Propstat propstat)
		{
			List<Propstat> hrefPropstats = null;
			// The first propstat for an href creates its list; later propstats for the same href
			// are appended to it.
			if (propstatsMap.ContainsKey(propstat.Href))
				hrefPropstats = propstatsMap[propstat.Href];
			else
			{
				hrefPropstats = new List<Propstat>();
				propstatsMap[propstat.Href] = hrefPropstats;
			}
			hrefPropstats.Add(propstat);
			allpropstats.Add(propstat);
		}

		/// <summary>
		/// Checks if response "resourcetype" element contains information that the resource is a collection
		/// </summary>
		/// <param name="resourceType">resourceType</param>
		/// <returns>True if resource is a collection</returns>
		public static bool IsCollection(string resourceType)
		{
			// Any text containing collection/> passes, so the <D:collection/> stored by the
			// parsers matches, as do forms with another prefix or none.
			return resourceType.Contains(":" + COLLECTION + "/>") || resourceType.Contains(COLLECTION + "/>");
		}

		public static bool IsStandardPropertyName(string propName)
		{
			return standardPropNames.Contains(propName);
		}

		/// <summary>
		/// Checks if tag name matches dav tag with optional prefix
		/// </summary>
		private static bool IsTag(string name, string prefix, string tag)
		{
			if (name == null)
				return false;

			// Example: prefix D and tag href give D:href. A null or empty prefix matches the bare
			// tag href.
			string davtag = (prefix != null && prefix.Length > 0 ? prefix + ":" : "") + tag;

			return name.Equals(davtag);
		}
	}
}
