namespace CALSARIX.Webdav {
	using System;
	using System.Security;
	using System.Xml;
	using log4net;

	using SecurityElement = System.Security.SecurityElement;

	/// <summary>
	/// Miscellaneous helper functions
	/// </summary>
	class XMLUtils {
		/// <summary>
		/// Returns the node name without the namespace prefix
		/// </summary>
		/// <returns>the node name</returns>
		internal static string GetNodeName(XmlNode node) {
			var name = node.Name;
			if (name.Contains(":")) name = name.Substring(name.IndexOf(':') + 1);
			return name;
		}
		
		/// <summary>
		/// Removes the namespace prefix from a name.
		/// </summary>
		public static string RemovePrefix(string name) {
			if (name.Contains(":")) name = name.Substring(name.IndexOf(':') + 1);
			return name;
		}

		/// <summary>
		/// Returns first child node with name name
		/// using "local names" only, not fully qualified
		/// names, from the WebDAV(S) point of view.
		///
		/// If the child node is not found, the method returns null
		/// </summary>
		/// <returns>the child node</returns>
		internal static XmlNode GetChildNode(XmlNode node, string childName) {
			var childNodes = node.ChildNodes;
			for (var i = 0; i < childNodes.Count; i++) {
				var childNode = childNodes[i];
				if (GetNodeName(childNode).Equals(childName)) {
					return childNode;
				}
			}
			return null;
		}

		/// <summary>
		/// Escapes a string for inserting into an XML value string.
		/// </summary>
		/// <param name="value">the value string</param>
		/// <returns>the escaped string</returns>
		internal static string Escape(string value) {
			return SecurityElement.Escape(value);
		}
		
		/// <summary>
		/// Returns the prefix mapped to a namespace URI within the XML reader.
		/// </summary>
		internal static string GetPrefix(XmlReader reader, string ns) {
			if (!reader.HasAttributes) {
				return null;
			}
			try {
				for (int i = 0; i < reader.AttributeCount; i++) {
					reader.MoveToAttribute(i);
					var name = reader.Name;
					var value = reader.Value;
					if (name.StartsWith("xmlns:") && value.Equals(ns)) {
						return name.Substring("xmlns:".Length);
					}
				}
				return null;
			} finally {
				reader.MoveToElement();
			}
		}
		
		internal static void CheckMissing(object value, string tag) {
			if (value == null) {
				throw new Exception("missing " + tag);
			}
		}
		
		internal static void CheckDuplicate(object value, string tag) {
			if (value != null) {
				throw new Exception("duplicate " + tag);
			}
		}
	}
}
