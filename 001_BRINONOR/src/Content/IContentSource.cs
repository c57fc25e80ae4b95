/*
 * Defines what a content page needs from a data source: lifecycle calls, a category list,
 * thumbnail fetching, opening items, fetching items to disk in batches, and removal, plus events
 * for list loads and single-file loads. FileContentPage subscribes to all seven events before
 * calling Load. It shows its loading panel between a Loading event and the matching Loaded or
 * LoadError event, and drives its progress bar from FileLoadProgress.
 */
using CALSARIX.FileSystem;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using CALSARIX.Transactions;

namespace BRINONOR.Content
{
    public delegate void ContentLoadingDelegate();

    public delegate void ContentLoadedDelegate();

    public delegate void ContentLoadErrorDelegate(Exception e);

    public delegate void FileLoadingDelegate();

    public delegate void FileLoadedDelegate();

    public delegate void FileLoadErrorDelegate(Exception e);

    public delegate void FileLoadProgressDelegate(long done, long total);

    internal interface IContentSource
    {
        event ContentLoadingDelegate ContentLoading;
        event ContentLoadErrorDelegate ContentLoadError;
        event ContentLoadedDelegate ContentLoaded;
        event FileLoadingDelegate FileLoading;
        event FileLoadErrorDelegate FileLoadError;
        event FileLoadProgressDelegate FileLoadProgress;
        event FileLoadedDelegate FileLoaded;

        void Load();
        void Close();
        string ContentName { get; }
        /// <summary>
        /// FileContentPage treats null as a flat source and lists GetCategoryContent(null) instead.
        /// </summary>
        ObservableCollection<ContentElement> Categories { get; }
        ObservableCollection<ContentElement> GetCategoryContent(ContentElement category);
        ObservableCollection<ContentElement> Search(string query);
        void FetchThumbnail(ContentElement contentElement);
        void OpenElement(ContentElement contentElement);
        OutgoingTransactionBatch NewFetchElementsBatch();
        /// <summary>
        /// FileContentPage creates one batch with NewFetchElementsBatch and calls this once per
        /// selected item with that item's target path. It then queues the batch on the transaction
        /// manager itself.
        /// </summary>
        void FetchElement(ContentElement contentElement, string outFile, OutgoingTransactionBatch transactionBatch);
        bool IsOpeningElement();
        void RemoveElement(ContentElement contentElement);
        bool RemoveAllowed();
        void Cancel();
    }
}
