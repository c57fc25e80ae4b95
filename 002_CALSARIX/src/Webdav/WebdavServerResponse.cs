using System.Text;

namespace CALSARIX.Webdav
{
	/// <summary>
	/// Webdav server response.
	/// </summary>
	public class WebdavServerResponse
	{

		/// <summary>
		/// Initializes a new instance of the <see cref="CALSARIX.Webdav.WebdavServerResponse"/> class.
		/// </summary>
		/// <param name="httpServerResponse">Http server response.</param>
		public WebdavServerResponse (HTTPServerResponse httpServerResponse)
		{
			HTTPServerResponse = httpServerResponse;
		}

		/// <summary>
		/// Gets the http server response.
		/// </summary>
		/// <value>The http server response.</value>
		public HTTPServerResponse HTTPServerResponse { get; private set; }

		/// <summary>
		/// Set result to not found.
		/// </summary>
		public void NotFound() {
			HTTPServerResponse.NotFound ();
		}

		/// <summary>
		/// Writes the start.
		/// </summary>
		/// <param name="additionalNs">Additional ns.</param>
		public void WriteStart(params string[] additionalNs) {
			HTTPServerResponse.Status = HTTPStatus.MULTI_STATUS;					
			HTTPServerResponse.AddHeader("content-type", "application/xml");            		
			HTTPServerResponse.BeginWriteChunked ();
			StringBuilder sb = new StringBuilder ();
			XMLFormatUtils.PrintXmlStart (sb, "utf-8");
			string[] xmlNs = new string[2 + additionalNs.Length];
			xmlNs [0] = "xmlns:D";
			xmlNs [1] = "DAV:";
			for (int i = 0; i < additionalNs.Length; i++) {
				xmlNs [i + 2] = additionalNs [i];
			}
			XMLFormatUtils.PrintTagWithAttributes (sb, "D:multistatus", xmlNs);
			HTTPServerResponse.WriteChunked (sb.ToString ());
		}

		/// <summary>
		/// Writes the propstat.
		/// </summary>
		/// <param name="propstat">Result.</param>
		public void WritePropstat(Propstat propstat) {
			WritePropstat (null, propstat);
		}

		/// <summary>
		/// Writes the propstat.
		/// </summary>
		/// <param name="baseUri">Base uri.</param>
		/// <param name="propstat">Propstat.</param>
		public void WritePropstat(string baseUri, Propstat propstat) {
			StringBuilder sb = new StringBuilder();
			string href = (baseUri != null ? baseUri : "") + propstat.Href;            	
			XMLFormatUtils.PrintTag (sb, "D:response");
			XMLFormatUtils.PrintTag (sb, "D:href", href);
			propstat.Format (sb);
			XMLFormatUtils.PrintTagClose(sb, "D:response");
			HTTPServerResponse.WriteChunked (sb.ToString ());
		}

		/// <summary>
		/// Writes the end.
		/// </summary>
		public void WriteEnd() {
			StringBuilder sb = new StringBuilder();
			XMLFormatUtils.PrintTagClose(sb, "D:multistatus");
			HTTPServerResponse.WriteChunked (sb.ToString());			
			HTTPServerResponse.WriteLastChunk ();
		}
	}
}
