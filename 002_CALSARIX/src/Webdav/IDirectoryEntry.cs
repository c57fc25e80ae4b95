using System;
using System.IO;


namespace CALSARIX.Webdav
{
	namespace Content
	{
		public interface IDirectoryEntry
		{
			string BaseUri { set; }

			void ListEntries(HTTPServerRequest request, string path, WebdavServerResponse response);
			void GetFile(HTTPServerRequest request, string path, HTTPServerResponse response); // Path/Resource

			/* map file path to file (convert URI includes) */
			string MapPathToFile(String path);
		}
	}
}
