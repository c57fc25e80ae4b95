/*
 * Exception carrying the HTTP status to report for a failed request, with an optional message.
 */
using System;

namespace CALSARIX.Webdav
{
	public class RequestException : Exception
	{
		public HTTPStatus Status { get; private set; }

        public RequestException(HTTPStatus status) : this(status, null)
        {
        }

		public RequestException(HTTPStatus status, string msg)
		    : base(msg)
		{
			Status = status;
		}
	}
}
