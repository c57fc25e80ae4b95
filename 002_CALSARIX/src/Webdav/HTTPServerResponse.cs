/*
 * Builds an HTTP/1.1 response and sends it on a stream. Callers set the status and headers, then
 * one write method sends the status line and headers, followed by the body. The body can be a
 * string, a whole file, a byte range of a file, or a series of chunks. Headers sit in a map and
 * leave only through WriteHeaders, and headersWritten makes that happen at most once, so a header
 * added after the first write is never sent. ContentWritten tells callers that a body has started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using log4net;

namespace CALSARIX.Webdav
{
    public class HTTPServerResponse
    {
        private static readonly ILog logger = LogManager.GetLogger("HTTPResponse");
        private const int SEND_BUFFER_SIZE = 32 * 1024;
        private Stream outSt;
        private ChunkedStream chunkedOutputStream;
        private bool headersWritten;
        /// <summary>
        /// Keys are case-insensitive, so "Content-Type" and "content-type" are the same entry, and
        /// AddHeader replaces any earlier value.
        /// </summary>
        private readonly Dictionary<string, string> headers =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private HTTPServer httpServer;
        private HTTPServerRequest request;

        public HTTPServerResponse(Stream outSt) : this(null, null, outSt)
        {
        }

        public HTTPServerResponse(HTTPServer httpServer, HTTPServerRequest request, Stream outSt)
        {
            this.outSt = outSt;
            this.httpServer = httpServer;
            this.request = request;
        }

        /// <summary>
        /// The getter is true only when a connection header exists and matches keep-alive. The
        /// setter always writes the header, as either "keep-alive" or "close".
        /// </summary>
        public bool KeepAlive
        {
            get
            {
                string connectionHeader = GetHeader("connection");
                return connectionHeader != null && HTTPHeaders.HeaderEquals(connectionHeader, "keep-alive");
            }
            set
            {
                AddHeader("connection", value ? "keep-alive" : "close");
            }
        }

        public void AddHeader(string header, string value)
        {
            headers[header] = value;
        }

        public string GetHeader(string header)
        {
            if (!headers.ContainsKey(header))
            {
                return null;
            }
            return headers[header];
        }

        public HTTPStatus Status
        {
            get;
            set;
        }

        /// <summary>
        /// Returns only the "name: value" lines, each ending with CRLF. It adds no status line and
        /// no closing blank line.
        /// </summary>
        public string FormatHeaders()
        {
            StringBuilder formatted = new StringBuilder();
            foreach (string header in headers.Keys)
            {
                FormatHeader(formatted, header, headers[header]);
            }
            return formatted.ToString();
        }

        public static void FormatHeader(StringBuilder formatted, string name, string value)
        {
            formatted.Append(name).Append(": ").Append(value).Append(HTTP.CRLF);
        }

        /// <summary>
        /// This is called from WriteHeaders, so the date is the time the headers are sent. The "r"
        /// format gives the RFC 1123 form.
        /// </summary>
        private void AddCommonHeaders()
        {
            AddHeader("date", DateTime.UtcNow.ToString("r"));
        }

        public bool ContentWritten
        {
            get;
            private set;
        }

        public void NotFound()
        {
            Write(HTTPStatus.NOT_FOUND);
        }

        public void NotFound(Uri uri)
        {
            Write(HTTPStatus.NOT_FOUND, "text/plain", uri.ToString());
        }

        public void MethodNotAllowed(HTTPMethod method)
        {
            Write(HTTPStatus.NOT_ALLOWED, "text/plain", 
            HTTPMethodUtils.GetMethodName(method) + " is not allowed");
        }

        public void Write(HTTPStatus status)
        {
            Write(status, "text/plain", "");
        }

        public void Write(HTTPStatus status, string contentType, string content)
        {
            // Null or empty content becomes a zero-length body. The content-length counts encoded
            // bytes, not characters.
            byte[] contentBytes = content != null && content.Length > 0 ? HTTPServer.ENCODING.GetBytes(content) : new byte[0];
            Status = status;
            if (contentType != null)
            {
                AddHeader("content-type", contentType);
            }
            AddHeader("content-length", contentBytes.Length + "");
            // If the headers have already gone out, this call sends nothing, so the status and
            // headers just set are lost. The body bytes are still written.
            WriteHeaders();
            ContentWritten = true;
            if (contentBytes.Length > 0)
            {
                outSt.Write(contentBytes, 0, contentBytes.Length);
            }
        }

        /// <summary>
        /// Adds the date, then writes the status line with the numeric code and its description,
        /// every header, and a blank line.
        /// </summary>
        private void WriteHeaders()
        {
            if (headersWritten)
            {
                return;
            }
            AddCommonHeaders();

            StringBuilder formatted = new StringBuilder();
            formatted.Append("HTTP/1.1 ").Append(((int)Status)).Append(' ')
                .Append(HTTPStatusUtils.GetStatusDescription(Status)).Append(HTTP.CRLF);
            foreach (string header in headers.Keys)
            {
                FormatHeader(formatted, header, headers[header]);
            }

            // Mark the end of the headers
            formatted.Append(HTTP.CRLF);

            byte[] buffer = HTTPServer.ENCODING.GetBytes(formatted.ToString());
            outSt.Write(buffer, 0, buffer.Length);
            headersWritten = true;
        }

        /// <summary>
        /// A count of 0 means send the whole contentLength. Example: start 100 with count 50 seeks
        /// to byte 100, reads min(32768, 50) = 50 bytes, writes them and drops count to 0, which
        /// ends the loop. The output is flushed at the end.
        /// </summary>
        private void WriteContent(Stream contentStream, long start, long count, long contentLength)
        {
            ContentWritten = true;
            byte[] buffer = new byte[SEND_BUFFER_SIZE];
            if (start != 0)
            {
                contentStream.Seek(start, SeekOrigin.Begin);
            }
            if (count == 0)
            {
                count = contentLength;
            }

            int toSendLength;
            while ((toSendLength = contentStream.Read(buffer, 0, (int)Math.Min(buffer.Length, count))) > 0 && count > 0)
            {

                outSt.Write(buffer, 0, toSendLength);
                count -= toSendLength;
            }
            outSt.Flush();
        }

        public void WriteFile(string contentType, string file)
        {
            WriteFile(contentType, file, (ContentRange)null);
        }

        /// <summary>
        /// A Start or End of -1 means that end of the range was not given. For a 1000-byte file,
        /// Start 200 with End -1 becomes bytes 200 to 999 of 1000. An end past byte 999 gets a 416
        /// response.
        /// </summary>
        public void WriteFile(string contentType, string file, Range range)
        {
            FileInfo fileInfo = new FileInfo(file);

            if (range != null)
            {
                if ((range.Start != -1 && range.Start > (fileInfo.Length - 1)) ||
                    (range.End != -1 && range.End > (fileInfo.Length - 1)))
                {
                    Write(HTTPStatus.RANGE_NOT_SATISFIABLE);
                    return;
                }
                WriteFile(contentType, file, new ContentRange((range.Start != -1 ? range.Start : 0),
                        (range.End != -1 ? range.End : (fileInfo.Length - 1)), fileInfo.Length));
            }
            else
            {
                WriteFile(contentType, file, (ContentRange)null);
            }
        }

        public void WriteFile(string contentType, string file, ContentRange contentRange)
        {
            FileInfo fileInfo = new FileInfo(file);

            if (contentRange != null)
            {
                // The range is checked before any header goes out, so a bad range still produces a
                // plain 416 response. A Start or End of -1 is also rejected here.
                if (contentRange.Start > (fileInfo.Length - 1) || contentRange.End > (fileInfo.Length - 1))
                {
                    Write(HTTPStatus.RANGE_NOT_SATISFIABLE);
                    return;
                }
                if (contentRange.Start == -1 || contentRange.End == -1)
                {
                    Write(HTTPStatus.RANGE_NOT_SATISFIABLE);
                    return;
                }
            }

            // With a range, the response is 206 with content-range and uses the range's Count as
            // content-length. Without one, it is 200 with the file length.
            Status = contentRange != null ? HTTPStatus.PARTIAL_CONTENT : HTTPStatus.OK;
            if (contentType != null)
            {
                AddHeader("content-type", contentType);
            }
            AddHeader("content-length", (contentRange != null ? contentRange.Count : fileInfo.Length) + "");
            if (contentRange != null)
            {
                AddHeader("content-range", contentRange.Format());
            }
            AddHeader("last-modified", new FileInfo(file).LastWriteTimeUtc.ToString("r"));
            WriteHeaders();

            long start = 0;
            long count = 0;

            // Without a range, start and count stay 0, which WriteContent treats as the whole file
            // from byte 0.
            if (contentRange != null)
            {
                start = contentRange.Start;
                count = contentRange.Count;
            }

            // FileShare.ReadWrite lets others keep the file open for reading or writing while it
            // is sent.
            using (
                FileStream fileSt = new FileStream(file, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                WriteContent(fileSt, start, count, fileInfo.Length);
            }
        }

        /// <summary>
        /// Call this before any other write, because WriteHeaders sends only once. Status must be
        /// set beforehand, since it goes into the status line.
        /// </summary>
        public void BeginWriteChunked()
        {
            AddHeader("transfer-encoding", "chunked");
            WriteHeaders();
            chunkedOutputStream = new ChunkedStream(outSt, null, false, true);
        }

        public void WriteChunked(string chunk)
        {
            WriteChunked(HTTPServer.ENCODING.GetBytes(chunk));
        }

        /// <summary>
        /// Both checks throw InvalidOperationException until BeginWriteChunked has run.
        /// </summary>
        public void WriteChunked(byte[] chunk)
        {
            if (!headersWritten)
            {
                throw new InvalidOperationException("Headers are not written");
            }
            if (chunkedOutputStream == null)
            {
                throw new InvalidOperationException("beginWriteChunked is not called");
            }
            chunkedOutputStream.Write(chunk, 0, chunk.Length);
        }

        /// <summary>
        /// Closes the stream that BeginWriteChunked created. Call it once, after the last
        /// WriteChunked.
        /// </summary>
        public void WriteLastChunk()
        {
            if (!headersWritten)
            {
                throw new InvalidOperationException("Headers are not written");
            }
            if (chunkedOutputStream == null)
            {
                throw new InvalidOperationException("beginWriteChunked is not called");
            }

            chunkedOutputStream.Close();
        }
    }
}
