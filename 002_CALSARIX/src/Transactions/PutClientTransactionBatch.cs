/*
 * Sends a batch of files to a remote device through its inbox service. The batch id joins the
 * local and remote device ids with a fresh GUID, and only PutClientTransaction items are accepted.
 * PreAction lists each file's remote name, MIME type and current size in one access request, then
 * opens the inbox, sends the request and begins sending. PostAction and Error close the inbox.
 */
using System;
using System.IO;
using CALSARIX.Security;
using CALSARIX.Webdav;

namespace CALSARIX.Transactions
{
	public class PutClientTransactionBatch : OutgoingTransactionBatch
	{
		public CALSARIX.Devices.RemoteServices RemoteServices { get; private set; }

		public PutClientTransactionBatch(CALSARIX.Devices.LocalDevice localDevice, CALSARIX.Devices.Device device) :
				base("put:" + localDevice.Id + ":" + device.Id + ":" + Guid.NewGuid(), localDevice, device)
		{
			RemoteServices = new CALSARIX.Devices.RemoteServices(localDevice, device);
		}

		protected override void PreAction()
		{
			AccessRequest request = new AccessRequest();
			PutClientTransaction put;
			string file;
			foreach (Transaction rawTransaction in Transactions)
			{
				put = (PutClientTransaction)rawTransaction;
				file = put.File;
				request.AddContent(put.RemoteName, MimeTypes.GetFileMime(file), new FileInfo(file).Length);
			}

			RemoteServices.OpenInboxService();
			RemoteServices.SendAccessRequest(request);
			RemoteServices.BeginSendFiles();
		}

		protected override void PostAction()
		{
			RemoteServices.CloseInboxService();
		}

		protected override void Error(Exception e)
		{
			// Any failure while closing is ignored, so Error itself does not throw.
			try
			{
				RemoteServices.CloseInboxService();
			}
			catch (Exception)
			{
			}
		}

		protected override Boolean AcceptTransaction(Transaction transaction)
		{
			return transaction is PutClientTransaction;
		}
	}
}
