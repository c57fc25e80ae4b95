/*
 * Models both sides of an HTTP exchange. HTTPServerRequest wraps an incoming request's parsed
 * headers, form parameters and body. HTTPResponse parses a received status line and headers. Both
 * read the headers into typed properties and wrap the raw body stream so that reading stops at the
 * message end: a ChunkedStream for chunked transfer coding, or a ContentLengthStream for a fixed
 * length. HTTPResponse also ties the client connection to its body, closing it at the body end or
 * on Dispose unless client and server both chose keep-alive.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CALSARIX.Webdav;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;

namespace CALSARIX
{
    namespace Webdav
    {
        /// <summary>
        /// Represents a HTTP request.
        /// <para>
        /// HTTP request specification - http://www.w3.org/Protocols/rfc2616/rfc2616-sec5.html
        /// </para>
        /// </summary>
        public class HTTPServerRequest
        {
            private static readonly log4net.ILog logger = log4net.LogManager.GetLogger("HTTPServerRequest");

            /// <summary>
            /// Header lookups below use lower-case names such as "content-length", so the headers
            /// dictionary must hold lower-case keys or compare without case for them to be found.
            /// </summary>
            public HTTPServerRequest(Uri uri, HTTPMethod method, Dictionary<string, string> headers, Dictionary<string, string> parms,
                    IPEndPoint remoteAddress, Stream st)
            {
                this.Uri = uri;
                this.Method = method;
                this.Headers = headers;
                this.Parms = parms;
                this.RemoteAddress = remoteAddress;

                // Headers are parsed before the body is wrapped because the stream type depends on
                // Chunked and ContentLength; a malformed header leaves the constructor as a
                // RequestException with BAD_REQUEST.
                ParseHeaders();

                // Without an input stream, Stream stays null.
                if (st != null)
                {
                    if (this.Chunked)
                    {
                        // as for now I'm assuming, there is no content-length with chunked transfer-coding, which is not true for http-responses
                        if (this.ContentLength != -1)
                        {
                            logger.Warn("HTTPServerRequest: invalid HTTP request, content-length is present with chunked transfer-coding: " +
                                headers);
                            // Both markers at once make the body end ambiguous, so the request is
                            // refused with BAD_REQUEST.
                            throw new RequestException(HTTPStatus.BAD_REQUEST, "Invalid HTTP request, content-length is present with chunked transfer-coding");
                        }

                        // The chunked wrapper ends after the final chunk; no end callback is given
                        // on the server side.
                        this.Stream = new ChunkedStream(st, null, false, false);
                    }
                    else
                    {
                        if (ContentLength == -1)
                        {
                            // content-length of -1 indicates an input stream whose end is determined by the closed socket
                            this.Stream = st;
                        }
                        else
                        {
                            // With Content-Length: 10 the wrapper yields 10 bytes and then ends,
                            // leaving anything after them on the connection unread.
                            this.Stream = new ContentLengthStream(st, null, false, ContentLength);
                        }

                    }
                }
            }

            private void ParseHeaders()
            {
                // A missing or blank value gives -1, the marker the constructor reads as "no
                // length".
                if (Headers.ContainsKey("content-length") && Headers["content-length"].Trim().Length != 0)
                {
                    try
                    {
                        // Convert.ToInt64 accepts surrounding whitespace, so " 42 " gives 42. Text
                        // such as "abc" throws FormatException and becomes BAD_REQUEST, while a
                        // number beyond the long range throws OverflowException, which is not
                        // caught here.
                        ContentLength = Convert.ToInt64(Headers["content-length"]);
                    }
                    catch (FormatException)
                    {
                        logger.Warn("ParseHeaders: invalid Content-Length: " + Headers["content-length"]);
                        throw new RequestException(HTTPStatus.BAD_REQUEST);
                    }
                }
                else
                {
                    ContentLength = -1;
                }

                if (Headers.ContainsKey("content-type"))
                {
                    ContentType = Headers["content-type"];
                }

                // A malformed Content-Range, Range or Last-Modified rejects the whole request,
                // even though each of these headers is optional.
                if (Headers.ContainsKey("content-range"))
                {
                    try 
                    {
                        this.ContentRange = ContentRange.Parse(Headers["content-range"]);
                    }
                    catch(FormatException e)
                    {
                        logger.Warn("ParseHeaders: " + e.Message);
                        throw new RequestException(HTTPStatus.BAD_REQUEST);
                    }
                }
                if (Headers.ContainsKey("range"))
                {
                    try
                    {
                        this.Range = Range.Parse(Headers["range"]);
                    }
                    catch (FormatException e)
                    {
                        logger.Warn("ParseHeaders: " + e.Message);
                        throw new RequestException(HTTPStatus.BAD_REQUEST);
                    }
                }

                if (Headers.ContainsKey("transfer-encoding"))
                {
                    // Stored as sent; Chunked compares it with HeaderEquals rather than plain
                    // equality.
                    TransferCoding = Headers["transfer-encoding"];
                }

                if (Headers.ContainsKey("last-modified"))
                {
                    try
                    {
                        LastModified = HTTPUtils.ParseDate(Headers["last-modified"]);
                    }
                    catch (FormatException) 
                    {
                        logger.Warn("ParseHeaders: invalid lastModified: " + Headers["last-modified"]);
                        throw new RequestException(HTTPStatus.BAD_REQUEST);
                    }
                }
            }

            public string ContentType { get; private set; }
            public long ContentLength { get; private set; }
            /// <summary>
            /// Null when the request has no Last-Modified header.
            /// </summary>
            public long? LastModified { get; private set; }
            public string TransferCoding { get; private set; }
            public ContentRange ContentRange { get; private set; }
            public Range Range { get; private set; }

            /// <summary>
            /// True only with a Connection header matching keep-alive; an absent header gives
            /// false.
            /// </summary>
            public bool KeepAlive
            {
                get 
                {
                    string connection = GetHeader("connection");
                    return (connection != null) && HTTPHeaders.HeaderEquals(connection, "keep-alive");
                }
            }

            /// <summary>
            /// True only when Transfer-Encoding matches chunked by HeaderEquals; it decides which
            /// body wrapper the constructor builds.
            /// </summary>
            public bool Chunked
            {
                get 
                {
                    return (TransferCoding != null) && HTTPHeaders.HeaderEquals(TransferCoding, "chunked");
                }
            }

            /// <summary>
            /// Provides header object specified by its name.
            /// </summary>
            /// <param name="header">the name of the header to return</param>
            /// <returns></returns>
            public String GetHeader(String header)
            {
                // Absent headers give null; whether the name's case matters depends on the
                // comparer of the dictionary passed in.
                if (!Headers.ContainsKey(header))
                {
                    return null;
                }
                return Headers[header];
            }


            /// <summary>
            /// Checks whether this HTTPServerRequest contains the specified header.
            /// </summary>
            /// <param name="header"></param>
            /// <returns></returns>
            public bool HasHeader(String header)
            {
                return Headers.ContainsKey(header);
            }

            // Contained Uri.
            public Uri Uri { get; private set; }

            // Contained HTTP method.
            public HTTPMethod Method { get; private set; }

            // Contained HTTP headers.
            public Dictionary<string, string> Headers { get; private set; }

            // Contained request parameters.
            public Dictionary<string, string> Parms { get; private set; }

            // Contained remote socket address.
            public IPEndPoint RemoteAddress { get; private set; }

            // Contained data input stream.
            public Stream Stream { get; private set; }

            public override string ToString()
            {
                // Prints headers and parameters through Utils.PrintDictionary; the body stream is
                // left out, so logging never reads it.
                return "HTTPServerRequest [uri=" + Uri + ", method=" + Method + ", headers=" + Utils.PrintDictionary(Headers) +
                    ", parms=" + Utils.PrintDictionary(Parms) + ", remoteSocketAddress=" + RemoteAddress + "]";
            }
        }

        /// <summary>
        /// Represents HTTP response from client.
        /// </summary>
        public class HTTPResponse : IDisposable
        {
            private static readonly log4net.ILog logger = log4net.LogManager.GetLogger("HTTPResponse");

            private HTTPClient httpClient;
            /// <summary>
            /// Whether the client wanted the connection kept; it is reused only when this and the
            /// response's own Connection: keep-alive both hold.
            /// </summary>
            private bool clientKeepAlive;

            /// <summary>
            /// HTTP response specification - http://www.w3.org/Protocols/rfc2616/rfc2616-sec5.html
            /// </summary>
            /// <param name="headers">Header of HTTP response.</param>
            public HTTPResponse(string headers)
                : this(null, headers, null, false)
            {
            }

            /// <summary>
            /// The bounded body stream; null when no raw stream was given, and again after Dispose.
            /// </summary>
            private LengthLimitStream stream;
            /// <summary>
            /// Case-insensitive, so "Content-Length" and "content-length" name the same entry,
            /// unlike the request side, whose dictionary comes from the caller.
            /// </summary>
            private Dictionary<String, String> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public HTTPResponse(HTTPClient httpClient, string headers, System.IO.Stream stream, bool clientKeepAlive)
            {
                // Null means nothing was received at all.
                if (headers == null)
                {
                    logger.Warn("HTTPResponse: empty HTTP response");
                    throw new IOException("empty HTTP response");
                }
                // Empty entries are dropped, so the blank line ending the header block vanishes
                // and lines[0] is the status line; text made only of CRLFs leaves no lines and is
                // rejected next.
                string[] lines = headers.Split(new String[]{ "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length < 1)
                {
                    logger.Warn("HTTPResponse: invalid HTTP response : " + headers);
                    throw new IOException("invalid HTTP response: " + headers);
                }
                this.httpClient = httpClient;
                this.clientKeepAlive = clientKeepAlive;

                // The status line must come first, and its parsing can throw before any header is
                // read.
                this.Status = GetStatusFromStatusLine(lines[0]);
                for (int i = 1; i < lines.Length; i++)
                {
                    // Lines without a colon are skipped, and a name seen twice keeps its last
                    // value. "Content-Type: text/plain" gives name "Content-Type" and value
                    // "text/plain", while "X-A:" ends at its colon and keeps the empty value.
                    int colonPos = lines[i].IndexOf(":");
                    if (colonPos >= 0)
                    {
                        string headerName = lines[i].Substring(0, colonPos).Trim();
                        string headerValue = "";
                        if (colonPos < (lines[i].Length - 1))
                        {
                            headerValue = lines[i].Substring(colonPos + 1).Trim();
                        }
                        this.headers[headerName] = headerValue;
                    }
                }

                ParseHeaders();

                // Without a raw stream, as with the headers-only constructor, no body is wrapped.
                if (stream != null)
                {
                    if (Chunked)
                    {
                        // as for now I'm assuming, there is no content-length with chunked transfer-coding, which is not true for http-responses
                        if (ContentLength != -1)
                        {
                            logger.Warn("HTTPResponse: invalid HTTP response, content-length is present with chunked transfer-coding: " +
                                headers);
                            throw new IOException("Iinvalid HTTP response, content-length is present with chunked transfer-coding");
                        }
                        this.stream = new ChunkedStream(stream,
                            delegate(LengthLimitStream st) 
                            {
                                // Runs when the body end is reached. The connection closes then
                                // unless both sides chose keep-alive, so a finished response
                                // releases its socket before Dispose is called; with no client
                                // there is nothing to close.
                                if (!clientKeepAlive || !this.KeepAlive)
                                {
                                    if (httpClient != null)
                                    {
                                        httpClient.CloseConnection();
                                    }
                                }
                            }, false, false);
                    }
                    else
                    {
                        // Unlike a request, a fixed-length response must state its length; reading
                        // until the socket closes is not offered here.
                        if (ContentLength == -1)
                        {
                            logger.Warn("HTTPResponse: invalid HTTP response, content-length is empty or missing: " + headers);
                            throw new IOException("Invalid HTTP response, content-length is missing");
                        }

                        long length;
                        // A partial response is bounded by ContentRange.Count instead of
                        // Content-Length.
                        if (this.ContentRange != null)
                        {
                            length = this.ContentRange.Count;
                        }
                        else
                        {
                            length = ContentLength;
                        }
                        this.stream = new ContentLengthStream(stream,
                            delegate(LengthLimitStream st) 
                            {
                                if (!clientKeepAlive || !this.KeepAlive)
                                {
                                    if (httpClient != null)
                                    {
                                        httpClient.CloseConnection();
                                    }
                                }
                            }, false, length);
                    }
                }
            }

            private void ParseHeaders()
            {
                // Here only a bad Content-Range is turned into an IOException; a bad
                // Content-Length, Range or Last-Modified leaves the constructor with whatever
                // exception its parser throws.
                if (headers.ContainsKey("content-length") && headers["content-length"].Trim().Length != 0)
                {
                    this.ContentLength = Convert.ToInt64(headers["content-length"]);
                }
                else
                {
                    this.ContentLength = -1;
                }

                if (headers.ContainsKey("content-type"))
                {
                    ContentType = headers["content-type"];
                }

                if (headers.ContainsKey("content-range"))
                {
                    try
                    {
                        this.ContentRange = ContentRange.Parse(headers["content-range"]);
                    }
                    catch (FormatException)
                    {
                        string message = "invalid Content-Range: " + headers["content-range"];
                        logger.Warn("ParseHeaders: " + message);
                        throw new IOException(message);
                    }
                }
                if (headers.ContainsKey("range"))
                {
                    this.Range = Range.Parse(headers["range"]);
                }

                if (headers.ContainsKey("transfer-encoding"))
                {
                    TransferCoding = headers["transfer-encoding"];
                }

                if (headers.ContainsKey("last-modified"))
                {
                    LastModified = HTTPUtils.ParseDate(headers["last-modified"]);
                }
            }

            public HTTPStatus Status { get; private set; }
            public string ContentType { get; private set; }
            public long ContentLength { get; private set; }
            public long? LastModified { get; private set; }
            public string TransferCoding { get; private set; }
            public ContentRange ContentRange { get; private set; }
            public Range Range { get; private set; }

            public bool KeepAlive
            {
                get 
                {
                    string connection = GetHeader("connection");
                    return (connection != null) && HTTPHeaders.HeaderEquals(connection, "keep-alive");
                }
            }

            public bool Chunked
            {
                get 
                {
                    return (TransferCoding != null) && HTTPHeaders.HeaderEquals(TransferCoding, "chunked");
                }
            }

            /// <summary>
            /// Returns data stream of HTTP response.
            /// </summary>
            public Stream Stream
            {
                // Null when there was no raw stream or after Dispose; reading it directly also
                // drives the end callback.
                get
                {
                    return stream;
                }
            }

            /// <summary>
            /// Each call makes a new reader over the same body, decoding with HTTPServer.ENCODING
            /// and ignoring byte order marks; two readers used together would split the buffered
            /// bytes between them.
            /// </summary>
            public StreamReader GetReader()
            {
                return new StreamReader(Stream, HTTPServer.ENCODING, false);
            }

            /// <summary>
            /// Returns count of downloaded content by HTTP response.
            /// </summary>
            public long ReceivedCount { get; private set; }


            /// <summary>
            /// Reads content of HTTP response.
            /// </summary>
            /// <returns></returns>
            public string ReadContent()
            {
                // Reads the body to its end, which also reaches the length limit and so runs the
                // connection callback set in the constructor.
                StreamSplitter splitter = new StreamSplitter(stream, HTTPServer.ENCODING);
                return splitter.ReadAll();
            }

            /// <summary>
            /// Returns value of HTTP header.
            /// </summary>
            /// <param name="header"></param>
            /// <returns></returns>
            public string GetHeader(String header)
            {
                if (!headers.ContainsKey(header))
                {
                    return null;
                }
                return headers[header];
            }

            /// <summary>
            /// Checks whether the HTTP response contains the header.
            /// </summary>
            /// <param name="header"></param>
            /// <returns></returns>
            public bool HasHeader(String header)
            {
                return headers.ContainsKey(header);
            }

            /// <summary>
            /// Writes body of HTTP response to local file with optional tracking progress.
            /// </summary>
            /// <param name="outFile">Out file name.</param>
            /// <param name="progressListener">Optional callback interface to progress. Specifies <code>NULL</code> to ignore tracking.</param>
            public void WriteToFile(String outFile, HTTPProgressDelegate progressListener)
            {
                // OpenOrCreate keeps an existing file, so a ranged response can write after the
                // part already saved instead of starting over.
                using (FileStream outStr = new FileStream(outFile, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write))
                {
                    byte[] buf = new byte[1024 * 32]; // 32k should be enough
                    int read;
                    ReceivedCount = 0;
                    // if content was partially received from server (206) - do not lose
                    // content range that was downloaded
                    if (this.ContentRange != null)
                    {
                        // ReceivedCount starts at the range start, so progress counts the whole
                        // file: starting at 500 with 100 bytes read, the listener sees 600.
                        ReceivedCount += this.ContentRange.Start;
                        outStr.Seek(this.ContentRange.Start, SeekOrigin.Begin);
                    }
                    else
                    {
                        // A full response first empties the file, so an older, longer file leaves
                        // no stale tail.
                        outStr.SetLength(0);
                    }

                    while ((read = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        outStr.Write(buf, 0, read);
                        ReceivedCount += read;
                        if (progressListener != null)
                        {
                            // The listener gets the running count and ContentLength, which is -1
                            // for a chunked body.
                            progressListener(ReceivedCount, ContentLength);
                        }
                    }

                    // The loop stops at the first 0 from Read; if the limit flag is still unset,
                    // the body ended early. With Content-Length 1000 and 400 bytes received, the
                    // message reads Expected 1000 bytes, but received 400, and the 400 bytes stay
                    // in the file.
                    if (!stream.IsLengthLimitReached())
                    {
                        string message;
                        if (!Chunked)
                        {
                            long expected = this.ContentRange != null ? this.ContentRange.Count : this.ContentLength;
                            message = "Content is truncated. Expected " + expected + " bytes, but received " +
                                ReceivedCount;
                        }
                        else
                        {
                            message = "Content is truncated. Received only " + ReceivedCount;
                        }
                        throw new IOException(message);
                    }
                }
            }

            public static HTTPStatus GetStatusFromStatusLine(string statusLine)
            {
                // "HTTP/1.1 404 Not Found" splits into three parts and parts[1] "404" gives 404.
                // Fewer than two parts throws IOException, and a non-numeric code throws
                // FormatException from Convert.ToInt32.
                string[] parts = statusLine.Trim().Split(new char[] { ' ' });
                if (parts.Length < 2)
                {
                    throw new IOException("invalid status line: " + statusLine);
                }
                int statusCode = Convert.ToInt32(parts[1]);
                return GetStatusCodeByInt(statusCode);
            }

            private static HTTPStatus GetStatusCodeByInt(int i)
            {
                // Linear search over the enum values; a code with no HTTPStatus member is logged
                // and reported as INTERNAL_ERROR.
                foreach (HTTPStatus statusCode in Enum.GetValues(typeof(HTTPStatus)).Cast<HTTPStatus>())
                {
                    if ((int)statusCode == i)
                    {
                        return statusCode;
                    }
                }
                logger.Warn("GetStatusCodeByInt: unknown http status code " + i);
                return HTTPStatus.INTERNAL_ERROR;
            }

            /// <summary>
            /// Checks is <code>HTTPResponse</code> closed or not.
            /// </summary>
            public bool Closed { get; private set; }

            /// <summary>
            /// Close stream of HTTP response, and if keep-alive wasn't established, close connection.
            /// </summary>
            public void Close()
            {
                // Same as Dispose, so either may be called, and more than once.
                Dispose();
            }

            #region IDisposable Members

            public void Dispose()
            {
                // The Closed flag makes repeated calls do nothing.
                if (Closed)
                {
                    return;
                }
                // Set before closing, so a failure inside still leaves the response marked closed.
                Closed = true;

                // Without keep-alive on both sides the whole connection is closed; otherwise only
                // the body stream goes to Utils.SafeClose, leaving the connection with the client
                // for its next request.
                if (!clientKeepAlive || !KeepAlive)
                {
                    if (httpClient != null)
                    {
                        httpClient.CloseConnection();
                    }
                }
                else
                {
                    Utils.SafeClose(stream);
                }
                // Stream returns null from now on.
                stream = null;
            }

            #endregion
        }
    }
}
