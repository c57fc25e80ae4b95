/*
 * Writes HTTP/1.1 requests by hand onto a socket connection and wraps the reply in an HTTPResponse
 * once its header block has been read. The connection comes from SocketFilter on first use and is
 * reused by later requests until the host or port changes, or CloseConnection, Cancel or Dispose
 * runs. Headers stored through AddHeader, KeepAlive and Range go out on every request, followed by
 * any headers RequestFilter adds. POST sends a multipart/form-data body built from the fields and
 * files added beforehand, with its length computed in advance. ProgressStream reports transfer
 * progress to an optional listener.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using CALSARIX.Devices.Discovery;
using System.Net.Sockets;
using log4net;

namespace CALSARIX.Webdav
{
    public class HTTPClient : IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger("HTTPMultipartClient");

        public const string CRLF = "\r\n";
        /// <summary>
        /// Separator written before each multipart part. Per multipart rules it must not occur
        /// inside any part's content.
        /// </summary>
        private const string BOUNDARY = "xgeyy6u56845245ggbh576youu27o96j8564235f";
        private const string BOUNDARY_LINE = "--" + BOUNDARY + "\r\n";
        public const string DEFAULT_MIME_TYPE = "application/octet-stream";
        private Uri uri;
        /// <summary>
        /// Cached multipart body length, where 0 means not yet computed. POST resets it so that
        /// parts added since the last call are counted.
        /// </summary>
        private int contentLength;
        /// <summary>
        /// One multipart section. The header text is built once and cached. The length counts the
        /// header bytes, the content bytes and the trailing CRLF, which is exactly what POST writes
        /// for the part.
        /// </summary>
        private abstract class Part
        {
            string header;
            int length;
            protected abstract string FormatHeader();
            protected abstract int GetContentLength();
            protected abstract void SendContent(Stream st);
            public string GetHeader()
            {
                if (header == null)
                {
                    header = FormatHeader();
                }
                return header;
            }
            /// <summary>
            /// Example: a field "a" with value "hi" has an 88-byte header (44 for the boundary
            /// line, 42 for the disposition line, 2 for the blank line), plus 2 bytes of content
            /// and 2 for the CRLF, giving 92.
            /// </summary>
            public int GetLength()
            {
                if (length == 0)
                {
                    length = Encoding.UTF8.GetByteCount(GetHeader());
                    length += GetContentLength();
                    length += CRLF.Length;
                }
                return length;
            }
            /// <summary>
            /// Writes only the content and the closing CRLF. POST writes GetHeader() just before
            /// calling this.
            /// </summary>
            public void Send(Stream st)
            {
                st.Flush();
                SendContent(st);
                WriteString(st, CRLF);
            }
        }
        private class FieldPart : Part
        {
            string name;
            string value;
            public FieldPart(string name, string value)
            {
                this.name = name;
                this.value = value;
            }
            protected override string FormatHeader()
            {
                StringBuilder formatted = new StringBuilder();
                formatted.Append(BOUNDARY_LINE);
                formatted.Append("Content-Disposition: form-data; name=\"").Append(name).Append("\"").Append(CRLF);
                formatted.Append(CRLF);

                return formatted.ToString();
            }
            protected override int GetContentLength()
            {
                return Encoding.UTF8.GetByteCount(value);
            }
            protected override void SendContent(Stream st)
            {
                HTTPClient.WriteString(st, value);
            }
        }
        /// <summary>
        /// File upload part. Its length is the file size on disk at the time the length is
        /// calculated, and its content is streamed from the file when the request is sent.
        /// </summary>
        private class FilePart : Part
        {
            string paramName;
            string contentType;
            string fileName;
            string file;
            public FilePart(string paramName, string contentType, string fileName, string file)
            {
                this.paramName = paramName;
                this.contentType = contentType;
                this.fileName = fileName;
                this.file = file;
            }

            protected override string FormatHeader()
            {
                StringBuilder formatted = new StringBuilder();
                formatted.Append(BOUNDARY_LINE);
                formatted.Append("Content-Disposition: form-data; name=\"").Append(paramName).Append("\"; filename=\"").Append(fileName).Append("\"").Append(CRLF);
                formatted.Append("Content-type: ").Append(contentType).Append(CRLF);
                formatted.Append(CRLF);

                return formatted.ToString();
            }

            protected override int GetContentLength()
            {
                return (int)new FileInfo(file).Length;
            }

            /// <summary>
            /// Copies the file in 256 KB chunks; the file stream is closed in finally even if a
            /// write fails.
            /// </summary>
            protected override void SendContent(Stream st)
            {
                byte[] buf = new byte[256 * 1024];
                int cb;
                FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
                try
                {
                    st.Flush();
                    while ((cb = fileStream.Read(buf, 0, buf.Length)) > 0)
                    {
                        st.Write(buf, 0, cb);
                    }
                }
                finally
                {
                    fileStream.Close();
                }
            }
        }
        /// <summary>
        /// Parts are sent in the order they were added.
        /// </summary>
        private List<Part> parts = new List<Part>(); // of Part
        /// <summary>
        /// Header names are written exactly as stored. The built-in accessors use the lowercase
        /// keys "connection", "range" and "content-length", so AddHeader with one of those keys
        /// replaces their value.
        /// </summary>
        private Dictionary<string, string> headers = new Dictionary<string, string>();
        /// <summary>
        /// Serialises opening and closing the connection, so a Cancel or CloseConnection from
        /// another thread does not interleave with OpenConnection.
        /// </summary>
        private object socketLock = new object();
        public HTTPClient(string uri) : this(new Uri(uri))
        {
        }

        /// <summary>
        /// Only the "http" scheme is accepted; connections default to DefaultSocketFilter.
        /// </summary>
        public HTTPClient(Uri uri)
        {
            if (!uri.Scheme.Equals("http"))
            {
                throw new InvalidDataException("Invalid scheme: " + uri.Scheme);
            }
            Uri = uri;
            SocketFilter = new DefaultSocketFilter();
        }

        /// <summary>
        /// Compares host names case-insensitively and ports with -1 read as 80. If either side is
        /// null it reports no change, so the first assignment from the constructor closes nothing.
        /// </summary>
        private bool IsDifferentHost(Uri uri1, Uri uri2)
        {
            if (uri1 == null && uri2 != null)
            {
                return false;
            }
            if (uri1 != null && uri2 == null)
            {
                return false;
            }
            return !uri1.Host.ToLower().Equals(uri2.Host.ToLower()) || GetPort(uri1) != GetPort(uri2);
        }

        /// <summary>
        /// Switching to another host or port drops the open connection so the next request
        /// reconnects; a new path on the same host keeps the connection for reuse.
        /// </summary>
        public Uri Uri
        {
            get { return uri; }
            set
            {
                if (value.Scheme == null)
                {
                    throw new ArgumentException("Missing scheme: " + value);
                }
                if (!value.Scheme.Equals("http"))
                {
                    throw new ArgumentException("Invalid scheme: " + value.Scheme);
                }
                if (IsDifferentHost(uri, value)) // Close connection if changing host
                {
                    CloseConnection();
                }
                uri = value;
            }
        }

        public ISocketFilter SocketFilter { get; set; }
        /// <summary>
        /// This request filter is used for SecurityManager to create headers on a per request basis 
        /// </summary>
        internal IRequestFilter RequestFilter { get; set; }

        /// <summary>
        /// Read request and connect timeout value in milliseconds used by sockets created by SOCKS proxy.   
        /// </summary>
        public int SoTimeout { get; set; }

        /// <summary>
        /// Replaces any existing value for the same key. The header is sent on every later request
        /// until it is removed or Reset runs.
        /// </summary>
        public void AddHeader(string header, string value)
        {
            headers[header] = value;
        }

        public void RemoveHeader(string header)
        {
            headers.Remove(header);
        }

        /// <summary>
        /// True only when the "connection" header equals keep-alive, ignoring case; the setter
        /// writes "keep-alive" or "close". The value is handed to each HTTPResponse and decides
        /// whether ProgressStream closes the socket stream.
        /// </summary>
        public bool KeepAlive
        {
            get
            {
                if (!headers.ContainsKey("connection"))
                {
                    return false;
                } 
                string connectionValue = headers["connection"];
                return connectionValue != null && connectionValue.ToLower().Equals("keep-alive".ToLower());
            }
            set
            {
                headers["connection"] = value ? "keep-alive" : "close";
            }
        }

        /// <summary>
        /// The getter parses the stored text on each call and returns null when no range header is
        /// set; the setter stores the formatted value.
        /// </summary>
        public Range Range
        {
            get
            {
                if (!headers.ContainsKey("range"))
                {
                    return null;
                }
                string rangeValue = headers["range"];
                return Range.Parse(rangeValue);
            }
            set
            {
                headers["range"] = value.Format();
            }
        }

        public void AddField(string name, string value)
        {
            parts.Add(new FieldPart(name, value));
        }

        public void AddFile(string name, string contentType, string fileName, string file)
        {
            parts.Add(new FilePart(name, contentType, fileName, file));
        }

        /// <summary>
        /// Clears parts, all headers (including connection and range), the cached length and the
        /// Cancelled flag. An open connection stays open.
        /// </summary>
        public void Reset()
        {
            parts.Clear();
            headers.Clear();
            contentLength = 0;
            Cancelled = false;
        }

        /// <summary>
        /// The string is sent as UTF-8, and Content-length is its byte count, not its character
        /// count; for example "é" gives 2.
        /// </summary>
        public HTTPResponse SendMethod(HTTPMethod method, string contentType, string content)
        {
            MemoryStream contentIn = new MemoryStream(Encoding.UTF8.GetBytes(content));
            try
            {
                return SendMethod(method, contentIn, contentType, contentIn.Length, null);
            }
            finally
            {
                Utils.SafeClose(contentIn);
            }
        }

        /// <summary>
        /// Sends only the request line and headers, with no body and no Content-length.
        /// </summary>
        public HTTPResponse SendMethod(HTTPMethod method)
        {
            return SendReceive(FormatMethodHeaders(HTTPMethodUtils.GetMethodName(method)));
        }


        /// <summary>
        /// Sends a GET request and receives a response.
        /// </summary>
        /// <returns>an HttpResponse</returns>
        /// <exception cref="IOException"></exception>
        public HTTPResponse GET()
        {
            // Resolves to the four-argument SendMethod. With a null body, no content-length header
            // is stored.
            return SendMethod(HTTPMethod.GET, null, 0, null);
        }

        public HTTPResponse HEAD()
        {
            return SendMethod(HTTPMethod.HEAD, null, 0, null);
        }

        /// <summary>
        /// SendMethod closes the file stream in its finally; the content type is chosen from the
        /// file name.
        /// </summary>
        public HTTPResponse PUT(string file, HTTPProgressDelegate listener)
        {
            return SendMethod(HTTPMethod.PUT, new FileStream(file, FileMode.Open, FileAccess.Read), MimeTypes.GetFileMime(file), new FileInfo(file).Length, listener);
        }

        public HTTPResponse GetPutResumeableState(string file)
        {
            AddHeader("content-range", "bytes */*");
            try
            {
                // the query carries no body
                return SendMethod(HTTPMethod.PUT, null, MimeTypes.GetFileMime(file), 0, null);
            }
            finally
            {
                RemoveHeader("content-range");
            }
        }

        /// <summary>
        /// When a body is given, its length is stored in the headers dictionary under
        /// "content-length", where it stays for later requests. The response is read from the same
        /// connection stream the request was written to.
        /// </summary>
        protected virtual HTTPResponse SendMethod(HTTPMethod method, Stream contentIn, long contentInLength, HTTPProgressDelegate listener)
        {
            OpenConnection();
            try
            {
                st = connection.Stream;
                if (contentIn != null)
                {
                    headers["content-length"] = "" + contentInLength;
                }
                byte[] b = Encoding.UTF8.GetBytes(FormatMethodHeaders(HTTPMethodUtils.GetMethodName(method)));
                st.Write(b, 0, b.Length);
                if (contentIn != null)
                {
                    byte[] buf = new byte[32768];
                    int cb;
                    long total = 0;
                    while ((cb = contentIn.Read(buf, 0, buf.Length)) > 0)
                    {
                        st.Write(buf, 0, cb);

                        if (listener != null)
                        {
                            listener.Invoke(total, contentLength);
                        }
                        total += cb;
                    }
                    logger.Debug("SendMethod: sent " + total + " bytes.");
                }

                return new HTTPResponse(this, ReceiveHeaders(st), st, KeepAlive);
            }
            finally
            {
                Utils.SafeClose(contentIn);
            }
        }

        /// <summary>
        /// Content-type and Content-length are passed to the header formatter directly rather than
        /// stored; a length of -1 omits Content-length. The progress wrapper closes the socket
        /// stream on close only when KeepAlive is off. The response is read from the raw connection
        /// stream, so reading it reports no progress.
        /// </summary>
        protected virtual HTTPResponse SendMethod(HTTPMethod method, Stream contentIn, string contentType, long contentLength, HTTPProgressDelegate listener)
        {
            OpenConnection();
            try
            {
                st = new ProgressStream(listener, connection.Stream, contentLength, !KeepAlive);
                byte[] b = Encoding.UTF8.GetBytes(FormatMethodHeaders(HTTPMethodUtils.GetMethodName(method), contentType, contentLength));
                st.Write(b, 0, b.Length);
                if (contentIn != null)
                {
                    byte[] buf = new byte[32768];
                    int cb;
                    long total = 0;
                    while ((cb = contentIn.Read(buf, 0, buf.Length)) > 0)
                    {
                        st.Write(buf, 0, cb);

                        if (listener != null)
                        {
                            listener.Invoke(total, contentLength);
                        }
                        total += cb;
                    }
                }

                return new HTTPResponse(this, ReceiveHeaders(connection.Stream), connection.Stream, KeepAlive);
            }
            finally
            {
                Utils.SafeClose(contentIn);
            }
        }

        /// <summary>
        /// Sends a POST request and receives a response.
        /// </summary>
        /// <returns>an HttpResponse</returns>
        /// <exception cref="IOException"></exception>
        /// <exception cref="TransactionCancelledException">if cancelled</exception>
        public HTTPResponse POST()
        {
            return POST(null);
        }

        /// <summary>
        /// Sends a POST request and receives a response.
        /// </summary>
        /// <param name="listener">progress listener</param>
        /// <returns>an HttpResponse</returns>
        /// <exception cref="IOException"></exception>
        public virtual HTTPResponse POST(HTTPProgressDelegate listener)
        {
            // Write order is request line and headers, then each part's header, content and CRLF,
            // then the closing boundary. The Content-length header equals the body length computed
            // before anything is written.
            contentLength = 0; // will trigger recalculation
            OpenConnection();
            st = new ProgressStream(listener, connection.Stream, CalculateContentLength(), false);
            st.Flush();
            WriteString(st, FormatPostHeaders());
            foreach (Part part in parts)
            {
                st.Flush();
                WriteString(st, part.GetHeader());
                part.Send(st);
            }
            WriteString(st, FormatEpilog());
            st.Flush();

            return new HTTPResponse(this, ReceiveHeaders(st), st, KeepAlive);
        }

        /// <summary>
        /// Writes a fully formatted request as-is and reads the reply on the same connection.
        /// </summary>
        protected virtual HTTPResponse SendReceive(string raw)
        {
            OpenConnection();
            Stream stream = connection.Stream;
            WriteString(stream, raw);
            return new HTTPResponse(this, ReceiveHeaders(stream), stream, KeepAlive);
        }

        private ISocketConnection connection;
        private Stream st;
        /// <summary>
        /// Clears Cancelled and connects only when no connection is held, with a port of -1
        /// replaced by 80. Otherwise the existing connection is reused.
        /// </summary>
        private void OpenConnection()
        {
            lock (socketLock)
            {
                Cancelled = false;
                if (connection == null)
                {
                    string host = uri.Host;
                    int port = uri.Port;
                    if (port == -1)
                    {
                        port = 80;
                    }
                    connection = SocketFilter.Connect(host, port);
                }
            }
        }

        /// <summary>
        /// Closes the current request stream, then the connection, ignoring errors from the
        /// connection close. Both fields are cleared in finally so the next request always
        /// reconnects.
        /// </summary>
        public void CloseConnection()
        {
            lock (socketLock)
            {
                try
                {
                    Utils.SafeClose(st);
                    if (connection != null)
                    {
                        try
                        {
                            connection.Close();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                finally
                {
                    st = null;
                    connection = null;
                }
            }
        }

        /// <summary>
        /// Sets the flag before closing, so the flag is already visible while the connection is
        /// torn down. OpenConnection clears it on the next request.
        /// </summary>
        public void Cancel()
        {
            Cancelled = true;
            CloseConnection();
        }

        public bool Cancelled { get; private set; }

        public void Dispose()
        {
            CloseConnection();
        }

        private static void WriteString(Stream st, string str)
        {
            byte[] b = Encoding.UTF8.GetBytes(str);
            st.Write(b, 0, b.Length);
        }

        /// <summary>
        /// POST request line and stored headers, then the multipart content type with its boundary
        /// and the precomputed body length, then the blank line that ends the headers.
        /// </summary>
        private string FormatPostHeaders()
        {
            StringBuilder formatted = new StringBuilder();
            FormatMethodHeaders(formatted, "POST");
            HTTPServerResponse.FormatHeader(formatted, "Content-type", "multipart/form-data; boundary=" + BOUNDARY);
            HTTPServerResponse.FormatHeader(formatted, "Content-length", "" + CalculateContentLength());
            formatted.Append(CRLF);
            return formatted.ToString();
        }

        private string FormatMethodHeaders(string method)
        {
            StringBuilder formatted = new StringBuilder();
            FormatMethodHeaders(formatted, method);
            formatted.Append(CRLF);
            return formatted.ToString();
        }

        /// <summary>
        /// A null content type omits Content-type, and a length of -1 omits Content-length; a
        /// length of 0 is still sent.
        /// </summary>
        private string FormatMethodHeaders(string method, string contentType, long contentLength)
        {
            StringBuilder formatted = new StringBuilder();
            FormatMethodHeaders(formatted, method);
            if (contentType != null)
            {
                HTTPServerResponse.FormatHeader(formatted, "Content-type", contentType);
            }
            if (contentLength != -1)
            {
                HTTPServerResponse.FormatHeader(formatted, "Content-length", "" + contentLength);
            }
            formatted.Append(CRLF);
            return formatted.ToString();
        }

        /// <summary>
        /// Shared start of every request: the request line uses the path and query, and Host gets
        /// ":port" appended unless the port is -1. Stored headers come next, then any extra headers
        /// RequestFilter returns for this method and header set.
        /// </summary>
        private void FormatMethodHeaders(StringBuilder formatted, string method)
        {
            string host = uri.Host + (uri.Port != -1 ? (":" + uri.Port) : "");
            string path = uri.PathAndQuery;
            formatted.Append(method).Append(" ").Append(path).Append(" HTTP/1.1").Append(CRLF);
            HTTPServerResponse.FormatHeader(formatted, "Host", host);
            foreach (string header in headers.Keys)
            {
                HTTPServerResponse.FormatHeader(formatted, header, headers[header]);
            }
            if (RequestFilter != null)
            {
                Dictionary<string, string> additionalHeaders = RequestFilter.AddHeaders(method, headers);
                if (additionalHeaders != null)
                {
                    foreach (string additionalHeader in additionalHeaders.Keys)
                    {
                        HTTPServerResponse.FormatHeader(formatted, additionalHeader, additionalHeaders[additionalHeader]);
                    }
                }
            }
        }

        /// <summary>
        /// Treats -1 as the HTTP default port 80, so a URI with no explicit port and one with port
        /// 80 compare as the same.
        /// </summary>
        private static int GetPort(Uri uri)
        {
            if (uri.Port == -1)
            {
                return 80;
            }
            return uri.Port;
        }

        /// <summary>
        /// Closing delimiter "--boundary--" followed by CRLF and a blank line, 48 bytes in total.
        /// All characters are ASCII, so its string length equals its byte count.
        /// </summary>
        private string FormatEpilog()
        {
            StringBuilder formatted = new StringBuilder();
            formatted.Append("--").Append(BOUNDARY).Append("--").Append(CRLF);
            formatted.Append(CRLF);
            return formatted.ToString();
        }

        /// <summary>
        /// Sums every part's length plus the 48-byte epilog and caches the result; for example, one
        /// 92-byte field part gives 140. An empty part list gives 48.
        /// </summary>
        private int CalculateContentLength()
        {
            if (contentLength != 0)
            {
                return contentLength; // already calculated
            }
            contentLength = 0;
            foreach (Part part in parts)
            {
                contentLength += part.GetLength();
            }
            contentLength += FormatEpilog().Length;
            return contentLength;
        }


        /// <summary>
        /// Counts bytes passing through to the wrapped stream. It calls the listener when more than
        /// 16384 bytes (0x4000) have moved since the last report, or when the count reaches the
        /// total. Counts are clamped to the total.
        /// </summary>
        private class ProgressStream : Stream
        {
            private HTTPProgressDelegate progressDelegate;
            private Stream innerStream;
            private long total;
            bool closeUnderlayingStream;

			public ProgressStream(HTTPProgressDelegate progressDelegate, Stream innerStream, long total, bool closeUnderlayingStream)
            {
                this.innerStream = innerStream;
                this.total = total;
                this.progressDelegate = progressDelegate;
                this.closeUnderlayingStream = closeUnderlayingStream;
            }

            long sent = 0;
            long read = 0;
            private long prevProgress;

            /// <summary>
            /// Example with a total of 40000 and four writes of 10000: there is no report at 10000,
            /// a report at 20000, none at 30000, and a final report at 40000 because it equals the
            /// total.
            /// </summary>
            public override void Write(byte[] buf, int offset, int count)
            {
                innerStream.Write(buf, offset, count);
                sent += count;
                if (sent > total)
                {
                    sent = total; // just in case
                }
                if (sent - prevProgress > 0x4000 || sent == total)
                {
                    if (progressDelegate != null)
                    {
                        progressDelegate(sent, total);
                    }
                    prevProgress = sent;
                }
            }
            /// <summary>
            /// Same reporting rule as Write, applied to bytes read; a zero-byte read (end of
            /// stream) reports nothing.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                int cb = innerStream.Read(buffer, offset, count);
                if (cb > 0)
                {
                    read += cb;
                    if (read > total)
                    {
                        read = total; //just in case
                    }
                    if (read - prevProgress > 0x4000 || read == total)
                    {
                        if (progressDelegate != null)
                        {
                            progressDelegate(read, total);
                        }
                        prevProgress = read;
                    }
                }
                return cb;
            }
            public override bool CanRead
            {
                get { return innerStream.CanRead; }
            }

            public override bool CanSeek
            {
                get { return innerStream.CanSeek; }
            }

            public override bool CanWrite
            {
                get { return innerStream.CanWrite; }
            }

            public override long Position
            {
                get
                {
                    return innerStream.Position;
                }
                set
                {
                    innerStream.Position = value;
                }
            }

            public override long Length
            {
                get { return innerStream.Length; }
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                return innerStream.Seek(offset, origin);
            }

            public override void SetLength(long value)
            {
                innerStream.SetLength(value);
            }

            public override void Flush()
            {
                innerStream.Flush();
            }

            /// <summary>
            /// Closes the wrapped stream only when the constructor asked for it, so a keep-alive
            /// connection survives closing the wrapper.
            /// </summary>
            public override void Close()
            {
                base.Close();
                if (closeUnderlayingStream)
                {
                    innerStream.Close();
                }
            }
        }

        /// <summary>
        /// To read the headers in a http response.
        /// </summary>
        /// <param name="stream">Stream to read from</param>
        /// <returns>string containing http headers separated by \r\n</returns>
        /// <exception cref="IOException">if IO fails</exception>
        private string ReceiveHeaders(Stream stream)
        {
            StreamSplitter splitter = new StreamSplitter(stream, HTTPServer.ENCODING);
            string headers = null;
            // Stops at the first blank line that ends the header block, and throws if the stream
            // ends before it is found.
            if (!splitter.ReadUntil("\r\n\r\n", out headers))
            {
                throw new IOException("Headers are truncated");
            }
            return headers;
        }
    }
}
