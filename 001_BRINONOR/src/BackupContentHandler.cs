/*
 * Receives backup files from a device and hands them to the current backup. AcceptFile vets the
 * ObjectKind metadata, GetLocalFileForRequest picks a path under the backup folder and the object
 * kind and writes a .metadata sidecar, and RequestProgress forwards byte counts. A POST with Op
 * FinishBackup or RemoveBackup ends or drops the backup tied to the caller's address. The restore
 * entry registered in the constructor reads the same folders and sidecars back.
 */
using System.Collections.Generic;
using CALSARIX.Security;
using CALSARIX.Webdav;
using CALSARIX.Webdav.Content;
using System.IO;
using log4net;

namespace BRINONOR
{
	/**
	 * Handler for file transfers from mobile devices.
	 */
	internal class BackupContentHandler : FileContentHandler
	{
		private static readonly ILog logger = LogManager.GetLogger("BackupContentHandler");
		private BackupDeviceService backupService;

		internal BackupContentHandler(BackupDeviceService backupService)
		{
			this.backupService = backupService;
			AddDirectory("restore", new BackupDirectoryEntry(backupService));
		}

		public override HTTPStatus AcceptFile(UploadRequest uploadRequest)
		{
			// Uploads are refused unless they name a valid object kind, because that kind becomes
			// the subfolder the file is stored in.
			if (uploadRequest.Metadata == null)
				return HTTPStatus.BAD_REQUEST;
			if (!uploadRequest.Metadata.ContainsKey("ObjectKind"))
				return HTTPStatus.BAD_REQUEST;
			string objectKind = uploadRequest.Metadata["ObjectKind"];
			if (!BackupList.IsValidObjectKind(objectKind))
				return HTTPStatus.BAD_REQUEST;
			return HTTPStatus.CREATED;
		}

		public override void FileReceived(UploadRequest uploadRequest)
		{
		}

		public override void RequestError(UploadRequest uploadRequest, System.Exception e)
		{
		}

		public override void RequestProgress(UploadRequest uploadRequest, long delta, long count)
		{
			var backup = backupService.GetBackup(uploadRequest);
			if (backup == null)
			{
				logger.Error("RequestProgress: no backup for request " + uploadRequest.ToString());
				return;
			}
			backup.FileUploadProgress(uploadRequest, delta, count);
		}

		public override void POST(CALSARIX.Webdav.HTTPServerRequest request, HTTPServerResponse response)
		{
			if (!request.Parms.ContainsKey("Op"))
			{
				response.Write(HTTPStatus.BAD_REQUEST);
				return;
			}
			string op = request.Parms["Op"];

			if (op.Equals("FinishBackup"))
			{
				// Both operations are keyed only by the caller's address.
				backupService.FinishBackup(request.RemoteAddress);
				response.Write(HTTPStatus.OK);
			}
			else if (op.Equals("RemoveBackup"))
			{
				backupService.RemoveBackup(request.RemoteAddress);
				response.Write(HTTPStatus.ACCEPTED);
			}
			else
				response.Write(HTTPStatus.BAD_REQUEST);
		}

		public override string GetLocalFileForRequest(UploadRequest uploadRequest)
		{
			// FileName has no leading slash, so cutting the length of /backup from backup/a.jpg
			// gives a.jpg.
			string filename = uploadRequest.FileName.Substring("/backup".Length);
			Backup backup = backupService.GetBackup(uploadRequest);
			if (backup == null)
			{
				logger.Error("GetLocalFileForRequest: no backup for request " + uploadRequest.ToString());
				return null;
			}
			if (!uploadRequest.Metadata.ContainsKey("ObjectKind"))
			{
				logger.Error("GetLocalFileForRequest: no ObjectKind metadata");
				return null;
			}
			string objectKind = uploadRequest.Metadata["ObjectKind"];
			if (!BackupList.IsValidObjectKind(objectKind))
			{
				logger.Error("GetLocalFileForRequest: invalid ObjectKind " + objectKind);
				return null;
			}
			string directory = backup.Directory + "\\" + objectKind;
			string file = directory + "\\" + filename;
			// Past 260 characters, the Windows path limit, random names are tried until one is
			// found that is not already on disk. The original name is not kept.
			if (file.Length > 260)
			{
				do
				{
					filename = Utils.RandomFileName();
					file = directory + "\\" + filename;
				} while (File.Exists(file));
			}
			// Rejects names that resolve outside the object-kind folder, so .. segments cannot
			// place files elsewhere.
			if (!IsInsideDirectory(directory, file))
			{
				logger.Error("GetLocalFileForRequest: path outside backup directory " + uploadRequest.FileName);
				return null;
			}
			if (!Directory.Exists(directory))
				Directory.CreateDirectory(directory);

			// The sidecar is written here, before the path is returned, because FileReceived does
			// nothing.
			WriteFileMetadata(file, uploadRequest);
			return file;
		}

		internal static void WriteFileMetadata(string filePath, UploadRequest uploadRequest)
		{
			string metadataFile = filePath + BackupDirectoryEntry.METADATA_SUFFIX;
			Dictionary<string, string> metadata = new Dictionary<string, string>();
			// ObjectKind is left out because the folder already records it. The rest go through
			// the upload's own encoding so that ReadFileMetadata can decode them.
			foreach (string key in uploadRequest.Metadata.Keys)
				if (!key.Equals("ObjectKind"))
					metadata.Add(key, uploadRequest.Metadata[key]);
			File.WriteAllText(metadataFile, UploadRequest.EncodeMetadata(metadata));
		}

		internal static Dictionary<string, string> ReadFileMetadata(string filePath)
		{
			string metadataFile = filePath + BackupDirectoryEntry.METADATA_SUFFIX;
			return UploadRequest.DecodeMetadata(File.ReadAllText(metadataFile));
		}

		private static bool IsInsideDirectory(string directory, string file)
		{
			try
			{
				string basePath = Path.GetFullPath(directory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
				string fullPath = Path.GetFullPath(file);
				return fullPath.StartsWith(basePath, System.StringComparison.OrdinalIgnoreCase);
			}
			catch (System.Exception)
			{
				return false;
			}
		}
	}
}
