/*
 * Server-side upload contract: AcceptFile decides with an HTTPStatus, StoreFile opens the
 * FileStream that CloseFile receives back, and progress, completion and errors are reported per
 * UploadRequest.
 */
using System;
using System.IO;

namespace CALSARIX.Webdav
{
	public interface IUploadHandler
	{
		HTTPStatus AcceptFile(UploadRequest uploadRequest);
		FileStream StoreFile(UploadRequest uploadRequest);
		void CloseFile(UploadRequest uploadRequest, FileStream fileSt);
		long GetUploadedSize(UploadRequest uploadRequest);
		void FileReceived(UploadRequest uploadRequest);
		void RequestError(UploadRequest uploadRequest, Exception e);
		void RequestProgress(UploadRequest uploadRequest, long delta, long count);
	}
}
