/*
 * Callback types for content handling: thumbnail generation, upload progress and outcome, property
 * listings, file filtering and mapping files to URIs.
 */
using System;


namespace CALSARIX.Webdav
{
	namespace Content
	{
		public delegate void ThumbnailGeneratedDelegate(string file);
		public delegate void ReceiveErrorDelegate(UploadRequest uploadRequest, Exception e);
		public delegate void ReceiveProgressDelegate(UploadRequest uploadRequest, long delta, long received);
		public delegate void ObjectReceivedDelegate(UploadRequest uploadRequest);
		/// <summary>
		/// Unlike the notifications here, this delegate makes a decision: it answers Deny, Wait or
		/// Allow for an incoming upload.
		/// </summary>
		public delegate Security.RequestAnswer IncomingObjectDelegate(UploadRequest uploadRequest);
		public delegate void FilePropstatDelegate(string file, Propstat propstat);
		public delegate void PropstatAddDelegate (Propstat propstat);
		public delegate bool AcceptFileDelegate (string file);
		public delegate string MapFileToUriDelegate(String baseDir, string file);
	}
}
