/*
 * An HTTPClient that retries a request when it fails with IOException. Each of the send paths
 * makes up to retransmitCount attempts. After each failure the connection is closed, the thread
 * waits retransmitDelay, and the request is sent again. The last failure's exception is rethrown.
 * For bodies, the starting position is remembered and restored before each retry, and the caller's
 * stream is disposed once all attempts end.
 */
using System;
using System.IO;
using System.Net.Sockets;
using CALSARIX.Webdav;
using log4net;
using System.Threading;

namespace CALSARIX.Webdav
{
    public class HTTPClientRetransmit : HTTPClient
    {
        /// <summary>
        /// With 5 attempts and a 1000 ms wait, a request that keeps failing blocks for about 4
        /// seconds of waits plus the time of the attempts themselves.
        /// </summary>
        private int retransmitCount = 5;
        private int retransmitDelay = 1000; // ms

        public HTTPClientRetransmit(string uri)
            : base(uri)
        {
        }

        public HTTPClientRetransmit(Uri uri)
            : base(uri)
        {
        }

        protected override HTTPResponse SendMethod(HTTPMethod method, Stream contentIn, long contentInLength, HTTPProgressDelegate listener)
        {
            // each attempt sends the body from its start: the base closes only the view it is given, the stream is closed here
            long start = contentIn != null && contentIn.CanSeek ? contentIn.Position : 0;
            using (contentIn)
            {
                for (int i = 0; i < retransmitCount; i++)
                {
                    try
                    {
                        if (i > 0 && contentIn != null)
                        {
                            contentIn.Position = start;
                        }
                        // Each attempt passes a new ContentLengthStream wrapper around the same
                        // stream, with the declared length left to contentInLength.
                        return base.SendMethod(method, contentIn != null ? new ContentLengthStream(contentIn, null, false, long.MaxValue) : null, contentInLength, listener);
                    }
                    catch (IOException e)
                    {
                        if (i == retransmitCount - 1)
                        {
                            throw e;
                        }

                        // Closing the connection makes the next attempt start from a fresh
                        // connection rather than reuse the one that failed.
                        CloseConnection();
                        Thread.Sleep(retransmitDelay);
                    }
                }

                // Reached only if retransmitCount is zero or negative, since otherwise the last
                // attempt either returns or rethrows.
                throw new IOException("Failed");
            }
        }

        /// <summary>
        /// Same retry and rewind procedure as the overload above, with a content type passed
        /// through to the base.
        /// </summary>
        protected override HTTPResponse SendMethod(HTTPMethod method, Stream contentIn, String contentType, long contentLength, HTTPProgressDelegate listener)
        {
            // each attempt sends the body from its start: the base closes only the view it is given, the stream is closed here
            long start = contentIn != null && contentIn.CanSeek ? contentIn.Position : 0;
            using (contentIn)
            {
                for (int i = 0; i < retransmitCount; i++)
                {
                    try
                    {
                        if (i > 0 && contentIn != null)
                        {
                            contentIn.Position = start;
                        }
                        return base.SendMethod(method, contentIn != null ? new ContentLengthStream(contentIn, null, false, long.MaxValue) : null, contentType, contentLength, listener);
                    }
                    catch (IOException e)
                    {
                        if (i == retransmitCount - 1)
                        {
                            throw e;
                        }

                        CloseConnection();
                        Thread.Sleep(retransmitDelay);
                    }
                }

                throw new IOException("Failed");
            }
        }

        /// <summary>
        /// POST is retried as a whole; any body it sends is handled by the SendMethod overrides it
        /// may call.
        /// </summary>
        public override HTTPResponse POST(HTTPProgressDelegate listener)
        {
            for (int i = 0; i < retransmitCount; i++)
            {
                try
                {
                    return base.POST(listener);
                }
                catch (IOException e)
                {
                    if (i == retransmitCount - 1)
                    {
                        throw e;
                    }

                    CloseConnection();
                    Thread.Sleep(retransmitDelay);
                }
            }

            throw new IOException("Failed");
        }

        /// <summary>
        /// Retries a request that is already a raw string, so no rewinding is needed between
        /// attempts.
        /// </summary>
        protected override HTTPResponse SendReceive(string raw)
        {
            for (int i = 0; i < retransmitCount; i++)
            {
                try
                {
                    return base.SendReceive(raw);
                }
                catch (IOException e)
                {
                    if (i == retransmitCount - 1)
                    {
                        throw e;
                    }

                    CloseConnection();
                    Thread.Sleep(retransmitDelay);
                }
            }

            throw new IOException("Failed");
        }
    }
}
