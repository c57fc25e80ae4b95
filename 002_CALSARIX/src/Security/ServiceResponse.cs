/*
 * Base for response documents, holding the RequestAnswer a response was built with; Parse picks
 * the subclass by the root's prefix-free name, AccessResponse being the only one known.
 */
namespace CALSARIX.Security {
	using System;
	using System.Xml;
	
	using log4net;
	
	using XMLUtils = CALSARIX.Webdav.XMLUtils;
	
	using SecurityResponseResult = CALSARIX.Security.Protocol.SecurityResponseResult;

	public abstract class ServiceResponse {
		private static readonly ILog logger = LogManager.GetLogger("ServiceResponse");
		
		public RequestAnswer RequestAnswer { get; private set; }
		
		public abstract string Format();
		
		public ServiceResponse(RequestAnswer requestAnswer) {
			RequestAnswer = requestAnswer;
		}
		
		public static ServiceResponse Parse(RequestAnswer requestAnswer, string content) {
			var xmlDoc = new XmlDocument();
			// Malformed content makes LoadXml throw XmlException before any dispatch.
			xmlDoc.LoadXml(content);
			var root = xmlDoc.DocumentElement;
			var name = XMLUtils.GetNodeName(root);
			if (name.Equals("AccessResponse")) {
				return AccessResponse.Parse(requestAnswer, xmlDoc);
			} else {
				logger.ErrorFormat("Parse: invalid root {0}", root.Name);
				throw new Exception("Invalid root " + root.Name);
			}
		}
		
		public SecurityResponseResult Result {
			get {
				// Allow maps to Succeeded and Deny to Denied; Wait and any other value fall back
				// to Pending.
				switch (RequestAnswer) {
				case RequestAnswer.Allow:
					return SecurityResponseResult.Succeeded;
				case RequestAnswer.Deny:
					return SecurityResponseResult.Denied;
				case RequestAnswer.Wait:
					return SecurityResponseResult.Pending;
				default:
					return SecurityResponseResult.Pending;
				}
			}
		}
	}
}
