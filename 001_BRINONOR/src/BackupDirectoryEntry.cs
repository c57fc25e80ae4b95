using System.Text;
using CALSARIX.Webdav.Content;
using CALSARIX.Webdav;
using CALSARIX.Devices;
using log4net;
using CALSARIX.Security;

namespace BRINONOR
{
	internal class BackupDirectoryEntry : IDirectoryEntry
	{
		private static readonly ILog logger = LogManager.GetLogger("BackupDirectoryEntry");
		public const string METADATA_SUFFIX = ".metadata";
		private BackupDeviceService backupService;
		/// <summary>
		/// Set through BaseUri and passed to PropstatsForDirectory when a folder is listed.
		/// </summary>
		private string baseUri;

		internal BackupDirectoryEntry(BackupDeviceService backupService)
		{
			this.backupService = backupService;
		}

		public void ListEntries(HTTPServerRequest request, string path, WebdavServerResponse response)
		{
			// A connection without a Backup service, or a service with no known device, gets 404
			// instead of any listing.
			Service service = backupService.LocalDevice.LocalPeer.GetServiceForConnection(request.RemoteAddress, "Backup");
			if (service == null)
			{
				logger.Warn("ListEntries: no service for address " + request.RemoteAddress);
				response.NotFound();
				return;
			}
			Device device = backupService.LocalDevice.GetDeviceForService(service);
			if (device == null)
			{
				logger.Warn("ListEntries: no device for address " + request.RemoteAddress);
				response.NotFound();
				return;
			}
			if (path.Equals("/"))
			{
				response.WriteStart();
				string absPath = "/backup/restore";
				Propstat propstat = new Propstat(absPath + "/");
				propstat.AddProp("creationdate", System.DateTime.Now.ToString("r"));
				propstat.AddProp("displayname", "root");
				propstat.AddProp("getlastmodified", System.DateTime.Now.ToString("r"));
				propstat.AddProp("getcontenttype", "application/octet-stream");
				propstat.IsCollection = true;
				propstat.StatusLine = "HTTP/1.1 200 OK";
				response.WritePropstat(propstat);
				
				foreach (var backup in BackupList.Get().GetBackupsForDevice(device))
				{
					string backupAbsPath = absPath + "/" + backup.Id;
					propstat = new Propstat(backupAbsPath);
					int i = 0;
					StringBuilder kinds = new StringBuilder();
					// Joins the object kinds with commas, so contacts and sms give "contacts,sms".
					foreach (string key in backup.ObjectKinds)
					{
						if (i != 0)
							kinds.Append(",");
						kinds.Append(key);
						i++;
					}
					propstat.AddProp("ObjectKinds", kinds.ToString());
					propstat.AddProp("creationdate", backup.Date.ToUniversalTime().ToString("r"));
					propstat.AddProp("displayname", backup.Id);
					propstat.AddProp("getcontentlength", "" + backup.Size);
					propstat.AddProp("getlastmodified", backup.Date.ToUniversalTime().ToString("r"));
					propstat.AddProp("getcontenttype", "application/octet-stream");
					propstat.IsCollection = true;
					propstat.StatusLine = "HTTP/1.1 200 OK";
					response.WritePropstat(propstat);
				}
				
				response.WriteEnd();
				return;
			}
			// GetObjectKindForPath runs the same segment checks, so a non-null backup here implies
			// a non-null object kind.
			Backup backupForRequest = GetBackupForRequest(request, path, false);
			if (backupForRequest == null)
			{
				logger.Warn("ListEntries: no backup for path " + path);
				response.NotFound();
				return;
			}
			string objectKind = GetObjectKindForPath(path, false);
			if (!backupForRequest.HasObjectKind(objectKind))
			{
				logger.Warn("ListEntries: backup has no such object kind " + backupForRequest.Id + " " + objectKind);
				response.NotFound();
				return;
			}
			string directory = backupForRequest.Directory + "\\" + objectKind;

			response.WriteStart();
			// Sidecar .metadata files are left out of the listing, and their contents become
			// properties of the file they describe. Directories get no extra properties.
			FileContentHandler.PropstatsForDirectory(baseUri, BackupList.GetDeviceBackupsDirectory(device), directory,
			                                         @file => !@file.EndsWith(METADATA_SUFFIX),
			                                         (@file, propstat) =>
			                                         {
			                                         	if (System.IO.Directory.Exists(@file))
			                                         		return;
			                                         	var metadata = BackupContentHandler.ReadFileMetadata(@file);
			                                         	foreach (string key in metadata.Keys)
			                                         		propstat.AddProp(key, metadata[key]);
			                                         }, response.WritePropstat);
			response.WriteEnd();
		}

		public void GetFile(HTTPServerRequest request, string path, HTTPServerResponse response)
		{
			Backup backup = GetBackupForRequest(request, path, true);
			if (backup == null)
			{
				response.NotFound();
				return;
			}
			string objectKind = GetObjectKindForPath(path, true);
			string filename = GetFilenameForPath(path);
			if (objectKind == null || filename == null)
			{
				response.NotFound();
				return;
			}
			string file = backup.Directory + "\\" + objectKind + "\\" + filename;
			// The resolved path must stay under the backup folder, so a name such as .. that
			// climbs out of it gives 404.
			if (!IsInsideDirectory(backup.Directory, file))
			{
				logger.Warn("GetFile: path outside backup directory " + path);
				response.NotFound();
				return;
			}
			response.WriteFile(MimeTypes.GetFileMime(file), file);
		}

		private static bool IsInsideDirectory(string directory, string file)
		{
			try
			{
				// The trailing separator stops a sibling with a longer name from matching:
				// C:\b\10\x is not inside C:\b\1. Any path that GetFullPath rejects counts as
				// outside.
				string basePath = System.IO.Path.GetFullPath(directory).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
				string fullPath = System.IO.Path.GetFullPath(file);
				return fullPath.StartsWith(basePath, System.StringComparison.OrdinalIgnoreCase);
			}
			catch (System.Exception)
			{
				return false;
			}
		}

		#region IDirectoryEntry Members

		public string BaseUri
		{
			set { baseUri = value; }
		}

		public string MapPathToFile(string path)
		{
			// Throws for every path, so this entry offers no direct path-to-file mapping.
			throw new System.NotSupportedException();
		}

		#endregion

		private Backup GetBackupForRequest(HTTPServerRequest request, string path, bool fileRequest)
		{
			Service service = backupService.LocalDevice.LocalPeer.GetServiceForConnection(request.RemoteAddress, "Backup");
			if (service == null)
			{
				logger.Warn("GetBackupForRequest: no service for address " + request.RemoteAddress);
				return null;
			}
			Device device = backupService.LocalDevice.GetDeviceForService(service);
			if (device == null)
			{
				logger.Warn("GetBackupForRequest: no device for address " + request.RemoteAddress);
				return null;
			}
			
			if (path.Equals("/"))
				return null;
			// Drops the leading slash. "/42/contacts" becomes "42/contacts" and splits into two
			// parts, a folder request, while "/42/contacts/a.vcf" gives three parts, a file
			// request.
			string newpath = path.Substring(1);
			if (!newpath.Contains("/"))
				return null;
			string[] parts = newpath.Split(new [] { '/' });
			// && binds tighter than ||, so a listing needs exactly two segments and a file request
			// exactly three. A trailing slash adds an empty segment and fails the check.
			if (parts.Length != 2 && !fileRequest || parts.Length != 3 && fileRequest)
			{
				logger.Warn("GetBackupForRequest: invalid path " + path);
				return null;
			}
			string backupId = parts[0];
			// The lookup covers only this device's backups, so an id that belongs to another
			// device returns null.
			return BackupList.Get().GetBackupForDeviceById(device, backupId);
		}

		private static string GetObjectKindForPath(string path, bool fileRequest)
		{
			if (path.Equals("/"))
				return null;
			string newpath = path.Substring(1);
			if (!newpath.Contains("/"))
				return null;
			string[] parts = newpath.Split(new [] { '/' });
			if (parts.Length != 2 && !fileRequest || parts.Length != 3 && fileRequest)
			{
				logger.Warn("GetObjectKindForPath: invalid path " + path);
				return null;
			}
			return parts[1];
		}

		private static string GetFilenameForPath(string path)
		{
			if (path.Equals("/"))
				return null;
			string newpath = path.Substring(1);
			if (!newpath.Contains("/"))
				return null;
			string[] parts = newpath.Split(new [] { '/' });
			if (parts.Length != 3)
			{
				logger.Warn("GetFilenameForPath: invalid path " + path);
				return null;
			}
			return parts[2];
		}
	}
}
