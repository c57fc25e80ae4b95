/*
 * Base for storages that keep one flat list of elements for all devices. There are no categories,
 * so GetCategoryContent and Search both return the whole list whatever their argument. Load adds
 * every file found directly in a content folder, AddFile builds one element with its name, write
 * time and thumbnail, and Reset empties the list before the factory reloads.
 */
using System.Collections.ObjectModel;
using System.IO;
using BRINONOR.Content;
using BRINONOR.Share;
using CALSARIX.Devices;
using log4net;
using System.Collections.Generic;
using CALSARIX.FileSystem;
using CALSARIX.Webdav;

namespace BRINONOR.Storage {
	internal abstract class FileContentStorage : ContentStorage {

		protected ObservableCollection<ContentElement> allContent;


		protected FileContentStorage() {
			this.allContent = new ObservableCollection<ContentElement>();
		}

		public override ObservableCollection<ContentElement> Categories {
			get {
				return null;
			}
		}

		public override ObservableCollection<ContentElement> GetCategoryContent(ContentElement category) {
			return this.allContent;
		}

		public override ObservableCollection<ContentElement> Search(string query) {
			return this.allContent;
		}

		public override void FetchThumbnail(ContentElement contentElement) {
		}

		internal override void Load(Device device, string contentDir) {

			// Only files directly inside contentDir are listed; subfolders are not searched.
			IEnumerable<string> files = Directory.EnumerateFiles(contentDir);
			foreach (string file in files) {
				AddFile(device, file);
			}
		}

		public override void AddFile(Device device, string file) {

			ContentElement contentElement = new ContentElement() {
				Device = device,
				File = file,
				LastModified = new FileInfo(file).LastWriteTime.ToFileTime(),
				IsCategory = false,
				Name = Path.GetFileName(file),
				Image = ThumbnaiStorage.Get().GetFileThumbnailImage(file, MimeTypes.GetFileMime(file)),
			};
			// When the stored thumbnail is not relevant for the file, GenerateThumbnailWait is
			// called and its result is stored as ThumbnailPath.
			if (!ThumbnaiStorage.Get().IsThumbnailRelevant(file)) {
				contentElement.ThumbnailPath = ThumbnaiStorage.Get().GenerateThumbnailWait(file);
			}

			this.allContent.Add(contentElement);
		}

		public override void RemoveElement(ContentElement contentElement) {
			// A failed delete is ignored, and the element leaves the list either way.
			try {
				File.Delete(contentElement.File);
			} catch (System.Exception) {
			}
			this.allContent.Remove(contentElement);
		}

		internal override void Reset() {
			this.allContent.Clear();
		}

	}
}
