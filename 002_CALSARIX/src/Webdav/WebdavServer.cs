/*
 * Sends each HTTP request and each upload callback to a WebDAV content handler, chosen by matching
 * the request path against "/" plus the handler's endpoint, with the root handler as the fallback.
 * Registered handlers are kept under sub-endpoint keys, and their endpoints are rebuilt whenever
 * the server's Endpoint changes. A handler is started when it is added, and stopped when it is
 * removed, replaced as root, or when the server stops. OPTIONS is answered by the server itself,
 * after each handler has added its own headers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using log4net;

namespace CALSARIX.Webdav
{
	/// <summary>
	/// WebDav Server.
	/// </summary>
	///
	public class WebdavServer : HTTPServer
	{
		public const string DEPTH = "Depth";
		public const string DESTINATION = "Destination";
		public const string INFINITY = "Infinity";

		private static readonly ILog logger = LogManager.GetLogger ("WebdavServer");

		private WebdavContentHandler rootContentHandler;

		/// <summary>
		/// Keys are sub-endpoints relative to Endpoint; each handler's own Endpoint is Endpoint +
		/// "/" + key, e.g. "dav" and "photos" give "dav/photos".
		/// </summary>
		private Dictionary<string, WebdavContentHandler> contentHandlers = new Dictionary<string, WebdavContentHandler> ();

		public WebdavServer (IPEndPoint socketAddress)
			: base (socketAddress)
		{
			this.HandleRequest += new HandleRequestDelegate (httpServer_HandleRequest);
			UploadHandler = new WebdavUploadHandler (this);
		}

		public WebdavServer () 
			: base ()
		{
			this.HandleRequest += new HandleRequestDelegate (httpServer_HandleRequest);
			UploadHandler = new WebdavUploadHandler (this);
		}

		/// <summary>
		/// Stops the root handler and every registered handler before the base server shuts down.
		/// </summary>
		public override void Stop() {
			if (rootContentHandler != null) {
				rootContentHandler.Stop ();
			}
			foreach (WebdavContentHandler contentHandler in contentHandlers.Values) {
				contentHandler.Stop ();
			}  
			base.Stop ();
		}

		private void httpServer_HandleRequest(HTTPServerRequest request, HTTPServerResponse response)
		{
			logger.Debug ("HandleRequest: " + request);

			// Null here only when no registered prefix matches and no root handler has been set.
			WebdavContentHandler contentHandler = GetContentHandlerForUri (request.Uri);
      
			if (contentHandler == null) {
				logger.Warn ("HandleRequest: no content handler for uri " + request.Uri);
				response.NotFound ();
				return;
			}
      
			// OPTIONS is answered by the server rather than the matched handler; methods without a
			// case write nothing to the response here.
			switch (request.Method)
			{
			case HTTPMethod.POST:
				contentHandler.POST (request, response);
				break;
			case HTTPMethod.GET:
				contentHandler.GET (request, response);
				break;
			case HTTPMethod.MKCOL:
				contentHandler.MKCOL (request, response);
				break;
			case HTTPMethod.PROPFIND:
				contentHandler.PROPFIND (request, response);
				break;
			case HTTPMethod.DELETE:
				contentHandler.DELETE (request, response);
				break;
			case HTTPMethod.PROPPATCH:
				contentHandler.PROPPATCH (request, response);
				break;
			case HTTPMethod.COPY:
        			contentHandler.COPY (request, response);
        			break;
      			case HTTPMethod.MOVE:
        			contentHandler.MOVE (request, response);
        			break;
        		case HTTPMethod.OPTIONS:
        			OPTIONS (response);
				break;
			}
		}        	
       	
		/// <summary>
		/// Builds the Allow list from every HTTPMethod enum name, joined with ", ", e.g. "OPTIONS,
		/// GET, ..."; names are appended as declared, without the GetMethodName mapping.
		/// </summary>
		private void OPTIONS (HTTPServerResponse response) {
			StringBuilder allowedMethods = new StringBuilder();
			int i = 0;
			foreach (string methodName in Enum.GetNames (typeof(HTTPMethod))) {
				if (i > 0) {
					allowedMethods.Append (", ");
				}
				allowedMethods.Append (methodName);
				i++;
			}
			// Handlers add their headers to the response before Allow and DAV are added and the
			// empty 200 body is written.
			if (rootContentHandler != null) {
				rootContentHandler.AddOptions (response);
			}        		
			foreach (WebdavContentHandler contentHandler in contentHandlers.Values) {
				contentHandler.AddOptions (response);
			}      		
			response.AddHeader ("Allow", allowedMethods.ToString ());
			response.AddHeader ("DAV", "1");        		
			response.Write (HTTPStatus.OK, "text/plain", "");        		
		}

		/// <summary>
		/// Plain prefix match on path and query. Handler endpoint "dav/photos" matches
		/// "/dav/photos/a.jpg", and also "/dav/photosX". When prefixes overlap, whichever handler
		/// the dictionary yields first wins.
		/// </summary>
		private WebdavContentHandler GetContentHandlerForUri(Uri uri) {
			string pathAndQuery = uri.PathAndQuery;
			foreach (WebdavContentHandler contentHandler in contentHandlers.Values) {
				if (pathAndQuery.StartsWith (GetContentHandlerPath (contentHandler))) {
					return contentHandler;
				}
			}
			return rootContentHandler;
		}

		protected string GetContentHandlerPath(WebdavContentHandler contentHandler) {
			return "/" + contentHandler.Endpoint;
		}

		/// <summary>
		/// Method called when an upload is received.
		/// </summary>
		///
		class WebdavUploadHandler: IUploadHandler {
			private WebdavServer webdavServer;

			public WebdavUploadHandler(WebdavServer webdavServer) {
				this.webdavServer = webdavServer;
			}

			/// <summary>
			/// Each upload callback repeats the same URI lookup. With no handler, AcceptFile
			/// answers FORBIDDEN, StoreFile returns null and GetUploadedSize returns 0; the other
			/// callbacks do nothing.
			/// </summary>
			public HTTPStatus AcceptFile(UploadRequest uploadRequest) {
				logger.Debug ("AcceptFile: " + uploadRequest);
				WebdavContentHandler contentHandler = webdavServer.GetContentHandlerForUri (uploadRequest.Uri);
				if (contentHandler == null) {
					return HTTPStatus.FORBIDDEN;
				}
				return contentHandler.AcceptFile (uploadRequest);
			}

			public System.IO.FileStream StoreFile(UploadRequest uploadRequest) {
				logger.Debug ("StoreFile: " + uploadRequest);
				WebdavContentHandler contentHandler = webdavServer.GetContentHandlerForUri (uploadRequest.Uri);
				if (contentHandler == null) {
					return null;
				}
				return contentHandler.StoreFile (uploadRequest);
			}

			public void CloseFile(UploadRequest uploadRequest, System.IO.FileStream fileSt) {
				logger.Debug ("CloseFile: " + uploadRequest);
				WebdavContentHandler contentHandler = webdavServer.GetContentHandlerForUri (uploadRequest.Uri);
				if (contentHandler == null) {
					return;
				}
				contentHandler.CloseFile (uploadRequest, fileSt);
			}

			public Int64 GetUploadedSize(UploadRequest uploadRequest) {
				logger.Debug ("GetUploadedSize: " + uploadRequest);
				WebdavContentHandler contentHandler = webdavServer.GetContentHandlerForUri (uploadRequest.Uri);
				if (contentHandler == null) {
					return 0;
				}
				return contentHandler.GetUploadedSize (uploadRequest);
			}

			public void FileReceived(UploadRequest uploadRequest) {
				logger.Debug ("FileReceived: " + uploadRequest);
				WebdavContentHandler contentHandler = webdavServer.GetContentHandlerForUri (uploadRequest.Uri);
				if (contentHandler == null) {
					return;
				}
				contentHandler.FileReceived (uploadRequest);
			}

			public void RequestError(UploadRequest uploadRequest, Exception e) {
				logger.Debug ("RequestError: " + uploadRequest, e);
				WebdavContentHandler contentHandler = webdavServer.GetContentHandlerForUri (uploadRequest.Uri);
				if (contentHandler == null) {
					return;
				}
				contentHandler.RequestError (uploadRequest, e);
			}

			public void RequestProgress(UploadRequest uploadRequest, long delta, long count) {
				WebdavContentHandler contentHandler = webdavServer.GetContentHandlerForUri (uploadRequest.Uri);
				if (contentHandler == null) {
					return;
				}
				contentHandler.RequestProgress (uploadRequest, delta, count);
			}
		}

		public string Endpoint {
			get	{ 
				return endpoint;
			} 
			// Re-derives every endpoint from the new value: the root handler takes it unchanged,
			// and each registered handler takes value + "/" + key.
			set {
				endpoint = value;
				if (rootContentHandler != null) {
					rootContentHandler.Endpoint = endpoint;
				}
        	        	foreach (string key in contentHandlers.Keys) {
					WebdavContentHandler contentHandler = contentHandlers [key];
					contentHandler.Endpoint = endpoint + "/" + key;
				}
			}
		}

		private string endpoint;

  		/// <summary>
  		/// Stops any previous root handler and gives the new one the server endpoint, or "" when
  		/// none is set; this setter does not start the new handler.
  		/// </summary>
  		public WebdavContentHandler RootContentHandler {
			set {
				if (rootContentHandler != null) {
					rootContentHandler.Stop ();
				}           		
				// set webdav content endpoint
				value.Endpoint = endpoint != null ? endpoint : "";
				rootContentHandler = value;
			}
		}

		/// <summary>
		/// A duplicate key throws before anything changes. The handler's endpoint is set and it is
		/// registered before Start, so it can already be matched by lookups while starting.
		/// </summary>
		public void AddContentHandler(string endpoint, WebdavContentHandler contentHandler) {       		
			if (contentHandlers.ContainsKey (endpoint)) {
				throw new ArgumentException ("endpoint " + endpoint + " already has content handler");
			}
			// set webdav content endpoint
			contentHandler.Endpoint = Endpoint + "/" + endpoint;
			contentHandlers [endpoint] = contentHandler;
			contentHandler.Start ();
		}

		/// <summary>
		/// Unknown endpoints are ignored. The handler is removed from the map before Stop, so new
		/// lookups no longer route to it.
		/// </summary>
		public void RemoveContentHandler(string endpoint) {
			if (contentHandlers.ContainsKey (endpoint)) {
				WebdavContentHandler contentHandler = contentHandlers [endpoint];
				contentHandlers.Remove (endpoint);
				contentHandler.Stop ();
			}
		}
	}
}
