/*
 * Base for request documents: Parse strips any namespace prefix from the root name and hands the
 * document to the matching subclass parser, AccessRequest being the only one; any other root is
 * logged and thrown.
 */
namespace CALSARIX.Security {
	using System;
	using System.Xml;
	
	using log4net;
	
	using XMLUtils = CALSARIX.Webdav.XMLUtils;

	public abstract class ServiceRequest {
		private static readonly ILog logger = LogManager.GetLogger("ServiceRequest");
		
		public abstract string Format();
		
		public static ServiceRequest Parse(string content) {
			var xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(content);
			var root = xmlDoc.DocumentElement;
			var name = XMLUtils.GetNodeName(root);
			if (name.Equals(AccessRequest.ACCESS_REQUEST)) {
				return AccessRequest.Parse(xmlDoc);
			} else {
				logger.ErrorFormat("Parse: invalid root {0}", root.Name);
				throw new Exception("Invalid root " + root.Name);
			}
		}
		
		public override string ToString() {
			return Format();
		}
	}
}
