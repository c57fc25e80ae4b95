using System;
using System.IO;
using System.Text;

namespace CALSARIX
{
    /// <summary>
    /// Reads a stream piece by piece up to given delimiters.
    /// Never reads ahead of what it returns, so the stream can be read on directly after any call
    /// (e.g. a body after the headers).
    /// </summary>
    public class StreamSplitter
    {
        private const int BUFFER_SIZE = 8192;

        private Stream stream;
        private Encoding encoding;
        private byte[] oneByte = new byte[1];

        public StreamSplitter(Stream stream, Encoding encoding)
        {
            this.stream = stream;
            this.encoding = encoding;
        }

        /// <summary>
        /// Reads up to the delimiter, which is consumed but not returned.
        /// </summary>
        /// <returns>false if the stream ended first; result then holds what was read, or null if nothing was</returns>
        public bool ReadUntil(string delim, out string result)
        {
            return ReadUntil(delim, out result, null);
        }

        /// <summary>
        /// Like ReadUntil(delim, out result), but also stops with false as soon as the validator
        /// rejects the data read so far.
        /// </summary>
        public bool ReadUntil(string delim, out string result, IStreamDataValidator validator)
        {
            MemoryStream buf = new MemoryStream();
            bool found = CopyUntil(delim, buf, validator);
            result = (found || buf.Length > 0) ? encoding.GetString(buf.GetBuffer(), 0, (int)buf.Length) : null;
            return found;
        }

        /// <summary>
        /// Copies the bytes up to the delimiter to the given stream; the delimiter is consumed.
        /// </summary>
        /// <returns>false if the stream ended first</returns>
        public bool TransferUntil(Stream output, string delim)
        {
            return CopyUntil(delim, output, null);
        }

        /// <summary>
        /// Skips the bytes up to and including the delimiter.
        /// </summary>
        /// <returns>false if the stream ended first</returns>
        public bool SkilUntil(string delim)
        {
            return CopyUntil(delim, Stream.Null, null);
        }

        /// <summary>
        /// Reads count bytes.
        /// </summary>
        /// <returns>null if the stream ends first</returns>
        public string Read(int count)
        {
            byte[] buf = new byte[count];
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buf, total, count - total);
                if (read <= 0) return null;
                total += read;
            }
            return encoding.GetString(buf);
        }

        /// <summary>
        /// Reads the rest of the stream.
        /// </summary>
        public string ReadAll()
        {
            MemoryStream result = new MemoryStream();
            byte[] buf = new byte[BUFFER_SIZE];
            int read;
            while ((read = stream.Read(buf, 0, buf.Length)) > 0)
            {
                result.Write(buf, 0, read);
            }
            return encoding.GetString(result.GetBuffer(), 0, (int)result.Length);
        }

        // Reads byte by byte (no read-ahead) until delim; the bytes before it go to output.
        private bool CopyUntil(string delim, Stream output, IStreamDataValidator validator)
        {
            byte[] d = encoding.GetBytes(delim);
            byte[] buf = new byte[Math.Max(BUFFER_SIZE, 2 * d.Length)];
            int len = 0;
            Decoder decoder = validator != null ? encoding.GetDecoder() : null;
            StringBuilder text = validator != null ? new StringBuilder() : null;
            char[] chars = new char[2];
            while (true)
            {
                if (stream.Read(oneByte, 0, 1) <= 0)
                {
                    output.Write(buf, 0, len);
                    return false;
                }
                byte b = oneByte[0];
                buf[len++] = b;
                if (b == d[d.Length - 1] && len >= d.Length && EndsWith(buf, len, d))
                {
                    output.Write(buf, 0, len - d.Length);
                    return true;
                }
                if (validator != null)
                {
                    text.Append(chars, 0, decoder.GetChars(oneByte, 0, 1, chars, 0));
                    if (!validator.IsValid(text))
                    {
                        output.Write(buf, 0, len);
                        return false;
                    }
                }
                if (len == buf.Length)
                {
                    // keep the bytes that may start the delimiter
                    int keep = d.Length - 1;
                    output.Write(buf, 0, len - keep);
                    Array.Copy(buf, len - keep, buf, 0, keep);
                    len = keep;
                }
            }
        }

        private static bool EndsWith(byte[] buf, int len, byte[] d)
        {
            for (int i = 1; i <= d.Length; i++)
            {
                if (buf[len - i] != d[d.Length - i]) return false;
            }
            return true;
        }
    }
}
