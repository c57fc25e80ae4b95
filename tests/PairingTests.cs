/*
 * Pairs two devices run by TwoDevices and tests sessions, services and unpairing between them. The
 * first two tests pair from either side, including a failed attempt with a wrong PIN, and read
 * each side's peers.xml through FileHolds. The third test runs one paired pair without TLS through
 * the service token check, session and service close, a restart from the saved files, wait and
 * error answers, and unpairing. The last test uses an HTTPServer alone and checks form posts on a
 * connection that is kept alive.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using CALSARIX.Devices;
using CALSARIX.Devices.Services;
using CALSARIX.Security;
using CALSARIX.Security.Protocol;
using CALSARIX.Transactions;
using CALSARIX.Webdav;
using Xunit;

namespace Tests
{
    public class PairingTests
    {
        /// <summary>
        /// Plain substring search of &lt;Dir&gt;/&lt;side id&gt;/peers.xml for the peer id; it
        /// answers whether the id appears anywhere in the file.
        /// </summary>
        private static bool FileHolds(TwoDevices two, string side, string peerId)
        {
            return File.ReadAllText(Path.Combine(two.Dir, side, "peers.xml")).Contains(peerId);
        }

        [Fact]
        public void DeviceStartsPairing_WrongPinFailsThenPinPairs()
        {
            using (TwoDevices two = new TwoDevices())
            {
                // The wrong PIN ends in Error with InvalidPasswordException and leaves neither
                // side paired; the next line shows that a correct pairing still works after it.
                PairTransaction wrong = two.Pair(two.Phone, wrongPin: true);
                Assert.Equal(TransactionState.Error, wrong.State);
                Assert.IsType<InvalidPasswordException>(wrong.Exception);
                Assert.False(two.PcOnPhone.Paired);
                Assert.False(two.PhoneOnPc.Paired);

                Assert.Equal(TransactionState.Finished, two.Pair(two.Phone).State);
                Assert.True(two.PcOnPhone.Paired);
                Assert.True(two.PhoneOnPc.Paired);
                // Each side's file names the other, so pairing is written down on both devices.
                Assert.True(FileHolds(two, TwoDevices.PC_ID, TwoDevices.PHONE_ID));
                Assert.True(FileHolds(two, TwoDevices.PHONE_ID, TwoDevices.PC_ID));
            }
        }

        [Fact]
        public void PcStartsPairing()
        {
            using (TwoDevices two = new TwoDevices())
            {
                Assert.Equal(TransactionState.Finished, two.Pair(two.Pc).State);
                Assert.True(two.PhoneOnPc.Paired);
                Assert.True(two.PcOnPhone.Paired);
            }
        }

        [Fact]
        public void SessionServiceRestartAndUnpair()
        {
            // Without TLS, so that a plain request shows the service token check.
            using (TwoDevices two = new TwoDevices(tls: false))
            {
                two.Pair(two.Pc);
                two.Phone.AddLocalService(new BrowseDeviceService());
                int sessionOpens = 0;
                // Counts the Phone's session opens and allows each one; the counter shows when a
                // new session was needed.
                two.Phone.SessionOpen += device => { sessionOpens++; return RequestAnswer.Allow; };

                // No session exists yet, so opening the service also opens one, and the count
                // becomes 1.
                Service service = two.Pc.FindOrOpenDeviceService(two.PhoneOnPc, BrowseDeviceService.SERVICE_ID);
                Assert.Equal(1, sessionOpens);
                // The service's server takes only requests that carry the service token.
                using (HTTPClient client = new HTTPClient(RemoteServices.GetServiceUri(service)))
                using (HTTPResponse response = client.GET())
                    Assert.Equal(HTTPStatus.FORBIDDEN, response.Status);
                // A client made by RemoteServices carries the service token, so the same request
                // is no longer FORBIDDEN.
                using (HTTPClient client = new RemoteServices(two.Pc, two.PhoneOnPc).CreateHTTPClient(service, false))
                using (HTTPResponse response = client.GET())
                    Assert.NotEqual(HTTPStatus.FORBIDDEN, response.Status);
                // Parse reads back what Format writes for a payload with no service id.
                Session session = two.Pc.LocalPeer.FindSession(TwoDevices.PHONE_ID);
                // A SessionClose payload has no service id; after Format and Parse, the token
                // survives and ServiceId is null.
                SessionPacketPayload payload = SessionPacketPayload.Parse(new SessionPacketPayload(SecurityRequestType.SessionClose, session).Format());
                Assert.Equal(session.Token, payload.Token);
                Assert.Null(payload.ServiceId);

                // Closing the service leaves the session open; only CloseSession on the next lines
                // removes the session itself.
                two.Pc.CloseService(service);
                Assert.Null(two.Pc.LocalPeer.FindSession(TwoDevices.PHONE_ID).GetService(BrowseDeviceService.SERVICE_ID));
                two.Pc.CloseSession(two.PhoneOnPc);
                Assert.Null(two.Pc.LocalPeer.FindSession(TwoDevices.PHONE_ID));

                // A new LocalDevice from the same files is still paired.
                two.Restart(two.Pc);
                Assert.True(two.PhoneOnPc.Paired);
                Assert.NotNull(two.Pc.FindOrOpenDeviceService(two.PhoneOnPc, BrowseDeviceService.SERVICE_ID));
                Assert.Equal(2, sessionOpens);

                // A session that closes holding a service the Phone does not have closes without error.
                Session closing = new Session(new byte[16], 99, "token", session.Peer, session.SocketAddress);
                closing.AddService(new Service(closing, "gone", "token", new byte[16]));
                two.Phone.LocalPeer.RequestListener.SessionClose(closing);

                // A peer that answers a session open with Pending (still asking its user) makes the caller wait.
                HTTPServer asking = new HTTPServer(IPAddress.Loopback, 9400, 100);
                asking.HandleRequest += (request, response) => response.Write(HTTPStatus.OK, "text/plain", "Pending");
                asking.Start();
                // The server is stopped even when the assertion fails.
                try { Assert.Throws<ServiceWaitException>(() => two.Pc.LocalPeer.OpenSession(asking.SocketAddress, TwoDevices.PHONE_ID)); }
                finally { asking.Stop(); }

                // An error answer to a service open reaches the caller as such, not as a wait.
                two.Pc.CloseService(two.Pc.FindOrOpenDeviceService(two.PhoneOnPc, BrowseDeviceService.SERVICE_ID));
                // The IOException thrown on the Phone reaches the Pc as SecureCommException, not
                // as ServiceWaitException.
                two.Phone.ServiceOpen += (device, s) => { throw new IOException(); };
                Assert.Throws<SecureCommException>(() => two.Pc.FindOrOpenDeviceService(two.PhoneOnPc, BrowseDeviceService.SERVICE_ID));

                // Unpairing from the Pc clears the flag on both devices and removes each id from
                // the other side's peers.xml.
                two.Pc.RemovePairing(two.PhoneOnPc);
                Assert.False(two.PhoneOnPc.Paired);
                Assert.False(two.PcOnPhone.Paired);
                Assert.False(FileHolds(two, TwoDevices.PC_ID, TwoDevices.PHONE_ID));
                Assert.False(FileHolds(two, TwoDevices.PHONE_ID, TwoDevices.PC_ID));
                // Unpairing a peer that is no longer paired does nothing.
                two.Pc.LocalPeer.RemovePairing(two.PhoneOnPc.SocketAddress, TwoDevices.PHONE_ID);
            }
        }

        // Form fields as HTTPTransport posts them, on a kept-alive connection: values beyond ASCII, and a client
        // that ends the body with the CRLF after the closing boundary.
        [Fact]
        public void FormPostsOnKeptAliveConnection()
        {
            // Port 0 lets the system choose a free port; the handler echoes the Data field back as
            // the response body.
            HTTPServer server = new HTTPServer(new IPEndPoint(IPAddress.Loopback, 0));
            server.HandleRequest += (request, response) => response.Write(HTTPStatus.OK, "text/plain", request.Parms["Data"]);
            server.Start();
            try
            {
                using (HTTPClient client = new HTTPClient(server.ServerUri))
                {
                    // Both POSTs go through one client with keep-alive, and the non-ASCII value
                    // must come back unchanged each time.
                    client.KeepAlive = true;
                    client.AddField("Data", "Gr\u00fc\u00dfe");
                    for (int i = 0; i < 2; i++)
                        using (HTTPResponse response = client.POST())
                            Assert.Equal("Gr\u00fc\u00dfe", response.ReadContent());
                }
                // Two requests are written in a single write; the first asks for keep-alive and
                // the second for close, so the server closes the connection and ReadToEnd returns.
                using (TcpClient tcp = new TcpClient("127.0.0.1", server.Port))
                {
                    string body = "--b\r\nContent-Disposition: form-data; name=\"Data\"\r\n\r\nx\r\n--b--\r\n";
                    // body.Length counts characters, which equals the byte count here because the
                    // text is written as ASCII.
                    string post = "POST / HTTP/1.1\r\nHost: h\r\nContent-Type: multipart/form-data; boundary=b\r\nContent-Length: "
                        + body.Length + "\r\nConnection: ";
                    byte[] posts = Encoding.ASCII.GetBytes(post + "keep-alive\r\n\r\n" + body + post + "close\r\n\r\n" + body);
                    tcp.GetStream().Write(posts, 0, posts.Length);
                    // If the server does not close the connection, the read fails after 5 s
                    // instead of hanging.
                    tcp.ReceiveTimeout = 5000;
                    Assert.Equal(2, Regex.Matches(new StreamReader(tcp.GetStream()).ReadToEnd(), "HTTP/1.1 200").Count);
                }
            }
            finally
            {
                // The server is stopped even when an assertion above has failed.
                server.Stop();
            }
        }
    }
}
