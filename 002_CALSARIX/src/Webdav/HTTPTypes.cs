/*
 * Shared HTTP vocabulary: server start and stop notifications, the recognised request methods,
 * including WebDAV and UPnP ones, and the status codes used in responses.
 */
using System;
using System.Net;
using System.Xml.Serialization;

namespace CALSARIX.Webdav
{
	public delegate void ServerStoppedDelegate();
	public delegate void ServerStartedDelegate(Uri serverUri, IPEndPoint endpoint);

	public enum HTTPMethod
	{
		OPTIONS,
		GET,
		PUT,
		POST,
		DELETE,
		HEAD,
		PROPFIND,
		PROPPATCH,
		REPORT,
		MKCOL,
		COPY,
		MOVE,
		LOCK,
		UNLOCK,

		// Uppnp
		NOTIFY,
		M_SEARCH,

		/// <summary>
		/// Not an HTTP method; a placeholder value that sits after all the real ones.
		/// </summary>
		Invalid
	}

	/// <summary>
	/// Each member's value is its numeric HTTP status code, so an int cast yields the standard
	/// code, e.g. (int)HTTPStatus.NOT_FOUND is 404.
	/// </summary>
	public enum HTTPStatus
	{
		OK = 200,
		CREATED = 201,
		ACCEPTED = 202,
		NON_AUTHORITATIVE = 203,
		NO_CONTENT = 204,
		RESET_CONTENT = 205,

		PARTIAL_CONTENT = 206,

		MULTI_STATUS = 207, // multi request

		MULTIPLE_CHOICES = 300,
		REDIRECT = 301,
		FOUND = 302,
		SEE_OTHER = 303,
		NOT_MODIFIED = 304,
		USER_PROXY = 305,
		TEMPORARY_REDIRECT = 307,
		PERMANENT_REDIRECT = 308,

		BAD_REQUEST = 400,
		UNAUTHORIZED = 401,
		FORBIDDEN = 403,
		NOT_FOUND = 404,
		NOT_ALLOWED = 405,
		NOT_ACCEPTABLE = 406,
		PROXY_AUTHORIZATION_REQUIRED = 407,
		REQUEST_TIMEOUT = 408,
		CONFLICT = 409,
		GONE = 410,
		LENGTH_REQUIRED = 411,
		RANGE_NOT_SATISFIABLE = 416,

		INTERNAL_ERROR = 500,
		HTTP_VERSION_IS_NOT_SUPPORTED = 505,
		INSUFFIENT_STORAGE = 507,
	}
}
