/*
 * ContentElement describes one browsable item, either a file or a category, and reports thumbnail
 * changes to bindings. RemoteContentSource turns asynchronous directory listings from a remote
 * device into collections of RemoteContentElement, fetches their thumbnails and downloads files to
 * open them. With categories, the constructor prepares a listing of the browse path, Load starts
 * it, and its finish handler fills Categories with directories. GetCategoryContent returns a
 * collection at once and fills it with the sorted files when its own listing finishes.
 * contentFileItems lets thumbnail-fetched events find their element, and contentOutFiles matches
 * finished downloads to the paths that were requested; Close unsubscribes and cancels.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Collections.Generic;
using log4net;
using log4net.Config;
using System.Collections.ObjectModel;

using CALSARIX.Transactions;
using CALSARIX.Webdav;
using CALSARIX.FileSystem;
using CALSARIX.Devices;

using BRINONOR.Controls;
using BRINONOR.Storage;
using System.ComponentModel;

namespace BRINONOR.Content
{
	public class ContentElement : INotifyPropertyChanged
	{
		private static readonly ILog logger = LogManager.GetLogger("ContentElement");
		private string thumbnailPath = null;

		public ContentElement() {
			// Every element starts with the generic file image until a thumbnail path or another
			// image is assigned.
			this.Image = ThumbnaiStorage.GetFileImage();
		}

		public string Name { get; set; }
		public string File { get; set; }
		public long LastModified { get; set; }

		public string LastModifiedString {
			get {
				// Categories show an empty date; for files, LastModified is read as a Windows file
				// time (100 ns ticks since 1601 UTC) and shown as local time in the current
				// culture's format.
				if(this.IsCategory) {
					return "";
				}
				return DateTime.FromFileTime(this.LastModified).ToString();
			}
		}

		public DevicePresentation DevicePresentation {
			get {
				// Built from Device on every read, so it follows later changes to Device.
				return DevicePresentation.ForDevice(this.Device);
			}
		}

		public Device Device { get; set; }
		public bool IsCategory { get; set; }
		/// <summary>
		/// Assigning Image directly raises no PropertyChanged; only the ThumbnailPath setter
		/// notifies bindings of a new image.
		/// </summary>
		public ImageSource Image { get; set; }

		public string ThumbnailPath {
			get {
				return this.thumbnailPath;
			}
			set {
				// Setting the same path again, or null over null, does nothing, so no reload and
				// no notifications happen.
				if(this.thumbnailPath == null && value == null) {
					return;
				}
				if(this.thumbnailPath != null && this.thumbnailPath.Equals(value)) {
					return;
				}
				this.thumbnailPath = value;
				if(this.thumbnailPath != null) {
					try {
						this.Image = new BitmapImage(new Uri("file://" + this.ThumbnailPath));
					}
					catch(Exception ex) {
						// On a failed load the MIME icon for File is shown and the stored path is
						// reset to null, so a later set with the same path tries the load again.
						logger.Error("ThumbnailPath: exception is occurred when loading thumbnail", ex);
						this.Image = ThumbnaiStorage.GetThumbnailImageForMime(MimeTypes.GetFileMime(this.File));
						this.thumbnailPath = null;
					}
				}
				else {
					// A null path leaves Image null rather than restoring the default file image.
					this.Image = null;
				}
				// Both notifications are raised even after a failed load, because Image changed to
				// the fallback icon.
				if(PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs("ThumbnailPath"));
					PropertyChanged(this, new PropertyChangedEventArgs("Image"));
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}

	public class RemoteContentElement : ContentElement
	{
		/// <summary>
		/// RemoteContentSource casts elements to this type to reach the FileItem for thumbnail and
		/// download calls.
		/// </summary>
		public FileItem FileItem { get; set; }

		public RemoteContentElement() {
		}
	}

	class RemoteContentSource : IContentSource
	{
		/// <summary>
		/// Maps each listed file to its element so RemoteContentSource_RemoteThumbnailFetched can
		/// update the right element; a FileItem listed again replaces the earlier entry.
		/// </summary>
		private Dictionary<FileItem, ContentElement> contentFileItems = new Dictionary<FileItem, ContentElement>();
		/// <summary>
		/// Keys are local download paths; getFileTransaction_TransactionFinished ignores any
		/// finished download whose path is not here.
		/// </summary>
		private Dictionary<string, ContentElement> contentOutFiles = new Dictionary<string, ContentElement>();

		public event ContentLoadingDelegate ContentLoading;
		public event ContentLoadErrorDelegate ContentLoadError;
		public event ContentLoadedDelegate ContentLoaded;
		public event FileLoadingDelegate FileLoading;
		public event FileLoadErrorDelegate FileLoadError;
		public event FileLoadProgressDelegate FileLoadProgress;
		public event FileLoadedDelegate FileLoaded;

		private FileSystemAsync fileSystemAsync;
		private FileSystemAsync.LsTransaction lsTransaction;
		private FileSystemAsync.GetFileTransaction getFileTransaction;

		Device device;
		string path;
		string contentName;
		/// <summary>
		/// Decides which collections exist: with categories, categoryContent and categories are
		/// created; otherwise only rootCategoryContent, and Categories returns null.
		/// </summary>
		bool hasCategories = false;

		private Dictionary<ContentElement, ObservableCollection<ContentElement>> categoryContent;
		private ObservableCollection<ContentElement> categories;
		private ObservableCollection<ContentElement> rootCategoryContent;

		internal RemoteContentSource(Device device, string path, string contentName, bool hasCategories) {
			this.device = device;
			// The path is placed under the browse root, e.g. "music" becomes "/browse/music".
			this.path = "/browse/" + path;
			this.contentName = contentName;
			this.hasCategories = hasCategories;

			if(hasCategories) {
				this.categoryContent = new Dictionary<ContentElement, ObservableCollection<ContentElement>>();
				this.categories = new ObservableCollection<ContentElement>();
			}
			else {
				this.rootCategoryContent = new ObservableCollection<ContentElement>();
			}

			RemoteThumbnaiManager.Get().EventsDispatcher = MainWindow.Get().Dispatcher;
			// Close removes a fresh delegate for the same method and target, which matches this
			// one, so the subscription ends with the source.
			RemoteThumbnaiManager.Get().RemoteThumbnailFetched += new RemoteThumbnailFetchedDelegate(RemoteContentSource_RemoteThumbnailFetched);

			fileSystemAsync = new FileSystemAsync(CALSARIXObjects.Get().LocalDevice, device);

			// Only a source with categories prepares an initial listing; without one, Load does
			// nothing and files come from GetCategoryContent.
			if(hasCategories) {
				lsTransaction = this.fileSystemAsync.Ls(this.path);
				lsTransaction.TransactionFinished += new TransactionFinishedDelegate(lsTransaction_TransactionFinished);
				lsTransaction.TransactionError += new TransactionErrorDelegate(lsTransaction_TransactionError);
				lsTransaction.TransactionStarted += new TransactionStartedDelegate(lsTransaction_TransactionStarted);

				lsTransaction.EventsDispatcher = MainWindow.Get().Dispatcher;
			}
		}

		private void lsTransaction_TransactionStarted(Transaction Transaction) {
			if(this.ContentLoading != null) {
				this.ContentLoading.Invoke();
			}
		}

		private void lsTransaction_TransactionError(Transaction Transaction, Exception thr) {
			if(this.ContentLoadError != null) {
				this.ContentLoadError.Invoke(thr);
			}
		}

		// First collecting categiries
		private void lsTransaction_TransactionFinished(Transaction Transaction, object result) {
			if(!this.hasCategories) {
				return;
			}
			FileItem[] items = (FileItem[])result;
			// Clearing first makes a repeated listing replace the categories rather than append;
			// only directories become categories.
			this.categories.Clear();

			foreach(FileItem fItem in items) {
				if(fItem.IsDirectory) {
					this.categories.Add(new RemoteContentElement {
						Name = fItem.DisplayName,
						Device = device,
						File = fItem.RelativeUri,
						LastModified = fItem.LastModified,
						FileItem = fItem,
						IsCategory = true,
						Image = ThumbnaiStorage.GetDirectoryImage()
					});
				}
			}

			if(this.ContentLoaded != null) {
				this.ContentLoaded.Invoke();
			}
		}

		public void Load() {
			if(this.lsTransaction != null) {
				this.lsTransaction.Start();
			}
		}

		public void Close() {
			RemoteThumbnaiManager.Get().RemoteThumbnailFetched -= new RemoteThumbnailFetchedDelegate(RemoteContentSource_RemoteThumbnailFetched);
			if(this.lsTransaction != null) {
				this.lsTransaction.Cancel();
			}
			if(this.getFileTransaction != null) {
				this.getFileTransaction.Cancel();
			}
			this.fileSystemAsync.Close();
		}

		public string ContentName {
			get {
				return this.contentName;
			}
		}

		public ObservableCollection<ContentElement> Search(string query) {
			return null;
		}

		public ObservableCollection<ContentElement> Categories {
			get {
				return this.categories;
			}
		}

		/// <summary>
		/// Returns the collection before the listing finishes; it is filled when the listing's
		/// finish event fires.
		/// </summary>
		public ObservableCollection<ContentElement> GetCategoryContent(ContentElement category) {
			ObservableCollection<ContentElement> content;
			if(this.hasCategories) {
				// With categories, each category keeps one collection, so calling again refreshes
				// the same instance in place; the lock guards the dictionary during lookup and
				// insert.
				lock(categoryContent) {
					if(!categoryContent.ContainsKey(category)) {
						categoryContent[category] = new ObservableCollection<ContentElement>();
					}
					content = categoryContent[category];
				}
				this.lsTransaction = this.fileSystemAsync.Ls(category.File);
			}
			else {
				// Without categories the argument is ignored, the root path is listed, and each
				// call gets a new collection.
				this.lsTransaction = this.fileSystemAsync.Ls(this.path);
				content = new ObservableCollection<ContentElement>();
			}

			lsTransaction.TransactionFinished += (Transaction, result) => {
				FileItem[] items = (FileItem[])result;
				// Clearing before refill makes a repeated listing of the same category show only
				// its latest files.
				content.Clear();

				List<ContentElement> resultContentList = new List<ContentElement>();
				foreach(FileItem fItem in items) {
					if(!fItem.IsDirectory) {
						RemoteContentElement el = new RemoteContentElement {
							Name = fItem.DisplayName,
							Device = device,
							File = fItem.RelativeUri,
							LastModified = fItem.LastModified,
							FileItem = fItem,
							IsCategory = false,
							Image = ThumbnaiStorage.GetThumbnailImageForMime(fItem.MimeType)
						};
						contentFileItems[fItem] = el;
						resultContentList.Add(el);
					}
				}

				// sort resultContentList alphabetically
				resultContentList.OrderBy((x) => {return x; }, new ContentElementComparer()).ToList().ForEach(content.Add);

				if(this.ContentLoaded != null) {
					this.ContentLoaded.Invoke();
				}
			};
			lsTransaction.TransactionError += new TransactionErrorDelegate(lsTransaction_TransactionError);
			lsTransaction.TransactionStarted += new TransactionStartedDelegate(lsTransaction_TransactionStarted);

			lsTransaction.EventsDispatcher = MainWindow.Get().Dispatcher;
			lsTransaction.Start();

			return content;
		}

		internal class ContentElementComparer : IComparer<ContentElement>
		{
			public int Compare(ContentElement x, ContentElement y) {
				return x.Name.CompareTo(y.Name);
			}
		}

		public void FetchThumbnail(ContentElement contentElement) {
			// When the manager reports no fetch is needed for this URI and modification time, the
			// thumbnail path is applied directly; otherwise a fetch is queued and the result
			// arrives through RemoteThumbnailFetched.
			if(!RemoteThumbnaiManager.IsRemoteThumbnailFetchRequired(device,
				((RemoteContentElement)contentElement).FileItem.RelativeUri, ((RemoteContentElement)contentElement).FileItem.LastModified)) {
					// An item still in the fetch queue is skipped; its fetched event will set the
					// path later.
					if(RemoteThumbnaiManager.Get().IsThumbnailInQueue(device, contentElement.File)) {
						return;
					}
					contentElement.ThumbnailPath = RemoteThumbnaiManager.GetRemoteThumbnailPath(device,
						contentElement.File);
			}
			else {
				RemoteThumbnaiManager.Get().FetchRemoteThumbnail(device,
					this.fileSystemAsync.FileSystem, ((RemoteContentElement)contentElement).FileItem);
			}
		}

		private void RemoteContentSource_RemoteThumbnailFetched(Device device, FileItem fileItem) {
			// Fetch events for items this source did not list are ignored; the lookup depends on
			// FileItem's own equality.
			if(!contentFileItems.ContainsKey(fileItem)) {
				return;
			}
			ContentElement el = contentFileItems[fileItem];
			el.ThumbnailPath = RemoteThumbnaiManager.GetRemoteThumbnailPath(device, el.File);
		}

		public void OpenElement(ContentElement contentElement) {
			// The download path is recorded first so the finish handler can match the string
			// result to this request.
			string outFile = ContentStorageFactory.Get().GetDownloadFilePath(device, ((RemoteContentElement)contentElement).FileItem);
			this.contentOutFiles[outFile] = contentElement;
			// Only the latest download is held in this field; a second call replaces the reference
			// to the first.
			this.getFileTransaction =
				this.fileSystemAsync.GetFile(((RemoteContentElement)contentElement).FileItem, outFile);
			this.getFileTransaction.EventsDispatcher = MainWindow.Get().Dispatcher;
			this.getFileTransaction.TransactionFinished += getFileTransaction_TransactionFinished;
			this.getFileTransaction.TransactionError += getFileTransaction_TransactionError;
			this.getFileTransaction.TransactionProgress += getFileTransaction_TransactionProgress;
			if(this.FileLoading != null) {
				this.FileLoading.Invoke();
			}
			this.getFileTransaction.Start();
		}

		public OutgoingTransactionBatch NewFetchElementsBatch() {
			return fileSystemAsync.NewGetFileTransactionBatch();
		}

		public void FetchElement(ContentElement contentElement, string outFile, OutgoingTransactionBatch transactionBatch) {
			if(contentElement.IsCategory) {
				// Categories are fetched as whole folders and other elements as single files, all
				// into outFile inside the given batch, which must come from NewFetchElementsBatch.
				fileSystemAsync
					.GetFolder((FileSystemAsync.GetFileTransactionBatch)transactionBatch, ((RemoteContentElement)contentElement).FileItem, outFile);
			}
			else {
				fileSystemAsync
					.GetFile((FileSystemAsync.GetFileTransactionBatch)transactionBatch, ((RemoteContentElement)contentElement).FileItem, outFile);
			}
		}

		private void getFileTransaction_TransactionProgress(Transaction Transaction, long done, long total) {
			if(this.FileLoadProgress != null) {
				this.FileLoadProgress.Invoke(done, total);
			}
		}

		private void getFileTransaction_TransactionError(Transaction Transaction, Exception thr) {
			if(this.FileLoadError != null) {
				this.FileLoadError.Invoke(thr);
			}
			// Clearing the field makes IsOpeningElement return false after a failed download.
			this.getFileTransaction = null;
		}

		private void getFileTransaction_TransactionFinished(Transaction Transaction, object result) {
			// Retieve file info
			string path = (string)result;
			if(!this.contentOutFiles.ContainsKey(path)) {
				return;
			}
			// Once matched, the path is removed so a duplicate finish for it is ignored.
			this.contentOutFiles.Remove(path);

			this.getFileTransaction = null;
			if(this.FileLoaded != null) {
				this.FileLoaded.Invoke();
			}

			// The downloaded file is registered with storage before it is opened.
			ContentStorageFactory.Get().AddFile(path);

			Utils.OpenFile(path);
		}

		public bool IsOpeningElement() {
			return this.getFileTransaction != null;
		}

		public void RemoveElement(ContentElement contentElement) {}

		public bool RemoveAllowed() {
			return false;
		}

		public void Cancel() {
			// Each cancel swallows its own exception so a failure in one does not stop the other.
			try {
				if(this.lsTransaction != null) {
					this.lsTransaction.Cancel();
				}
			}
			catch(Exception) {}

			try {
				if(this.getFileTransaction != null ) {
					this.getFileTransaction.Cancel();
				}
			}
			catch(Exception) {}
			// Only the download reference is cleared; lsTransaction stays set.
			this.getFileTransaction = null;
		}
	}
}
