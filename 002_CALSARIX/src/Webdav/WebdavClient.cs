/*
 * Sends WebDAV PROPFIND and REPORT requests, creating a new HTTPClient for each call. Each call
 * keeps its client in a field while the request runs, so CloseConnection can close it, and clears
 * the field afterwards. The socket filter, the request filter and the retransmit choice are copied
 * onto each client when it is created.
 */
using System;
using System.IO;
using CALSARIX;
using Microsoft.Win32;
using log4net;

namespace CALSARIX.Webdav
{
	/// <summary>
	/// WebDAV implementation
	/// </summary>
	public class WebdavClient
	{
		private static readonly ILog logger =
			LogManager.GetLogger("WebdavClient");

		private HTTPClient client = null;

		public WebdavClient()
		{
			this.SocketFilter = new DefaultSocketFilter();
		}

		/// <summary>
		/// Gets or sets the socket filter.
		/// </summary>
		/// <value>The socket filter.</value>
		public ISocketFilter SocketFilter {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the request filter.
		/// </summary>
		/// <value>The request filter.</value>
		internal IRequestFilter RequestFilter {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether a retransmitting HTTP client is used.
		/// </summary>
		/// <value><c>true</c> to use a retransmitting client; otherwise, <c>false</c>.</value>
		public bool Retransmit {
			get;
			set;
		}

		/// <summary>
		/// PROPFIND request
		/// </summary>
		/// <param name="uri">Path to resource</param>
		/// <returns>Webdav properties</returns>
		public WebdavProperties PROPFIND(string uri, int depth)
		{
			logger.Debug("PROPFIND: " + uri);

			// Only 0, 1 and -1 are accepted; -1 is sent as Depth: Infinity.
			if (depth != 0 && depth != 1 && depth != -1)
			{
				logger.Warn("PROPFIND: invalid depth value " + depth);
				throw new ArgumentException("Invalid depth value " + depth);
			}

			client = CreateHttpClient(uri);
			try
			{
				client.AddHeader("Depth", (depth != -1 ? "" + depth : "Infinity"));

				// The body is read and parsed before the response is disposed. Any status other
				// than 207 Multi-Status raises a WebdavException built from the response.
				using (HTTPResponse res = client.SendMethod(HTTPMethod.PROPFIND))
				{
					if (res.Status != HTTPStatus.MULTI_STATUS)
						throw new WebdavException(res);

					return WebdavProperties.Parse(res.ReadContent());
				}
			}
			finally
			{
				client = null;
			}
		}

		/// <summary>
		/// REPORT request
		/// </summary>
		/// <param name="uri">Path to resource</param>
		/// <returns>HTTP response with multistatus content</returns>
		public HTTPResponse REPORT(string uri, string request)
		{
			logger.Debug("REPORT: " + uri);

			client = CreateHttpClient(uri);
			try
			{
				client.AddHeader("Depth", "" + 1);
				// The response is returned undisposed, so the caller owns it and must dispose it
				// after reading the multistatus body.
				HTTPResponse webRes = client.SendMethod(HTTPMethod.REPORT, "application/xml", request);

				if (webRes.Status != HTTPStatus.MULTI_STATUS)
					throw new WebdavException(webRes);

				return webRes;
			}
			finally
			{
				client = null;
			}
		}

		/// <summary>
		/// Closes current connection
		/// </summary>
		public void CloseConnection()
		{
			// Does nothing when no request is in progress; any error raised while closing is
			// discarded.
			if (client != null)
			{
				try
				{
					client.CloseConnection();
				}
				catch (Exception)
				{
				}
			}
		}

		private HTTPClient CreateHttpClient(string uri)
		{
			// Filters are read when the client is created, so later changes to them take effect
			// from the next request.
			HTTPClient client = (Retransmit ? new HTTPClientRetransmit(uri) : new HTTPClient(uri));
			client.SocketFilter = this.SocketFilter;
			client.RequestFilter = this.RequestFilter;

			return client;
		}
	}
}
