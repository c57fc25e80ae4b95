using System;
using System.Globalization;

namespace CALSARIX.Webdav
{
    public static class HTTPUtils
    {
        /// <summary>
        /// Parses an HTTP date (RFC 1123, as written with HTTPServer.DATE_FORMAT).
        /// </summary>
        /// <returns>The date as UTC file time</returns>
        /// <exception cref="FormatException">if the date is invalid</exception>
        public static long ParseDate(string date)
        {
            return DateTime.ParseExact(date.Trim(), HTTPServer.DATE_FORMAT, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).ToFileTimeUtc();
        }

        /// <summary>
        /// Percent-encodes each segment of the path; '/' is kept.
        /// </summary>
        public static string EncodeUriPath(string path)
        {
            string[] segments = path.Split('/');
            for (int i = 0; i < segments.Length; i++)
            {
                segments[i] = Uri.EscapeDataString(segments[i]);
            }
            return string.Join("/", segments);
        }

        /// <summary>
        /// Decodes a path encoded by EncodeUriPath.
        /// </summary>
        public static string DecodeUriPath(string path)
        {
            return Uri.UnescapeDataString(path);
        }

        /// <summary>
        /// Returns the decoded path of the uri, e.g. "/browse/a b" for "http://host:80/browse/a%20b".
        /// </summary>
        public static string GetUriPath(string uri)
        {
            return DecodeUriPath(new Uri(uri).AbsolutePath);
        }
    }
}
