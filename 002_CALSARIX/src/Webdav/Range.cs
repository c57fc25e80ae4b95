/*
 * Represents a single byte range of the form "bytes=start-end", where End -1 means the range runs
 * to the end. Parse reads the header form and Format writes it back.
 */
using System;
using System.Text;

namespace CALSARIX.Webdav
{
	public class Range
	{
		public Range(long start)
			: this(start, -1)
		{
		}

		public Range(long start, long end)
		{
			this.Start = start;
			this.End = end;
		}

		public long Start { get; private set; }
		public long End { get; private set; }

        /// <summary>
        /// Parses "bytes=a-b". For example, "bytes=100-199" gives (100,199), "bytes=100-" gives
        /// (100,-1), and "bytes=-500" throws because a missing start is allowed only when the end
        /// is also missing. Several ranges, or extra dashes as in "bytes=1-2-3", are rejected.
        /// </summary>
        public static Range Parse(string sValue)
        {
            if (!sValue.StartsWith("bytes="))
            {
                throw new FormatException("invalid Range header: " + sValue);
            }

            string[] parts = sValue.Substring("bytes=".Length).Split('-');

            if (parts.Length > 2)
            {
                throw new FormatException("invalid Range header: " + sValue);
            }

            try
            {
                long start;
                if (parts[0].Length > 0)
                {
                    start = Convert.ToInt64(parts[0]);
                }
                else
                {
                    start = -1;
                }

                long end;
                if (parts.Length == 2 && parts[1].Length > 0)
                {
                    end = Convert.ToInt64(parts[1]);
                }
                else
                {
                    end = -1;
                }

                if (start == -1 && end != -1)
                {
                    throw new FormatException("invalid Range header");
                }

                return new Range(start, end);
            }
            catch (FormatException)
            {
                throw new FormatException("invalid Range header: " + sValue);
            }
        }

		/// <summary>
		/// Writes "bytes=start-end" and leaves end empty when End is -1; for example, (100,-1)
		/// becomes "bytes=100-".
		/// </summary>
		public string Format()
		{
            StringBuilder sb = new StringBuilder();

            sb.Append("bytes").Append("=");
            sb.Append(Start).Append("-");
            if (End != -1)
            {
                sb.Append(End);
            }

			return sb.ToString();
		}
	}
}
