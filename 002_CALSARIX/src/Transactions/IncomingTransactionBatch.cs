/*
 * A transaction batch received from a remote device. The sending device is fixed at construction
 * and kept alongside the base batch state.
 */
using CALSARIX.Devices;
namespace CALSARIX.Transactions
{
    public abstract class IncomingTransactionBatch : TransactionBatch
    {
        public IncomingTransactionBatch(string id, LocalDevice localDevice, Device device)
            : base(id, localDevice)
        {
            this.Device = device;
        }
        
        public Device Device
        {
            get;
            private set;
        }
    }
}
