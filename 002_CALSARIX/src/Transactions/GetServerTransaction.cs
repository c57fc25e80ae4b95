/*
 * Describes one incoming transfer of a named file with a content type into a local file,
 * optionally as part of a batch. Its id is derived from those three strings.
 */
using System;
using CALSARIX.Devices;
using CALSARIX.Webdav;
using log4net;

namespace CALSARIX.Transactions
{
    public class GetServerTransaction : IncomingTransaction
    {
        private UploadRequest uploadRequest;

        public GetServerTransaction(Device device, String fileName, String contentType, String localFile) 
            : this(device, null, fileName, contentType, localFile) { }

        public GetServerTransaction(Device device, GetServerTransactionBatch transactionBatch, String fileName, String contentType, String localFile)
            : base(transactionBatch) 
        {
            Id = GetTransactionId(fileName, contentType, localFile);
            this.FileName = fileName;
            this.ContentType = contentType;
            this.LocalFile = localFile;
            this.ObjectName = fileName;
        }

        public String FileName { get; private set; }

        public String LocalFile { get; private set; }

        public static String GetTransactionId(String fileName, String contentType, String localFile)
        {
            // The three parts are joined with no separator: "a.jpg" + "image/jpeg" + "x.jpg" gives
            // "a.jpgimage/jpegx.jpg". A null part counts as empty.
            return fileName + contentType + localFile;
        }

        protected override void DoCancel()
        {
            // Cancellation reaches an upload request only if one has been set.
            if (uploadRequest != null) uploadRequest.Cancel();
        }
    }
}
