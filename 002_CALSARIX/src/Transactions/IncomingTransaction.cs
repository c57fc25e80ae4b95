/*
 * A transaction whose data is received rather than sent. It publicly exposes the base
 * Transaction's start, progress, error, finish and state notifications so that receiving code can
 * drive them as data arrives. The device it belongs to comes from the constructor or from the
 * batch, and is used only to answer HasDevice.
 */
using System;
using CALSARIX.Devices;

namespace CALSARIX.Transactions
{
    public abstract class IncomingTransaction :
        Transaction
    {
        private Device device;

        public IncomingTransaction(Device device)
        {
            this.device = device;
        }

        /// <summary>
        /// The device is copied from the batch at construction, so a later change to the batch's
        /// Device does not affect this transaction.
        /// </summary>
        public IncomingTransaction(IncomingTransactionBatch transactionBatch)
            : base(transactionBatch)
        {
            device = transactionBatch.Device;
        }

        /// <summary>
        /// Forwards the received and total byte counts to FireProgress without checking that
        /// received does not exceed total.
        /// </summary>
        public void SetProgress(long received, long total)
        {
            FireProgress(received, total);
        }

        public void SetError(Exception thr)
        {
            FireError(thr);
        }

        public void Start()
        {
            FireStarted();
        }

        public void Finish(object result)
        {
            FireFinished(result);
        }

        public void SetState(TransactionState state)
        {
            State = state;
        }

        /// <summary>
        /// With no device this returns false for any id. Otherwise the call requires a non-null
        /// deviceId, since Equals is called on it.
        /// </summary>
        public override bool HasDevice(string deviceId)
        {
            if (device == null)
            {
                return false;
            }

            return deviceId.Equals(device.Id);
        }

        /// <summary>
        /// Removal of the device needs no handling for incoming transactions, so this override is
        /// empty.
        /// </summary>
        protected override void HandleDeviceRemoved()
        {
        }
    }
}
