using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using BRINONOR;
using CALSARIX.Devices;
using CALSARIX.Devices.Discovery;
using CALSARIX.Security;
using CALSARIX.Transactions;

// the tests share the program's singletons (Settings, lists) and ports: one at a time
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Two started LocalDevices, Pc and Phone, each set up as CALSARIXObjects.Start sets up the
    /// program's own (own id, DeviceList, peers file in a temp dir, PSK-TLS on), with the
    /// announce-nothing discovery provider. Each DeviceList holds the other at 127.0.0.1:its port.
    /// Each Pairing handler answers as CALSARIXObjects/PairingControl do: Wait while the prompt
    /// shows, the user allows with a 5-digit PIN given to SetDevicePairPassword, next answer Allow.
    /// </summary>
    public class TwoDevices : IDisposable
    {
        public const string PC_ID = "pc-id", PHONE_ID = "phone-id";

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "TwoDevices-" + Guid.NewGuid().ToString("N"));
        public LocalDevice Pc, Phone;

        private readonly bool tls;
        // PIN shown on a side (by its id) for the other side.
        private readonly Dictionary<string, string> pins = new Dictionary<string, string>();
        private readonly HashSet<string> allowed = new HashSet<string>();

        public TwoDevices(bool tls = true)
        {
            this.tls = tls;
            Directory.CreateDirectory(Dir);
            Pc = Create(PC_ID, DeviceType.PC);
            Phone = Create(PHONE_ID, DeviceType.Smartphone);
            Link();
        }

        /// <summary>The Phone as the Pc knows it.</summary>
        public Device PhoneOnPc { get { return Pc.DeviceList.GetDeviceById(PHONE_ID); } }

        /// <summary>The Pc as the Phone knows it.</summary>
        public Device PcOnPhone { get { return Phone.DeviceList.GetDeviceById(PC_ID); } }

        /// <summary>The other side as this side knows it.</summary>
        public Device Other(LocalDevice side)
        {
            return side.DeviceList.GetDeviceById(side == Pc ? PHONE_ID : PC_ID);
        }

        /// <summary>
        /// Pairs as PairingInitiatorWindow does: from.PairWithAsync, at "PeerAcknowledged" SetPassword
        /// with the PIN the other side shows (or a wrong one). Returns the ended transaction.
        /// </summary>
        public PairTransaction Pair(LocalDevice from, bool wrongPin = false)
        {
            string toId = from == Pc ? PHONE_ID : PC_ID;
            PairTransaction t = from.PairWithAsync(Other(from));
            ManualResetEvent ended = new ManualResetEvent(false);
            t.TransactionMessage += (tr, message) =>
            {
                if (message == PairTransaction.MESSAGE_PEER_ACKNOWLEDGED)
                    t.SetPassword(wrongPin ? (pins[toId] == "00000" ? "11111" : "00000") : pins[toId]);
            };
            t.TransactionFinished += (tr, result) => ended.Set();
            t.TransactionError += (tr, e) => ended.Set();
            t.Start();
            if (!ended.WaitOne(15000))
                throw new TimeoutException("pairing did not end: " + t.Message);
            return t;
        }

        /// <summary>
        /// Stops a side as CALSARIXObjects.Stop does and starts a new LocalDevice from its files.
        /// </summary>
        public LocalDevice Restart(LocalDevice side)
        {
            Stop(side);
            if (side == Pc)
                Pc = Create(PC_ID, DeviceType.PC);
            else
                Phone = Create(PHONE_ID, DeviceType.Smartphone);
            Link();
            return side == Pc ? Pc : Phone;
        }

        public void Dispose()
        {
            Stop(Pc);
            Stop(Phone);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        // The setup lines of CALSARIXObjects.Start, with files under Dir/<id>.
        private LocalDevice Create(string id, DeviceType type)
        {
            string dir = Path.Combine(Dir, id);
            Directory.CreateDirectory(dir);
            DeviceList deviceList = new DeviceList();
            if (File.Exists(Path.Combine(dir, "devicelist.xml")))
                deviceList.Load(Path.Combine(dir, "devicelist.xml"));

            LocalDevice local = new LocalDevice(new DeviceInfo(id + "-name", id, "", "", type), deviceList);
            local.DeviceDiscoveryProvider = new CALSARIXDeviceDiscoveryProvider();
            local.PeerKeyStorage = new FilePeerKeyStorage(Path.Combine(dir, "peers.xml"));
            local.DisableTls = !tls;
            local.TransactionManager.RetainTransactionsInList = true;
            local.Pairing += device =>
            {
                // The user allowed while the prompt showed: the answer to the next request.
                if (allowed.Remove(id))
                    return RequestAnswer.Allow;
                pins[id] = CALSARIX.Utils.GenerateRandomNumberPassword(5);
                local.SetDevicePairPassword(device, pins[id]);
                allowed.Add(id);
                return RequestAnswer.Wait;
            };
            local.SessionOpen += device => RequestAnswer.Allow;
            local.ServiceOpen += (device, service) => RequestAnswer.Allow;
            local.Start();
            return local;
        }

        // Puts each side in the other's DeviceList at 127.0.0.1:<its LocalPeer port>, as discovery would.
        private void Link()
        {
            foreach (LocalDevice side in new[] { Pc, Phone })
            {
                LocalDevice other = side == Pc ? Phone : Pc;
                Device device = side.DeviceList.CreateOrUpdateDevice(new DeviceInfo(other.DeviceInfo));
                device.SocketAddress = new IPEndPoint(IPAddress.Loopback, other.LocalPeerPort);
                side.DeviceList.AddDevice(device);
            }
        }

        private void Stop(LocalDevice side)
        {
            string id = side == Pc ? PC_ID : PHONE_ID;
            side.DeviceList.Save(Path.Combine(Dir, id, "devicelist.xml"));
            side.Stop();
        }
    }
}
