/*
 * Presents the files received in one server transaction batch as a flat content source with no
 * categories. Each file becomes a ContentElement with its name, last write time and a placeholder
 * image, and a thumbnail is requested for it. When the thumbnail storage later reports a generated
 * thumbnail, the path-keyed dictionary finds the matching element and sets its thumbnail path.
 * Opening, removing and copying work directly on the file paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using BRINONOR.I18N;
using CALSARIX.Transactions;
using CALSARIX.Webdav;
using CALSARIX.Webdav.Content;
using Microsoft.Win32;


namespace BRINONOR.Content
{
    class ReceivedFilesContentSource : IContentSource
    {
        public event ContentLoadingDelegate ContentLoading;
        public event ContentLoadErrorDelegate ContentLoadError;
        public event ContentLoadedDelegate ContentLoaded;

        public event FileLoadingDelegate FileLoading;
        public event FileLoadErrorDelegate FileLoadError;
        public event FileLoadProgressDelegate FileLoadProgress;
        public event FileLoadedDelegate FileLoaded;

        private ObservableCollection<ContentElement> elements = new ObservableCollection<ContentElement>();
        /// <summary>
        /// Keyed by full file path, so thumbnail events, which carry only the path, can find their
        /// element; a path received twice keeps only its last element here, while both stay in
        /// elements.
        /// </summary>
        private Dictionary<string, ContentElement> elementFiles = new Dictionary<string, ContentElement>();


        internal ReceivedFilesContentSource(GetServerTransactionBatch transactionBatch)
        {
            string[] files = transactionBatch.ReceivedFiles;

            // The handler is subscribed before any thumbnail is requested, so a thumbnail
            // generated during the loop below is still reported to this source.
            ThumbnaiStorage.Get().ThumbnailGenerated += 
                new ThumbnailGeneratedDelegate(ReceivedFilesContentSource_ThumbnailGenerated);

            foreach (string file in files)
            {
                var contentElement = new ContentElement
                {
                    Device = transactionBatch.Device,
                    File = file,
                    LastModified = new System.IO.FileInfo(file).LastWriteTime.ToFileTime(),
                    IsCategory = false,
                    Name = System.IO.Path.GetFileName(file),

                    Image = ThumbnaiStorage.Get().GetFileThumbnailImage(
                        file, MimeTypes.GetFileMime(file))
                };
                elements.Add(contentElement);
                elementFiles[file] = contentElement;

                // The storage's events dispatcher is set to the main window's dispatcher before
                // each thumbnail request.
                ThumbnaiStorage.Get().EventsDispatcher = MainWindow.Get().Dispatcher;
                ThumbnaiStorage.Get().GenerateThumbnail(file);
            }
        }


        void ReceivedFilesContentSource_ThumbnailGenerated(
            string file)
        {
            if (!elementFiles.ContainsKey(file))
                return;

            // Events for files that are not in this source, or that were removed from it, are
            // ignored above.
            elementFiles[file].ThumbnailPath = 
                ThumbnaiStorage.Get().GetThumbnail(file);
        }


        public void Load() { }


        public void Close() { }


        public string ContentName
        {
            get { return BMEXI18N.content_received_files; }
        }


        public System.Collections.ObjectModel.ObservableCollection<ContentElement> Categories
        {
            get { return null; }
        }


        public System.Collections.ObjectModel.ObservableCollection<ContentElement> 
            GetCategoryContent(ContentElement category)
        {
            // The category argument is ignored and every received file is returned, since
            // Categories is null and the list has no grouping.
            return elements;
        }


        public System.Collections.ObjectModel.ObservableCollection<ContentElement> Search(string query)
        {
            return null;
        }


        public void FetchThumbnail(ContentElement contentElement) { }


        public void OpenElement(ContentElement contentElement)
        {
            Utils.OpenFile(contentElement.File);
        }


        public bool IsOpeningElement()
        {
            return false;
        }


        public void RemoveElement(ContentElement contentElement)
        {
            try
            {
                // The file is deleted first; if that throws, the exception is swallowed and the
                // element stays in both collections.
                System.IO.File.Delete(contentElement.File);
                elementFiles.Remove(contentElement.File);
                elements.Remove(contentElement);
            }
            catch (Exception) { }
        }


        public bool RemoveAllowed()
        {
            return true;
        }


        public void Cancel() { }


        public OutgoingTransactionBatch NewFetchElementsBatch()
        {
            return new CopyFileTransactionBatch();
        }


        public void FetchElement(ContentElement contentElement, string outFile,
            OutgoingTransactionBatch transactionBatch)
        {
            // The transaction object isn't kept here; it is built with the batch, the element's
            // file as source and outFile as target.
            new CopyFileTransaction(transactionBatch, contentElement.File, outFile);
        }
    }
}
