/*
 * Keeps one registry of content storages keyed by their Id, which is also the name of a
 * content-type folder on disk. The layout on disk is root\device-id\content-type\file. Load resets
 * every storage and walks that tree, AddFile routes a single new file by reading its device and
 * type back out of its path, GetDownloadFilePath picks the folder for an incoming file, and Move
 * copies the device folders to a new root. A device folder is recognised only when the local
 * device list knows its id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BRINONOR.I18N;
using BRINONOR.Content;
using BRINONOR.Controls;
using BRINONOR.Share;
using CALSARIX.Devices;
using CALSARIX.FileSystem;
using CALSARIX.Webdav;
using log4net;

namespace BRINONOR.Storage {
	internal class ContentStorageFactory {

		private static readonly ILog logger = LogManager.GetLogger("ContentStorageFactory");
		/// <summary>
		/// Created along with the class, and the constructor fills the registry, so Get returns a
		/// filled instance.
		/// </summary>
		private static ContentStorageFactory instance = new ContentStorageFactory();

		private Dictionary<String, ContentStorage> storages = new Dictionary<String, ContentStorage>();


		/// <summary>
		/// Registers four storages; FilesStorage is not among them, so GetContentStorage does not
		/// return it.
		/// </summary>
		private ContentStorageFactory() {
			AddContentStorage(PhotoStorage.Get());
			AddContentStorage(VideoStorage.Get());
			AddContentStorage(MusicStorage.Get());
			AddContentStorage(DocumentStorage.Get());
		}

		private void AddContentStorage(ContentStorage contentStorage) {
			// Uses indexer assignment, so a later storage with the same Id replaces the earlier
			// one instead of throwing.
			storages[contentStorage.Id] = contentStorage;
		}

		internal ContentStorage GetContentStorage(string name) {
			if (!storages.ContainsKey(name)) {
				return null;
			}
			return storages[name];
		}

		internal static string GetDeviceDirectory(Device device) {
			return GetDeviceDirectory(device, null);
		}

		internal static string GetDeviceDirectory(Device device, string contentType) {
			// For example, root D:\Store, device id abc and type photos give D:\Store\abc\photos.
			string dir = Settings.Get().MobileStorageDirectory + "\\" + device.Id;
			if (contentType != null) {
				dir += "\\" + contentType;
			}
			return dir;
		}

		internal void Load() {
			string storageDir = Settings.Get().MobileStorageDirectory;
			foreach (ContentStorage contentStorage in this.storages.Values) {
				// Every storage is cleared first so that a repeated Load adds no duplicates; if
				// the root is missing, all storages stay empty.
				contentStorage.Reset();
			}
			if (!Directory.Exists(storageDir)) {
				logger.Error("Load: mobile storage directory doesn't exist");
				return;
			}
			IEnumerable<string> deviceFolders = Directory.EnumerateDirectories(storageDir);
			foreach (string deviceFolder in deviceFolders) {
				string deviceName = Path.GetFileName(deviceFolder);
				Device device = CALSARIXObjects.Get().LocalDevice.DeviceList.GetDeviceById(deviceName);
				if (device == null) {
					logger.Warn("Load: no device for directory " + deviceFolder);
					continue;
				}
				IEnumerable<string> contentTypeDirs = Directory.EnumerateDirectories(deviceFolder);
				foreach (string contentTypeDir in contentTypeDirs) {
					string contentTypeName = Path.GetFileName(contentTypeDir);
					ContentStorage contentStorage = GetContentStorage(contentTypeName);
					if (contentStorage == null) {
						logger.Warn("Load: no content storage for directory " + contentTypeDir);
						continue;
					}
					contentStorage.Load(device, contentTypeDir);
				}
			}
		}

		internal bool Move(string oldDir, string newDir) {
			// The same folder written another way ("C:\Data\", "c:\data"): nothing to move, and the
			// copy onto itself would fail and the rollback below delete the originals.
			if (string.Equals(Path.GetFullPath(oldDir).TrimEnd('\\'), Path.GetFullPath(newDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) {
				return true;
			}
			if (!Directory.Exists(newDir)) {
				Directory.CreateDirectory(newDir);
			}
			if (!Directory.Exists(oldDir)) {
				logger.Error("Move: mobile storage directory doesn't exist, nothing to move");
				return true;
			}

			// Holds each device folder whose copy has begun. Each folder is added before its copy
			// starts, so a copy that fails halfway is also removed in the rollback.
			List<string> moved = new List<string>();
			IEnumerable<string> deviceFolders = Directory.EnumerateDirectories(oldDir);
			try {
				foreach (string deviceFolder in deviceFolders) {
					string deviceName = Path.GetFileName(deviceFolder);
					Device device = CALSARIXObjects.Get().LocalDevice.DeviceList.GetDeviceById(deviceName);
					if (device == null) {
						logger.Debug("Move: no device for directory " + deviceFolder);
						continue;
					}
					moved.Add(deviceFolder);
					// Rebuilds the path under the new root: with oldDir D:\Old and folder
					// D:\Old\abc, the remainder \abc loses its leading backslash and becomes
					// newDir\abc.
					string newDevDir = deviceFolder.Substring(oldDir.Length);
					if (newDevDir.StartsWith("\\")) {
						newDevDir = newDevDir.Substring(1);
					}
					newDevDir = newDir + "\\" + newDevDir;
					Utils.CopyDirectory(deviceFolder, newDevDir);
				}
			} catch (Exception) {
				foreach (string delete in moved) {
					string copy = newDir + "\\" + Path.GetFileName(delete);
					if (Directory.Exists(copy)) {
						Directory.Delete(copy, true);
					}
				}
				return false;
			}
			// Originals are deleted only after every copy has succeeded; folders of unknown
			// devices stay under oldDir.
			foreach (string delete in moved) {
				Directory.Delete(delete, true);
			}
			return true;
		}

		internal static ContentStorageFactory Get() {
			return instance;
		}

		internal string GetDownloadFilePath(Device device, FileItem fileItem) {
			string deviceDir = GetDeviceDirectory(device);
			// The first storage in the dictionary's enumeration whose AcceptFileItem returns true
			// decides the folder; FilesStorage, which accepts everything, is only the fallback.
			foreach (string key in storages.Keys) {
				ContentStorage contentStorage = storages[key];
				if (contentStorage.AcceptFileItem(fileItem)) {
					string contentDir = deviceDir + "\\" + key;
					return GetDownloadFilePath(contentDir, fileItem, contentStorage);
				}
			}
			string filesDir = deviceDir + "\\" + FilesStorage.Get().Id;
			return GetDownloadFilePath(filesDir, fileItem, FilesStorage.Get());
		}

		private string GetDownloadFilePath(string contentDir, FileItem fileItem, ContentStorage contentStorage) {
			if (!Directory.Exists(contentDir)) {
				logger.Info("GetDownloadFilePath: creating directory " + contentDir);
				Directory.CreateDirectory(contentDir);
			}
			// Path.GetFileName keeps only the last segment of the decoded name, so sub\pic.jpg
			// becomes pic.jpg; an empty result, "." or ".." is rejected with ArgumentException.
			string fileName = Path.GetFileName(HTTPUtils.DecodeUriPath(FileItem.GetFileNameAndExtension(fileItem.RelativeUri)));
			if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..") {
				throw new ArgumentException("Invalid file name in " + fileItem.RelativeUri);
			}
			return contentDir + "\\" + fileName;
		}

		internal void AddFile(string path) {
			string[] parts = path.Split('\\');
			// d1\d2\..\device-id\content-type\file
			if (parts.Length < 3) {
				logger.Warn("AddFile: invalid path " + path);
				return;
			}
			// For D:\Store\abc\photos\img.jpg, the last three parts are abc, photos and img.jpg,
			// which give device id abc and content type photos.
			String deviceId = parts[parts.Length - 3];
			String contentType = parts[parts.Length - 2];
			Device device = CALSARIXObjects.Get().LocalDevice.DeviceList.GetDeviceById(deviceId);
			if (device == null) {
				logger.Warn("AddFile: no device for path " + path);
				return;
			}
			ContentStorage contentStorage = GetContentStorage(contentType);
			if (contentStorage == null) {
				logger.Warn("AddFile: no content storage for path " + path);
				return;
			}
			contentStorage.AddFile(device, path);
		}
	}
}
