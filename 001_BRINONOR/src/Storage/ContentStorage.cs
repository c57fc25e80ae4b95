/*
 * Abstract base for content sources backed by files kept on the local disk and grouped per device.
 * It gives fixed answers for part of IContentSource: opening passes the element's file to
 * Utils.OpenFile, removal is always allowed, Load, Close and Cancel do nothing, and fetching
 * builds a file-copy transaction. Subclasses supply the identity, listing, search, file acceptance
 * and device-aware loading that ContentStorageFactory uses.
 */
using System.Collections.ObjectModel;
using CALSARIX.Devices;
using BRINONOR.Share;
using BRINONOR.Content;
using CALSARIX.Transactions;
using CALSARIX.FileSystem;
using CALSARIX.Webdav;
using log4net;
using System.IO;
using BRINONOR.I18N;

namespace BRINONOR.Storage {
	internal abstract class ContentStorage : IContentSource {

		public abstract string Id { get; }
		public abstract string ContentName { get; }
		public abstract ObservableCollection<ContentElement> Categories { get; }

		public abstract ObservableCollection<ContentElement> GetCategoryContent(ContentElement category);

		public abstract ObservableCollection<ContentElement> Search(string query);

		public abstract void FetchThumbnail(ContentElement contentElement);
		public abstract bool AcceptFileItem(FileItem fileItem);

		public event ContentLoadingDelegate ContentLoading;
		public event ContentLoadErrorDelegate ContentLoadError;
		public event ContentLoadedDelegate ContentLoaded;
		public event FileLoadingDelegate FileLoading;
		public event FileLoadErrorDelegate FileLoadError;
		public event FileLoadProgressDelegate FileLoadProgress;
		public event FileLoadedDelegate FileLoaded;

		public void Load() {
		}

		public void Close() {
		}

		public void OpenElement(ContentElement contentElement) {
			Utils.OpenFile(contentElement.File);
		}

		public bool IsOpeningElement() {
			return false;
		}

		public bool RemoveAllowed() {
			return true;
		}

		public void Cancel() {
		}

		public OutgoingTransactionBatch NewFetchElementsBatch() {
			return new CopyFileTransactionBatch();
		}

		public void FetchElement(ContentElement contentElement, string outFile, OutgoingTransactionBatch transactionBatch) {
			// The new transaction is not stored here; it receives the batch, the element's file as
			// its source and outFile as its target.
			new CopyFileTransaction(transactionBatch, contentElement.File, outFile);
		}

		/// <summary>
		/// Loads the files of one device's content directory; ContentStorageFactory calls it after
		/// Reset.
		/// </summary>
		internal abstract void Load(Device device, string contentDir);
		public abstract void AddFile(Device device, string file);
		public abstract void RemoveElement(ContentElement contentElement);
		internal abstract void Reset();

	}
}
