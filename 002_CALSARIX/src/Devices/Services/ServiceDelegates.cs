/*
 * Delegates for service events: an incoming transaction or transaction batch has started, and a
 * device's AccessRequest is answered with an AccessResponse.
 */
using CALSARIX.Transactions;
using CALSARIX.Security;


namespace CALSARIX.Devices
{
	namespace Services
	{
		public delegate void IncomingTransactionStartedDelegate(GetServerTransaction transaction);
		public delegate void IncomingTransactionBatchStartedDelegate(GetServerTransactionBatch transactionBatch);

		public delegate AccessResponse AccessRequestDelegate (Device device, AccessRequest accessRequest);
	}
}
