/*
 * Tests UPnP discovery and the SSDP messages behind it on 127.0.0.1. Devices start with a
 * UPnPDeviceDiscoveryProvider and an in-memory peer store. The first test attaches the local
 * provider's NOTIFY handler to a separate SSDPServer and feeds it NOTIFY packets built with
 * FormatNotify, reading each DeviceOnlineChanged event from a queue. The second test saves and
 * loads a DeviceList and then lets a stored peer mark its device paired again. The third test
 * checks that each SSDP message one class writes is parsed back by the other, including a UDP
 * answer sent through a socket swapped in by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using CALSARIX.Devices;
using CALSARIX.Devices.Discovery;
using CALSARIX.Devices.Discovery.MicroUPnP;
using CALSARIX.Security;
using CALSARIX.Webdav;
using Xunit;

// Discovery after a NOTIFY is received, on 127.0.0.1 only (no interface is found in the test namespace, so nothing is multicast).
public class DiscoveryTests
{
    private const string Domain = UPnPDeviceDiscoveryProvider.DOMAIN_NAME;
    private const string PeerService = UPnPDeviceDiscoveryProvider.SERVICE_TYPE;

    /// <summary>
    /// In-memory IPeerKeyStorage: LoadPeers returns the peers given to the constructor, and
    /// storing, removing and closing do nothing, so no peer file is written.
    /// </summary>
    private class PeerStorage : IPeerKeyStorage
    {
        private readonly Peer[] peers;
        public PeerStorage(params Peer[] peers) { this.peers = peers; }
        public Peer[] LoadPeers() { return peers; }
        public void StorePeer(Peer peer) { }
        public void Close() { }
        public void RemovePeer(Peer peer) { }
    }

    /// <summary>
    /// The provider and the peer store are assigned before Start, so the device comes up with both
    /// of them in place.
    /// </summary>
    private static LocalDevice StartDevice(DeviceInfo info, DeviceList list, params Peer[] peers)
    {
        LocalDevice device = new LocalDevice(info, list);
        device.DeviceDiscoveryProvider = new UPnPDeviceDiscoveryProvider();
        device.PeerKeyStorage = new PeerStorage(peers);
        device.Start();
        return device;
    }

    /// <summary>
    /// Waits up to 10 s for the next event and fails with "no event" instead of blocking the test
    /// forever.
    /// </summary>
    private static T Next<T>(BlockingCollection<T> events)
    {
        T value;
        Assert.True(events.TryTake(out value, 10000), "no event");
        return value;
    }

    [Fact]
    public void NotifiedDeviceGoesIntoListOnlineAndOffline()
    {
        LocalDevice remote = StartDevice(new DeviceInfo("Ann's tablet", "remote-id", "Maker", "T1", DeviceType.Tablet), new DeviceList());
        LocalDevice local = StartDevice(new DeviceInfo("PC", "local-id", DeviceType.PC), new DeviceList());
        try
        {
            // Each change adds the device's Online flag, so the test reads the changes in the
            // order they happened.
            var online = new BlockingCollection<bool>();
            local.DeviceList.DeviceOnlineChanged += d => online.Add(d.Online);

            // What SSDPServer delivers to the provider when it reads the remote's NOTIFYs.
            var ssdp = new SSDPServer();
            // Feeding the local provider's handler straight from this SSDPServer means
            // ProcessPacket results reach local discovery without any network traffic.
            ssdp.NotifyServiceType += ((UPnPDeviceDiscoveryProvider)local.DeviceDiscoveryProvider).ssdpServer.server_NotifyServiceType;
            // LOCATION points at the remote's description server, so the device the local side
            // adds carries the remote's name and type, as the assertions below check.
            string location = "http://127.0.0.1:" + ((UPnPDeviceDiscoveryProvider)remote.DeviceDiscoveryProvider).descriptionServer.SocketAddress.Port + "/remote-id";
            // Every call passes the same trailing 7 and 1, so each later alive repeats the values
            // of the first one.
            Action<string> notify = nts => ssdp.ProcessPacket(ssdp.FormatNotify(SSDPServer.GetSTForServiceType(Domain, PeerService), nts,
                "uuid:remote-id::urn:" + Domain + ":service:" + PeerService, location, 7, 1), new IPEndPoint(IPAddress.Loopback, 1900));

            notify(SSDPServer.SSDP_ALIVE);
            Assert.True(Next(online));
            Device device = local.DeviceList.GetDeviceById("remote-id");
            Assert.Equal("Ann's tablet", device.Name);
            Assert.Equal(DeviceType.Tablet, device.DeviceInfo.DeviceType);
            // The address taken is the remote's LocalPeerPort, not the description server's port
            // that LOCATION carries.
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, remote.LocalPeerPort), device.SocketAddress);

            notify(SSDPServer.SSDP_BYEBYE);
            Assert.False(Next(online));

            // Later NOTIFYs carry the same BOOTID/CONFIGID (SSDPServer reports them as not updated): online again,
            // after a byebye and after the alive timer.
            local.deviceLastAliveInterval = TimeSpan.FromMilliseconds(300);
            notify(SSDPServer.SSDP_ALIVE);
            Assert.True(Next(online));
            // No packet is sent between these two lines; this offline event comes only from the
            // alive timer expiring.
            Assert.False(Next(online));
            notify(SSDPServer.SSDP_ALIVE);
            Assert.True(Next(online));
            local.DeviceDiscoveryProvider.StopScan(); // no scan runs
        }
        finally
        {
            // Both devices are stopped even when an assertion above has failed.
            local.Stop();
            remote.Stop();
        }
    }

    [Fact]
    public void SavedListKeepsPairedDevices()
    {
        DeviceList list = new DeviceList();
        Device phone = new Device(new DeviceInfo("Bob's phone", "phone-id", "Maker", "P2", DeviceType.Smartphone));
        list.AddDevice(phone);
        list.AddDevice(new Device(new DeviceInfo("Unpaired", "other-id", DeviceType.Tablet)));
        // Only the phone is paired, and only it is expected to survive the save below.
        list.SetDevicePaired(phone, true);

        MemoryStream saved = new MemoryStream();
        list.Save(saved);
        DeviceList loaded = new DeviceList();
        // ToArray copies the saved bytes whatever the stream position, so Load reads them from the
        // start.
        loaded.Load(new MemoryStream(saved.ToArray()));

        // Single also proves that the unpaired device was left out of the save.
        Device device = Assert.Single(loaded.GetDevices());
        Assert.Equal(new[] { "Bob's phone", "phone-id", "Maker", "P2", "Smartphone" }, new[] { device.Name, device.Id,
            device.DeviceInfo.Manufacturer, device.DeviceInfo.Model, device.DeviceInfo.DeviceType.ToString() });

        // At start the stored peer marks it paired again, so the next save keeps it.
        LocalDevice local = StartDevice(new DeviceInfo("PC", "local-id", DeviceType.PC), loaded, new Peer("phone-id", new byte[16], "token"));
        local.Stop();
        Assert.True(device.Paired);
    }

    [Fact]
    public void SsdpMessagesParseBack()
    {
        string st = SSDPServer.GetSTForServiceType(Domain, PeerService);
        SSDPServer server = new SSDPServer();
        server.Address = IPAddress.Loopback;

        // NOTIFY, as SSDPServer reads it: a repeat with the same BOOTID/CONFIGID is not updated, a byebye is.
        var notifies = new List<string>();
        server.NotifyServiceType += (alive, updated, location, domain, serviceType) =>
            notifies.Add(alive + " " + updated + " " + location + " " + domain + " " + serviceType);
        // Same values three times: the first alive reads as updated, the repeat as not updated,
        // and the byebye as not alive but updated.
        foreach (string nts in new[] { SSDPServer.SSDP_ALIVE, SSDPServer.SSDP_ALIVE, SSDPServer.SSDP_BYEBYE })
            server.ProcessPacket(server.FormatNotify(st, nts, "uuid:dev-id::" + st, "http://127.0.0.1:5000/dev-id", 3, 1), null);
        Assert.Equal(new[] {
            "True True http://127.0.0.1:5000/dev-id " + Domain + " " + PeerService,
            "True False http://127.0.0.1:5000/dev-id " + Domain + " " + PeerService,
            "False True http://127.0.0.1:5000/dev-id " + Domain + " " + PeerService }, notifies);

        // M-SEARCH, as SSDPSearch writes it and SSDPServer parses it.
        string path;
        HTTPMethod method;
        Dictionary<string, string> headers;
        HTTPServer.ParseRequestHeaders(new MemoryStream(new SSDPSearch().FormatMSearch(st)), true, false, out path, out method, out headers);
        Assert.Equal(HTTPMethod.M_SEARCH, method);
        // The HOST value is the standard SSDP multicast address and port, even though the test
        // itself never multicasts.
        Assert.Equal(new[] { st, SSDPServer.SSDP_DISCOVER, "1", "239.255.255.250:1900" },
            new[] { headers[SSDPServer.ST], headers[SSDPServer.MAN], headers[SSDPServer.MX], headers["HOST"] });

        // The M-SEARCH response, as SSDPServer writes it and SSDPSearch parses it.
        UPnPDevice device = new UPnPDevice("dev-id", Domain, "CALSARIXDevice:1", new UPnPService(Domain, PeerService, "PeerService", Domain));
        device.Location = "http://0.0.0.0:5000/dev-id";
        // The bytes are parsed as an HTTP response, as SSDPSearch reads an answer.
        HTTPResponse response = new HTTPResponse(Encoding.ASCII.GetString(server.FormatMSeachResponse(device, st)));
        Assert.Equal(HTTPStatus.OK, response.Status);
        Assert.Equal(new[] { "http://127.0.0.1:5000/dev-id", st, "uuid:dev-id::" + st, device.BootId.ToString(), "1" },
            new[] { response.GetHeader("LOCATION"), response.GetHeader("ST"), response.GetHeader("USN"),
                response.GetHeader("BOOTID.UPNP.ORG"), response.GetHeader("CONFIGID.UPNP.ORG") });

        // An M-SEARCH (here with a negative MX) for all devices and for the device's uuid is answered with a whole response.
        server.AddDevice(device);
        using (Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        using (Socket searcher = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            sender.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            searcher.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            searcher.ReceiveTimeout = 2000;
            // The private msearchResponseSocket is replaced with a loopback socket, so answers are
            // sent to the searcher without any network interface.
            typeof(SSDPServer).GetField("msearchResponseSocket", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(server, sender);
            byte[] buffer = new byte[1024];
            foreach (string searched in new[] { SSDPServer.SSDP_ALL, "uuid:dev-id" })
            {
                // MX is edited from 1 to -2; the answer must still arrive within the searcher's 2
                // s receive timeout.
                string search = Encoding.ASCII.GetString(new SSDPSearch().FormatMSearch(searched)).Replace("MX: 1", "MX: -2");
                // The searcher's endpoint is given as the sender, so the answer goes back to it.
                server.ProcessPacket(Encoding.ASCII.GetBytes(search), (IPEndPoint)searcher.LocalEndPoint);
                string reply = Encoding.ASCII.GetString(buffer, 0, searcher.Receive(buffer));
                Assert.Equal(searched, new HTTPResponse(reply).GetHeader("ST"));
                // The reply must end with the empty line that closes an HTTP header block.
                Assert.EndsWith("\r\n\r\n", reply);
            }
        }

        // The device description, with characters that XML escapes, reads back.
        device.ModelDescription = "Tom & Jerry <1>";
        device.ManufacturerURL = "http://maker/?a=1&b=2";
        Assert.Equal("dev-id", UPnPDeviceDescription.Parse(UPnPDeviceDescription.Format(device)).Uuid);
    }
}
