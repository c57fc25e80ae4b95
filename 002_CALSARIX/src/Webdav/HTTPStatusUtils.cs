/*
 * Maps HTTP status values to the reason phrases used in status lines, and classifies server-error
 * codes by their number.
 */
using System.Collections.Generic;

namespace CALSARIX.Webdav
{
    public abstract class HTTPStatusUtils
    {
        /// <summary>
        /// The static constructor fills this once, and after that it is only read. Listing the same
        /// status twice would make Dictionary.Add throw and stop the type from initialising.
        /// </summary>
        private static readonly Dictionary<HTTPStatus, string> descriptions;

        /// <summary>
        /// Covers many 2xx to 5xx codes but not all of them. A status missing here gets the
        /// fallback in GetStatusDescription.
        /// </summary>
        static HTTPStatusUtils()
        {
            descriptions = new Dictionary<HTTPStatus, string>();
            descriptions.Add(HTTPStatus.OK, "OK");
            descriptions.Add(HTTPStatus.CREATED, "Created");
            descriptions.Add(HTTPStatus.ACCEPTED, "Accepted");
            descriptions.Add(HTTPStatus.NON_AUTHORITATIVE, "Non-Authoritative Information");
            descriptions.Add(HTTPStatus.NO_CONTENT, "No Content");
            descriptions.Add(HTTPStatus.RESET_CONTENT, "Reset Content");
            descriptions.Add(HTTPStatus.PARTIAL_CONTENT, "Partial Content");
            descriptions.Add(HTTPStatus.MULTI_STATUS, "Multi-Status");

            descriptions.Add(HTTPStatus.MULTIPLE_CHOICES, "Multiple Choices");
            descriptions.Add(HTTPStatus.REDIRECT, "Moved Permanently");
            descriptions.Add(HTTPStatus.FOUND, "Found");
            descriptions.Add(HTTPStatus.SEE_OTHER, "See Other");
            descriptions.Add(HTTPStatus.NOT_MODIFIED, "Not Modified");
            descriptions.Add(HTTPStatus.USER_PROXY, "Use Proxy");
            descriptions.Add(HTTPStatus.TEMPORARY_REDIRECT, "Temporary Redirect");
            descriptions.Add(HTTPStatus.PERMANENT_REDIRECT, "Permanent Redirect");

            descriptions.Add(HTTPStatus.BAD_REQUEST, "Bad Request");
            descriptions.Add(HTTPStatus.UNAUTHORIZED, "Unauthorized");
            descriptions.Add(HTTPStatus.FORBIDDEN, "Forbidden");
            descriptions.Add(HTTPStatus.NOT_FOUND, "Not Found");
            descriptions.Add(HTTPStatus.NOT_ALLOWED, "Method Not Allowed");
            descriptions.Add(HTTPStatus.NOT_ACCEPTABLE, "Not Acceptable");
            descriptions.Add(HTTPStatus.PROXY_AUTHORIZATION_REQUIRED, "Proxy Authentication Required");
            descriptions.Add(HTTPStatus.REQUEST_TIMEOUT, "Request Timeout");
            descriptions.Add(HTTPStatus.CONFLICT, "Conflict");
            descriptions.Add(HTTPStatus.GONE, "Gone");
            descriptions.Add(HTTPStatus.LENGTH_REQUIRED, "Length Required");
            descriptions.Add(HTTPStatus.RANGE_NOT_SATISFIABLE, "Requested Range Not Satisfiable");


            descriptions.Add(HTTPStatus.INTERNAL_ERROR, "Internal Server Error");
            descriptions.Add(HTTPStatus.HTTP_VERSION_IS_NOT_SUPPORTED, "HTTP Version Not Supported");
            descriptions.Add(HTTPStatus.INSUFFIENT_STORAGE, "Insufficient Storage");
        }

        /// <summary>
        /// An unknown status gives a single space instead of null, so a status line is still
        /// written with a code and a blank reason.
        /// </summary>
        public static string GetStatusDescription(HTTPStatus status)
        {
            if (!descriptions.ContainsKey(status))
            {
                return " ";
            }
            return descriptions[status];
        }

        /// <summary>
        /// Checks the enum's numeric value, so any value from 500 to 599 counts, whether listed or
        /// not. For example, 503 gives true, while 499 and 600 give false.
        /// </summary>
        public static bool Is5xxStatus(HTTPStatus status)
        {
            return (((int)status) >= 500 && ((int)status) < 600);
        }
    }
}
