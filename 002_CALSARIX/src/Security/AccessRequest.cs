/*
 * Builds and reads an AccessRequest XML document that lists content entries, each with a location,
 * content type and length. Entries are held in insertion order for Format and are also indexed by
 * location, so a second entry for the same location is rejected. Parse walks the root's
 * ContentEntry children, ignoring other elements, and turns each one into an entry through
 * ParseContentEntry; ServiceRequest.Parse picks this parser when the root's local name is
 * ACCESS_REQUEST.
 */
namespace CALSARIX.Security {
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Xml;
	
	using log4net;
	
	using XMLUtils = CALSARIX.Webdav.XMLUtils;
	
	public class AccessRequest : ServiceRequest {
		private static readonly ILog logger = LogManager.GetLogger("AccessRequest");
		
		internal const string ACCESS_REQUEST = "AccessRequest";
		private const string CONTENT_ENTRY = "ContentEntry";
		private const string LOCATION = "Location";
		private const string CONTENT_TYPE = "ContentType";
		private const string CONTENT_LENGTH = "ContentLength";
		
		/// <summary>
		/// The ordered list drives Format and FindContentEntry; entriesLocations only guards
		/// uniqueness.
		/// </summary>
		private List<ContentEntry> entries = new List<ContentEntry>();
		private Dictionary<String, ContentEntry> entriesLocations = new Dictionary<String, ContentEntry>();
		
		public AccessRequest() {}
		
		public void AddContent(string location, string contentType, long contentLength) {
			AddContentEntry(new ContentEntry(location, contentType, contentLength));
		}

		public void AddContentEntry(ContentEntry contentEntry) {
			// A null location makes the dictionary lookup throw ArgumentNullException, so no
			// stored entry has a null Location.
			if (entriesLocations.ContainsKey(contentEntry.Location)) {
				throw new ArgumentException("Duplicate ContentEntry for location "+ contentEntry.Location);
			}
			entries.Add(contentEntry);
			entriesLocations[contentEntry.Location] = contentEntry;
		}
		
		/// <summary>
		/// A new array on each call, holding the same entry objects, which cannot be changed
		/// because their setters are private.
		/// </summary>
		public ContentEntry[] ContentEntries { get { return entries.ToArray(); } }
		
		/// <summary>
		/// Linear scan; locations are unique and non-null, so at most one entry matches, and null
		/// is returned when none does.
		/// </summary>
		public ContentEntry FindContentEntry(string location) {
			foreach (var ce in entries) {
				if (ce.Location.Equals(location)) {
					return ce;
				}
			}
			return null;
		}
		
		public override string Format() {
			var sb = new StringBuilder();
			XMLFormatUtils.PrintXmlStart(sb, "utf-8");
			XMLFormatUtils.PrintTag(sb, ACCESS_REQUEST);
			foreach (var ce in entries) {
				XMLFormatUtils.PrintTag(sb, CONTENT_ENTRY);
				XMLFormatUtils.PrintTag(sb, LOCATION, ce.Location);
				// A null content type leaves out the ContentType element; parsed entries always
				// have one, since ParseContentEntry requires it.
				if (ce.ContentType != null) {
					XMLFormatUtils.PrintTag(sb, CONTENT_TYPE, ce.ContentType);
				}
				XMLFormatUtils.PrintTag(sb, CONTENT_LENGTH, ""+ce.ContentLength);
				XMLFormatUtils.PrintTagClose(sb, CONTENT_ENTRY);
			}
			XMLFormatUtils.PrintTagClose(sb, ACCESS_REQUEST);
			return sb.ToString();
		}
		
		public static AccessRequest Parse(XmlDocument doc) {
			var root = doc.DocumentElement;
			var ar = new AccessRequest();
			var nodes = root.ChildNodes;
			for (int i = 0; i < nodes.Count; i++) {
				XmlNode node = nodes[i];
				if (node.NodeType == XmlNodeType.Element) {
					var name = node.Name;
					if (name.Equals(CONTENT_ENTRY)) {
						try {
							ar.AddContentEntry(ParseContentEntry(node, ar));
						} catch (ArgumentException ex) {
							// A duplicate location comes out as a plain Exception with the same
							// message.
							throw new Exception(ex.Message);
						}
					}
				}
			}
			return ar;
		}

		private static ContentEntry ParseContentEntry(XmlNode node, AccessRequest accessRequest) {
			string location = null;
			string contentType = null;
			string contentLengthText = null;
			var nodes = node.ChildNodes;
			for (int i = 0; i < nodes.Count; i++) {
				XmlNode child = nodes[i];
				if (child.NodeType == XmlNodeType.Element) {
					var name = child.Name;
					if (name.Equals(LOCATION)) {
						// Each tag may appear once: a second one finds its variable already set
						// and throws.
						XMLUtils.CheckDuplicate(location, LOCATION);
						location = child.InnerText;
					} else if (name.Equals(CONTENT_TYPE)) {
						XMLUtils.CheckDuplicate(contentType, CONTENT_TYPE);
						contentType = child.InnerText;
					} else if (name.Equals(CONTENT_LENGTH)) {
						XMLUtils.CheckDuplicate(contentLengthText, CONTENT_LENGTH);
						contentLengthText = child.InnerText;
					}
				}
			}
			XMLUtils.CheckMissing(location, LOCATION);
			XMLUtils.CheckMissing(contentType, CONTENT_TYPE);
			// An absent ContentLength counts as 0.
			if (contentLengthText == null) {
				contentLengthText = "0";
			}
			long contentLength = 0;
			try {
				// Non-numeric text such as "12a" is logged and rethrown; a number beyond the long
				// range raises OverflowException, which is not caught here.
				contentLength = Convert.ToInt64(contentLengthText);
			} catch (FormatException) {
				logger.WarnFormat("ParseContentEntry: invalid ContentLength value {0}", contentLengthText);
				throw new Exception("Invalid ContentLength value "+ contentLengthText);
			}
			return new ContentEntry(location, contentType, contentLength);
		}
		
		public class ContentEntry: ICloneable {
			public ContentEntry(string location, string contentType, long contentLength) {
				this.Location = location;
				this.ContentType = contentType;
				this.ContentLength = contentLength;
			}
			
			public string Location { get; private set; }
			public string ContentType { get; private set; }
			public long ContentLength { get; private set; }
			
			public override int GetHashCode() {
				var prime = 31;
				var result = 1;
				// Folds the 64-bit length into 32 bits by XORing its high half into its low half;
				// e.g. a length of 5 gives 5, so result becomes 31 + 5 = 36 before the type and
				// location are mixed in.
				result = prime * result + (int) (ContentLength ^ (ContentLength >> 32));
				result = prime * result + ((ContentType == null) ? 0 : ContentType.GetHashCode());
				result = prime * result + ((Location == null) ? 0 : Location.GetHashCode());
				return result;
			}

			/// <summary>
			/// Compares the same three fields the hash uses, so equal entries hash alike.
			/// </summary>
			public override bool Equals(object obj) {
				if (this == obj)
					return true;
				if (obj == null)
					return false;
				if (GetType() != obj.GetType())
					return false;
				var other = (ContentEntry) obj;
				if (ContentLength != other.ContentLength)
					return false;
				if (ContentType == null) {
					if (other.ContentType != null)
						return false;
				} else if (!ContentType.Equals(other.ContentType))
					return false;
				if (Location == null) {
					if (other.Location != null)
						return false;
				} else if (!Location.Equals(other.Location))
					return false;
				return true;
			}

			public object Clone() {
				return new ContentEntry(Location, ContentType, ContentLength);
			}
		}
	}
}
