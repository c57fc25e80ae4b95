/*
 * Carries security requests over HTTP in both directions. Start builds the packet handlers, then
 * runs an HTTPServer whose requests go to HandleRequest. HandleRequest passes the form fields to
 * HandlePacket and writes back the result name, plus CRLF and data when there is any. SendRequest
 * is the client side: it posts the same fields on a new connection for each call and parses the
 * reply back into a SecurityResponse.
 */
using System;
using System.IO;
using System.Net;
using CALSARIX.Webdav;
using log4net;

namespace CALSARIX.Security.Protocol
{
    /// <summary>
    /// The transport of security requests over HTTP: a request goes as the form fields of a
    /// multipart POST, and the reply body is the result name, then CRLF and the data if any.
    /// </summary>
    public class HTTPTransport : HTTPTransportBase, ITransport
    {
        private static readonly ILog log = LogManager.GetLogger("HTTPTransport");

        private HTTPServer server;

        public IPEndPoint SocketAddress
        {
            get { return server.SocketAddress; }
        }

        /// <summary>
        /// Listens on the first free port from socketAddress's port up the range.
        /// </summary>
        public void Start(IPEndPoint socketAddress, int portRange, ITransportCallback transportCallback)
        {
            // Handlers are created before the server starts, so the first incoming request already
            // finds them.
            CreatePacketHandlers(transportCallback);
            server = new HTTPServer(socketAddress.Address, socketAddress.Port, portRange);
            server.DebugTag = "HTTPTransport";
            server.HandleRequest += HandleRequest;
            server.Start();
        }

        public void Stop()
        {
            server.Stop();
        }

        /// <summary>
        /// Sends a request and waits for the reply. Each request has its own connection, so
        /// keepAlive is not used.
        /// </summary>
        /// <exception cref="IOException">if communication fails</exception>
        public SecurityResponse SendRequest(SecurityRequest request, IPEndPoint destAddress, bool keepAlive)
        {
            using (HTTPClient client = new HTTPClient("http://" + destAddress + "/"))
            {
                // The type travels as its enum name, which the receiving side maps back with
                // GetTypeByName.
                client.AddField(Type, Enum.GetName(typeof(SecurityRequestType), request.Type));
                if (request.HasPayload())
                {
                    // A payload is sent encrypted, with its session id in clear next to it;
                    // without a payload the plain Data field is sent instead.
                    client.AddField(Data, request.Payload.Encrypt());
                    client.AddField(SessionId, "" + request.Payload.SessionId);
                    if (request.Payload.HasServiceId())
                    {
                        client.AddField(ServiceId, request.Payload.ServiceId);
                    }
                }
                else
                {
                    client.AddField(Data, request.Data);
                }
                if (request.ServiceToken != null)
                {
                    client.AddField(ServiceToken, request.ServiceToken);
                }

                string content;
                using (HTTPResponse response = client.POST())
                {
                    content = response.ReadContent();
                }

                // The reply is split at the first CRLF: "Error\r\nabc" gives result "Error" and
                // data "abc", while a reply with no CRLF has null data.
                int pos = content.IndexOf(SecurityRequest.SEQ_CRLF);
                string result = pos < 0 ? content : content.Substring(0, pos);
                // A first line that is not a SecurityResponseResult name, empty text included,
                // ends in an IOException.
                if (!Enum.IsDefined(typeof(SecurityResponseResult), result))
                {
                    log.Warn("SendRequest: invalid response from " + destAddress + ": " + content);
                    throw new IOException("Invalid response: " + content);
                }
                return new SecurityResponse((SecurityResponseResult)Enum.Parse(typeof(SecurityResponseResult), result),
                    pos < 0 ? null : content.Substring(pos + SecurityRequest.SEQ_CRLF.Length));
            }
        }

        private void HandleRequest(HTTPServerRequest request, HTTPServerResponse response)
        {
            SecurityResponse securityResponse = null;
            try
            {
                string type = request.Parms.ContainsKey(Type) ? request.Parms[Type] : null;
                securityResponse = HandlePacket(SecurityRequest.GetTypeByName(type), request.Parms, request.RemoteAddress);
            }
            catch (Exception e)
            {
                log.Warn("HandleRequest: exception in packet handler", e);
            }
            // Any exception or null answer from the handler becomes a bare Error reply, so the
            // peer always gets a parseable response.
            if (securityResponse == null)
            {
                securityResponse = new SecurityResponse(SecurityResponseResult.Error);
            }

            string content = Enum.GetName(typeof(SecurityResponseResult), securityResponse.Result);
            if (securityResponse.Data != null)
            {
                content += SecurityRequest.SEQ_CRLF + securityResponse.Data;
            }
            // The status is always 200; success or failure is carried only in the text body.
            response.Write(HTTPStatus.OK, "text/plain; charset=utf-8", content);
        }
    }
}
