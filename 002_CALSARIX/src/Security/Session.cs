/*
 * Holds the state of one peer session: its key, numeric id, token, peer, remote endpoint, and
 * services keyed by service id. The session counts as valid while it still holds a key. Clear
 * clears every service, zeroes the key bytes in place and drops the key reference, after which
 * Valid is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Org.BouncyCastle.Utilities;

namespace CALSARIX.Security
{
    public class Session
    {
        private byte[] key;
        private int id;
        private string token;
        private Peer peer;
        private Dictionary<String, Service> services = new Dictionary<string, Service>();
        IPEndPoint socketAddress;

        public Session(byte[] key, int id, string token, Peer peer, IPEndPoint socketAddress)
        {
            this.key = key;
            this.id = id;
            this.token = token;
            this.peer = peer;
            this.socketAddress = socketAddress;
        }

        public string Token
        {
            get { return token; }
        }

        public Peer Peer
        {
            get { return peer; }
        }

        public int Id
        {
            get { return id; }
        }

        public byte[] Key
        {
            get { return key; }
            set { key = value; }
        }

        public IPAddress Address
        {
            get { return socketAddress.Address; }
        }

        public IPEndPoint SocketAddress
        {
            get { return socketAddress;  }
        }

        public bool Valid
        {
            get { return key != null; }
        }

        public void AddService(Service service)
        {
            // Index assignment replaces any service already stored under the same Id, and the
            // replaced service is not cleared.
            services[service.Id] = service;
        }

        public void RemoveService(String serviceId)
        {
            if (!services.ContainsKey(serviceId)) return;
            Service service = services[serviceId];
            RemoveService(service);
        }

        public void RemoveService(Service service)
        {
            // The service is cleared before it leaves the dictionary. A service that is not in the
            // map is still cleared.
            service.Clear();
            services.Remove(service.Id);
        }

        public Service GetService(String serviceId)
        {
            if (!services.ContainsKey(serviceId)) return null;
            else return services[serviceId];
        }

        public Service[] GetServices()
        {
            // Returns an array copy of the current values, so later additions or removals do not
            // change it.
            return services.Values.ToArray();
        }

        public void Clear()
        {
            // Services are cleared here but stay in the dictionary.
            foreach (Service service in services.Values) service.Clear();
            Arrays.Fill(key, 0);
            this.key = null;
        }

        public override string ToString()
        {
            return "Session [id=" + id + ", peer=" + peer.Name + "]";
        }
    }
}
