using System.Threading;
using CALSARIX.Devices;

namespace CALSARIX.Transactions
{
    /// <summary>
    /// Client transaction for pairing with a device. Waits until the other side's user answers,
    /// then says MESSAGE_PEER_ACKNOWLEDGED and waits for SetPassword to finish the pairing.
    /// </summary>
    public class PairTransaction : OutgoingTransaction
    {
        public const string MESSAGE_PEER_ACKNOWLEDGED = "PeerAcknowledged";

        // Delay between pairing requests while the other side's user has not answered.
        private const int INITIATE_PAIRING_DELAY = 1000;

        private LocalDevice localDevice;
        private string password;
        private bool released;
        private object waitLock = new object();

        public PairTransaction(LocalDevice localDevice, Device device) : base(device)
        {
            this.localDevice = localDevice;
        }

        /// <summary>
        /// Gives the password the user entered; the pairing then finishes.
        /// </summary>
        public void SetPassword(string password)
        {
            lock (waitLock)
            {
                this.password = password;
                Monitor.PulseAll(waitLock);
            }
        }

        public override object DoPerform()
        {
            Message = MESSAGE_USER_WAIT;
            string data;
            while ((data = localDevice.InitiatePairing(Device)) == null)
            {
                lock (waitLock)
                {
                    if (!released)
                        Monitor.Wait(waitLock, INITIATE_PAIRING_DELAY);
                    if (released)
                        return null;
                }
            }

            Message = MESSAGE_PEER_ACKNOWLEDGED;
            lock (waitLock)
            {
                while (password == null && !released)
                    Monitor.Wait(waitLock);
                if (released)
                    return null;
            }

            localDevice.FinishPairing(Device, password, data);
            return null;
        }

        protected override void DoCancel()
        {
            Release();
        }

        protected override void HandleDeviceRemoved()
        {
            Release();
        }

        // Ends the waits of DoPerform.
        private void Release()
        {
            lock (waitLock)
            {
                released = true;
                Monitor.PulseAll(waitLock);
            }
        }
    }
}
