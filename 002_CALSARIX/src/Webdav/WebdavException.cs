/*
 * Exception for WebDAV failures; Response is set only by the HTTPResponse constructor, whose
 * message reports its status.
 */
namespace CALSARIX.Webdav {
	using System;
	
	public class WebdavException : Exception {
		private HTTPResponse response;
		
		public WebdavException(HTTPResponse response) : base("HTTP status: " + response.Status) {
			this.response = response;
		}
		
		public WebdavException(string msg) : base(msg) {
		}
		
		public HTTPResponse Response { get{ return response; } }
	}
}
