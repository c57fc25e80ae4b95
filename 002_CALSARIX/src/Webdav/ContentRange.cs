/*
 * Holds and converts a Content-Range header value of the form "bytes start-end/full", where either
 * side of the slash may be "*". Parse turns the text into an instance, Format writes it back, and
 * the constructor enforces the range rules.
 */
using System;
using System.Text;

namespace CALSARIX.Webdav
{
    /// <summary>
    /// The <code>Content-Range</code> entity header is sent with a partial body to specify where in the full body the
    /// partial body should be applied. 
    /// </summary>
    public class ContentRange
    {
        public long Start { get; private set; }
        public long End { get; private set; }
        public long Count
        {
            get
            {
                return End - Start + 1;
            }
        }
        public long FullSize { get; private set; }

        /// <summary>
        /// Rejects start &gt; end. When the full size is known (not -1), it also rejects a range
        /// longer than the full size; for example 0-499 with a full size of 400 fails because Count
        /// is 500.
        /// </summary>
        public ContentRange(long start, long end, long fullSize)
        {
            if (start > end)
            {
                throw new ArgumentException("invalid Content-Range value: start > end: " + start + " " + end);
            }
            if (fullSize != -1 && (end - start + 1) > fullSize)
            {
                throw new ArgumentException("invalid Content-Range value: invalid size: " + start + " " + end + " " + fullSize);
            }
            this.Start = start;
            this.End = end;
            this.FullSize = fullSize;
        }

        /// <summary>
        /// Parses "bytes 0-499/1234" to Start 0, End 499, FullSize 1234 and Count 500. A "*" before
        /// the slash gives Start and End -1, and a "*" after it gives FullSize -1. Constructor
        /// errors are rethrown as FormatException, so callers handle one exception type for bad
        /// text.
        /// </summary>
        public static ContentRange Parse(string sValue)
        {
            if (!sValue.StartsWith("bytes "))
            {
                throw new FormatException("invalid Content-Range value: " + sValue);
            }
            long start, end, fullSize;
            string[] parts = sValue.Substring("bytes ".Length).Split(new char[] { '/' });
            if (parts[0].Equals("*"))
            {
                start = -1;
                end = -1;
            }
            else
            {
                string[] r = parts[0].Split(new char[] { '-' });
                start = Convert.ToInt64(r[0]);
                end = Convert.ToInt64(r[1]);
            }
            if (parts[1].Equals("*"))
            {
                fullSize = -1;
            }
            else
            {
                fullSize = Convert.ToInt64(parts[1]);
            }
            try
            {
                return new ContentRange(start, end, fullSize);
            }
            catch (ArgumentException e)
            {
                throw new FormatException(e.Message);
            }
        }

        public string Format()
        {
            StringBuilder formatted = new StringBuilder();
            formatted.Append("bytes").Append(" ");
            if (Start != -1)
            {
                formatted.Append(Start).Append("-").Append(End);
            }
            else
            {
                formatted.Append("*");
            }
            formatted.Append("/");
            if (FullSize != -1)
            {
                formatted.Append(FullSize);
            }
            else
            {
                formatted.Append("*");
            }
            return formatted.ToString();
        }
    }
}
