/*
 * Response to an access request: it carries the RequestAnswer, an optional message and a copy of
 * the request's content entries. Later transfers are checked against those entries by location,
 * type and length. Format and Parse handle only the Message element, so the entries never travel
 * in the XML. They are filled on the side that owns the request through
 * CopyEntriesFromAccessRequest.
 */
using System;
using System.Text;
using CALSARIX.Webdav;
using System.Xml;
using log4net;

namespace CALSARIX.Security {
	public class AccessResponse : ServiceResponse {
		private static readonly ILog logger = LogManager.GetLogger("AccessResponse");

		public const string ACCESS_RESPONSE = "AccessResponse";

		private const string LIFETIME = "Lifetime";
		private const string MESSAGE = "Message";

		public AccessResponse(RequestAnswer requestAnswer) : this(requestAnswer, null) {
		}
		
		public AccessResponse(RequestAnswer requestAnswer, string message) : base(requestAnswer) {
			this.Message = message;
		}

		public AccessRequest.ContentEntry[] ContentEntries { get; private set; }

		/// <summary>
		/// Sum of all entry lengths, or 0 when there are no entries; for example, entries of 100
		/// and 250 bytes give 350.
		/// </summary>
		public long TotalSize {
			get {
				if (ContentEntries == null) {
					return 0;
				}
				long size = 0;
				foreach (AccessRequest.ContentEntry ce in ContentEntries) {
					size += ce.ContentLength;
				}
				return size;
			}
		}

		public string Message { get; private set; }

		/// <summary>
		/// Requires the request to have a non-null entry array. The stored array is rebuilt with
		/// the same length, and each slot holds the entry's Clone() cast with as.
		/// </summary>
		public void CopyEntriesFromAccessRequest(AccessRequest accessRequest) {
			this.ContentEntries = new AccessRequest.ContentEntry[accessRequest.ContentEntries.Length];
			for (int i = 0; i < accessRequest.ContentEntries.Length; i++) {
				ContentEntries[i] = accessRequest.ContentEntries[i].Clone() as AccessRequest.ContentEntry;
			}
		}

		/// <summary>
		/// Both arrays null counts as the same request and exactly one null does not. Otherwise the
		/// lengths must match and the entries must be equal pair by pair in order.
		/// </summary>
		public bool IsSameAccessRequest(AccessRequest accessRequest) {
			if ((ContentEntries == null) && (accessRequest.ContentEntries == null)) {
				return true;
			} else if ((ContentEntries == null) || (accessRequest.ContentEntries == null)) {
				return false;
			} else if (ContentEntries.Length != accessRequest.ContentEntries.Length) {
				return false;
			}
			int i = 0;
			foreach (AccessRequest.ContentEntry ce in ContentEntries) {
				if (!ce.Equals(accessRequest.ContentEntries[i])) {
					return false;
				}
				i++;
			}
			return true;
		}

		/// <summary>
		/// The first entry whose Location matches decides the result, and both type and length must
		/// match it. For example, an entry for "a" with length 10 checked with 12 logs a warning
		/// and gives false. No entries or no matching location also gives false.
		/// </summary>
		public bool CheckContentEntryAccess(string location, string contentType, long contentLength) {
			if (ContentEntries == null) {
				return false;
			}
			foreach (AccessRequest.ContentEntry ce in ContentEntries) {
				if (ce.Location.Equals(location)) {
					bool ret = true;
					if (!ce.ContentType.Equals(contentType)) {
						logger.Warn("CheckContentEntry: possible an attack, invalid contentType for " + location + ", expected " + ce.ContentType + " , but was " + contentType);
						ret = false;
					}
					if (!ce.ContentLength.Equals(contentLength)) {
						logger.Warn("CheckContentEntry: possible an attack, invalid contentLength for " + location + ", expected " + ce.ContentLength + " , but was " + contentLength);
						ret = false;
					}
					return ret;
				}
			}
			return false;
		}

		/// <summary>
		/// Writes only the Message element, and leaves it out when Message is null.
		/// </summary>
		public override string Format() {
			StringBuilder buf = new StringBuilder();
			XMLFormatUtils.PrintXmlStart(buf, "utf-8");

			XMLFormatUtils.PrintTag(buf, ACCESS_RESPONSE);
			if (this.Message != null) {
				XMLFormatUtils.PrintTag(buf, MESSAGE, Message);
			}
			XMLFormatUtils.PrintTagClose(buf, ACCESS_RESPONSE);
			return buf.ToString();
		}

		/// <summary>
		/// The root element name is not checked here. Only element children named Message are read,
		/// and each is passed through XMLUtils.CheckDuplicate before it overwrites the value.
		/// </summary>
		public static ServiceResponse Parse(RequestAnswer requestAnswer, XmlDocument doc) {
			XmlElement root = doc.DocumentElement;
			AccessResponse ar = new AccessResponse(requestAnswer);
			XmlNodeList children = root.ChildNodes;
			for (int i = 0; i < children.Count; i++) {
				XmlNode node = children[i];
				if (node.NodeType == XmlNodeType.Element) {
					string name = node.Name;
					if (name.Equals(MESSAGE)) {
						XMLUtils.CheckDuplicate(ar.Message, MESSAGE);
						ar.Message = node.InnerText;
					}
				}
			}
			return ar;
		}
	}
}
