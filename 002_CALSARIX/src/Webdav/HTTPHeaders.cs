/*
 * Holds lower-case HTTP header names and values, with helpers that look up headers in a dictionary
 * keyed by lower-case names. Lookups lower-case the requested name, so the dictionary is expected
 * to store its keys in lower case. Values are compared case-insensitively, and the Connection
 * header is accepted only as close or keep-alive.
 */
using System;
using System.Collections.Generic;

namespace CALSARIX.Webdav
{
    public class HTTPHeaders
    {
        public const string HOST = "host";
        public const string CONTENT_TYPE = "content-type";
        public const string CONTENT_LENGTH = "content-length";
        public const string CONTENT_DISPOSITION = "content-disposition";
        public const string CONTENT_RANGE = "content-range";
        public const string LAST_MODIFIED = "last-modified";
        public const string TRANSFER_CODING = "transfer-coding";
        public const string RANGE = "range";
        public const string DATE = "date";
        public const string CONNECTION = "connection";
        public const string CLOSE = "close";
        public const string KEEP_ALIVE = "keep-alive";
        public const string BYTES = "bytes";
        public const string CHUNKED = "chunked";

        /// <summary>
        /// Filled once by the static constructor and only read afterwards.
        /// </summary>
        private static HashSet<string> validConnectionValues = new HashSet<string>();
        static HTTPHeaders()
        {
            validConnectionValues.Add(CLOSE);
            validConnectionValues.Add(KEEP_ALIVE);
        }

        public static bool ContainsHeader(Dictionary<string, string> headers, string name)
        {
            // The name is lower-cased but the dictionary's keys are not, so "Content-Type" finds
            // only a key stored as "content-type".
            return headers.ContainsKey(name.ToLower());
        }

        /// <summary>
        /// Two nulls count as equal and one null as unequal; otherwise both sides are lower-cased,
        /// so "Keep-Alive" equals "keep-alive".
        /// </summary>
        public static bool HeaderEquals(string headerValue, string value)
        {
            if (headerValue == null && value == null)
            {
                return true;
            }
            else if (headerValue == null && value != null)
            {
                return false;
            }
            else if (headerValue != null && value == null)
            {
                return false;
            }

            return headerValue.ToLower().Equals(value.ToLower());
        }

        public static string GetHeader(Dictionary<string, string> headers, string name)
        {
            return GetHeader(headers, name, null);
        }

        /// <summary>
        /// Returns defValue when the lower-cased name is absent; a stored null value is returned as
        /// null, not replaced by defValue.
        /// </summary>
        public static string GetHeader(Dictionary<string, string> headers, string name, string defValue)
        {
            if (!headers.ContainsKey(name.ToLower()))
            {
                return defValue;
            }

            return headers[name.ToLower()];
        }

        /// <summary>
        /// "Close" and "KEEP-ALIVE" are accepted, any other value is rejected, and a null argument
        /// throws.
        /// </summary>
        internal static bool IsValidConnectionValue(string connection)
        {
            return validConnectionValues.Contains(connection.ToLower());
        }
    }
}
