/*
 * Shows the categories and items of an IContentSource in a ListView, either as a grid of columns
 * or as thumbnails, and lets the user open a category, open an item, save selected items to disk
 * or remove them. The constructor subscribes to the source's load events, loads the source and
 * binds the list; after that, the loading panel and progress control follow those events. Device
 * filtering and device grouping both act on the default collection view of the current
 * ItemsSource, and both rebuild the column set, which in list mode rebuilds the GridView. Saving
 * builds a transaction batch, queues it on the local device's transaction manager and shows a
 * modal copy window. CopyFileTransaction and its batch copy a file or directory on the local disk.
 */
using BRINONOR.I18N;
using CALSARIX.FileSystem;
using CALSARIX.Transactions;
using CALSARIX.Webdav;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace BRINONOR.Content
{
    public partial class FileContentPage : Page, Controls.IPage
    {
        /// <summary>
        /// Backing field for Mode; only SetPageMode writes it.
        /// </summary>
        private PageMode mode;
        /// <summary>
        /// Toggled by buttonGroupByDevice_Click; while true, UpdateColumns leaves out the device
        /// column because the group headers already show the device.
        /// </summary>
        private bool groupedByDevice;
        private CALSARIX.Devices.Device device;
        private IContentSource contentSource;
        /// <summary>
        /// Category whose content is listed now; null means the top level, where FetchThumbnails
        /// does nothing and NavigateBack closes the source.
        /// </summary>
        private ContentElement category;
        /// <summary>
        /// Stays null until the first UpdateColumns; UpdatePageMode fills it on demand.
        /// </summary>
        private Controls.ColumnTemplate[] columns;

        internal FileContentPage(IContentSource contentSource) : this(contentSource, null)
        {
        }

        /// <summary>
        /// The events are subscribed before Load so that any event Load raises reaches the
        /// handlers. The page opens in the mode kept for this source (list mode at first); list
        /// mode builds the initial four-column grid here, because Device is still null and the
        /// page is not grouped.
        /// </summary>
        internal FileContentPage(IContentSource contentSource, CALSARIX.Devices.Device device)
        {
            InitializeComponent();

            this.contentSource = contentSource;
            SetPageMode(Settings.Get().GetModeSetting(GetPageModeSettingName(), PageMode.ListMode), false);

            contentSource.ContentLoading += new ContentLoadingDelegate(contentSource_ContentLoading);
            contentSource.ContentLoaded += new ContentLoadedDelegate(contentSource_ContentLoaded);
            contentSource.ContentLoadError += new ContentLoadErrorDelegate(contentSource_ContentLoadError);
            contentSource.FileLoading += new FileLoadingDelegate(contentSource_FileLoading);
            contentSource.FileLoadError += new FileLoadErrorDelegate(contentSource_FileLoadError);
            contentSource.FileLoadProgress += new FileLoadProgressDelegate(contentSource_FileLoadProgress);
            contentSource.FileLoaded += new FileLoadedDelegate(contentSource_FileLoaded);

            contentSource.Load();

            this.Title = contentSource.ContentName;

            // A source without categories is treated as flat and its items are listed directly;
            // category stays null, so thumbnails are fetched only after a category has been
            // opened.
            if (contentSource.Categories != null)
            {
                this.listView.ItemsSource = contentSource.Categories;
            }
            else
            {
                this.listView.ItemsSource = contentSource.GetCategoryContent(null);
            }

            // Must come after ItemsSource is set, because the Device setter attaches its filter to
            // the default view of the collection bound at that moment.
            this.Device = device;

            this.UpdateContextMenu();
        }

        /// <summary>
        /// Rebuilt on every selection change. With nothing selected there is no menu. "Open"
        /// appears only for exactly one item, "Save to" always appears, and "Delete" appears only
        /// when the source allows removal. The command lambdas ignore their parameter and act on
        /// the selection at the time they run.
        /// </summary>
        private void UpdateContextMenu()
        {
            if (listView.SelectedItems.Count == 0)
            {
                listView.ContextMenu = null;
                return;
            }

            var cm = new ContextMenu();

            if (listView.SelectedItems.Count == 1)
            {
                var menuOpen = new MenuItem();
                menuOpen.Header = BMEXI18N.open;
                menuOpen.Command = new BrowseFilesPage.ContextCommand<ContentElement>(
                    t => { FileOpenCommand(); });
                cm.Items.Add(menuOpen);
            }

            var menuSaveTo = new MenuItem();
            menuSaveTo.Header = BMEXI18N.save_to;
            menuSaveTo.Command = new BrowseFilesPage.ContextCommand<ContentElement>(
                t => { FileSaveToCommand(); });
            cm.Items.Add(menuSaveTo);

            if (contentSource.RemoveAllowed())
            {
                var menuDelete = new MenuItem();
                menuDelete.Header = BMEXI18N.delete;
                menuDelete.Command = new BrowseFilesPage.ContextCommand<ContentElement>(
                    t => { FileDeleteCommand(); });
                cm.Items.Add(menuDelete);
            }

            listView.ContextMenu = cm;
        }

        public bool CanGroupByDevice { get; set; }

        /// <summary>
        /// Builds a key from the content name, the source's full type name with dots replaced by
        /// underscores, and "Mode". For example, name "Photos" with type BRINONOR.Content.PhotoSource
        /// gives "PhotosBRINONOR_Content_PhotoSourceMode". Settings saves the key as an XML element
        /// name, so characters such as spaces are encoded.
        /// </summary>
        private string GetPageModeSettingName()
        {
            return System.Xml.XmlConvert.EncodeLocalName(contentSource.ContentName + contentSource.GetType().ToString().Replace('.', '_') + "Mode");
        }

        /// <summary>
        /// done and total go to the control as given; FileLoading has already reset the range to
        /// 0..100 before the first report.
        /// </summary>
        void contentSource_FileLoadProgress(long done, long total)
        {
            progressControl.Value = done;
            progressControl.MaxValue = total;
        }

        /// <summary>
        /// Resets the control to indeterminate because ContentLoading shows the same panel without
        /// touching Indetermine, so list loads keep the indeterminate look.
        /// </summary>
        void contentSource_FileLoaded()
        {
            panelLoading.Visibility = Visibility.Hidden;
            progressControl.Indetermine = true;
        }

        /// <summary>
        /// Resets the panel and the control the same way as FileLoaded before reporting the error.
        /// </summary>
        void contentSource_FileLoadError(Exception e)
        {
            panelLoading.Visibility = Visibility.Hidden;
            progressControl.Indetermine = true;
            MessageWindow.ShowError(MainWindow.Get(), BMEXI18N.error, BMEXI18N.error_is_occured + Errors.GetErrorString(e));
       }

        /// <summary>
        /// Switches the shared progress control to determinate mode for a single-file load.
        /// </summary>
        void contentSource_FileLoading()
        {
            this.panelLoading.Visibility = Visibility.Visible;
            progressControl.Value = 0;
            progressControl.MaxValue = 100;
            progressControl.Indetermine = false;
        }

        void contentSource_ContentLoadError(Exception e)
        {
            this.panelLoading.Visibility = Visibility.Hidden;
            MessageWindow.ShowError(MainWindow.Get(), BMEXI18N.error, BMEXI18N.error_is_occured + Errors.GetErrorString(e));
        }

        void contentSource_ContentLoading()
        {
            this.panelLoading.Visibility = Visibility.Visible;
        }

        void contentSource_ContentLoaded()
        {
            this.panelLoading.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Setting a device filters the list to items whose DevicePresentation.Device equals it
        /// under ==. Setting null removes the filter. The grouping of the view is set to match
        /// groupedByDevice, so a newly bound collection follows the page. Either way the columns
        /// are rebuilt, because the device column is shown only when no device is chosen.
        /// </summary>
        public CALSARIX.Devices.Device Device
        {
            get
            {
                return device;
            }
            set
            {
                device = value;

                CollectionView view = (CollectionView)CollectionViewSource.GetDefaultView(this.listView.ItemsSource);

                if (device != null)
                {
                    view.Filter = c =>
                    {
                        return ((ContentElement)c).DevicePresentation.Device == device;
                    };
                }
                else
                {
                    view.Filter = null;
                }

                view.GroupDescriptions.Clear();

                if (groupedByDevice)
                {
                    view.GroupDescriptions.Add(new PropertyGroupDescription("Device"));
                }

                UpdateColumns();
            }
        }

        /// <summary>
        /// In thumbnail mode the columns are only stored; UpdatePageMode applies them when the page
        /// switches back to list mode.
        /// </summary>
        internal Controls.ColumnTemplate[] Columns
        {
            get
            {
                return columns;
            }
            set
            {
                columns = value;

                if (Mode == PageMode.ListMode)
                {
                    this.UpdatePageMode();
                }
            }
        }

        /// <summary>
        /// allDevices is true only when no device filter is set and the page is not grouped. With
        /// allDevices, the columns are image 120, short name 270, date 180 and device 220.
        /// Otherwise they are image 120, long name 580 and date 180.
        /// </summary>
        private void UpdateColumns()
        {
            List<Controls.ColumnTemplate> columns = new List<Controls.ColumnTemplate>();
            bool allDevices = Device == null && !groupedByDevice;

            columns.Add(new Controls.ColumnTemplate() { Header = BMEXI18N.image_header, Template = "columnImage", Width = 120 });
            columns.Add(new Controls.ColumnTemplate() { Header = BMEXI18N.name_header, Template = allDevices ? "columnName" : "columnNameLong", Width = allDevices ? 270 : 580 });
            columns.Add(new Controls.ColumnTemplate() { Header = BMEXI18N.date_header, Template = "columnDate", Width = 180 });

            if (allDevices)
            {
                columns.Add(new Controls.ColumnTemplate() { Header = BMEXI18N.device_header, Template = "columnDevice", Width = 220 });
            }

            this.Columns = columns.ToArray();
        }

        /// <summary>
        /// Builds list mode. ItemTemplate is cleared so that the GridView's cell templates render
        /// the rows. Each column's template name is resolved with FindResource, which throws if no
        /// resource has that key.
        /// </summary>
        private void UpdatePageMode()
        {
            // On the first call this runs UpdateColumns, whose Columns setter calls back into this
            // method. The grid is then built in that nested call and built again here.
            if (Columns == null)
            {
                UpdateColumns();
            }

            this.buttonListMode.IsChecked = true;
            this.buttonThumbMode.IsChecked = false;

            this.listView.ItemTemplate = null;
            GridView gridView = new GridView();

            foreach (Controls.ColumnTemplate column in Columns)
            {
                gridView.Columns.Add(new GridViewColumn()
                {
                    Header = column.Header,
                    Width = column.Width,
                    CellTemplate = (DataTemplate)this.FindResource(column.Template)
                });
            }

            this.listView.View = gridView;
            this.listView.ItemsPanel = (ItemsPanelTemplate)this.FindResource("listViewItemsPanel");
        }

        public PageMode Mode
        {
            get
            {
                return mode;
            }
            set
            {
                SetPageMode(value, true);
            }
        }

        /// <summary>
        /// Thumbnail mode clears View so that ItemTemplate takes effect. It chooses the
        /// remove-allowed thumbnail template when the source permits removal. With save, the mode
        /// is kept in Settings for the next page of this source.
        /// </summary>
        private void SetPageMode(PageMode mode, bool save)
        {
            this.mode = mode;

            if (save)
            {
                Settings.Get().SetModeSetting(GetPageModeSettingName(), mode);
            }

            switch (mode)
            {
                case PageMode.ListMode:
                    this.UpdatePageMode();
                    break;

                case PageMode.ThumbMode:
                    this.buttonListMode.IsChecked = false;
                    this.buttonThumbMode.IsChecked = true;

                    this.listView.View = null;
                    this.listView.ItemTemplate = (DataTemplate)this.FindResource(contentSource.RemoveAllowed() ? "contentThumbViewRemoveAllowed" : "contentThumbView");
                    this.listView.ItemsPanel = (ItemsPanelTemplate)this.FindResource("thumbViewItemsPanel");
                    break;
            }
        }

        private void buttonListMode_Click(object sender, RoutedEventArgs e)
        {
            Mode = PageMode.ListMode;
        }

        private void buttonThumbMode_Click(object sender, RoutedEventArgs e)
        {
            Mode = PageMode.ThumbMode;
        }

        /// <summary>
        /// Acts on the item under the pointer, not on the selection; a double click on empty space
        /// finds no ContentElement and does nothing.
        /// </summary>
        private void listView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ContentElement dataObject = Utils.GetObjectAtPoint(
                listView, e.GetPosition(listView)) as ContentElement;

            if (dataObject == null)
            {
                return;
            }

            OpenContentElement(dataObject);
        }

        /// <summary>
        /// A category replaces the whole ItemsSource with that category's content and scrolls to
        /// the top. A plain item is handed to the source, but only when no other open is in
        /// progress; otherwise the user sees an error and nothing starts.
        /// </summary>
        private void OpenContentElement(ContentElement contentElement)
        {
            if (contentElement.IsCategory)
            {
                category = contentElement;
                this.listView.ItemsSource = contentSource.GetCategoryContent(contentElement);
                this.Device = device;
                Utils.ScrollToHome(listView);
            }
            else
            {
                this.progressControl.Value = 0;

                if (this.contentSource.IsOpeningElement())
                {
                    MessageWindow.ShowError(MainWindow.Get(), BMEXI18N.error, BMEXI18N.already_downloading);
                    return;
                }

                this.contentSource.OpenElement(contentElement);
            }
        }

        private void listView_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            this.FetchThumbnails();
        }

        /// <summary>
        /// Requests thumbnails only for image or video files in the visible index range, first to
        /// last inclusive; categories are skipped. This runs on every scroll change, so the same
        /// visible items are requested again each time.
        /// </summary>
        private void FetchThumbnails()
        {
            if (category == null)
            {
                return;
            }

            // Relies on the ListView's first visual child being a Decorator whose Child is the
            // ScrollViewer; the casts throw if the template differs.
            Decorator border = (Decorator)VisualTreeHelper.GetChild(listView, 0);
            ScrollViewer scrollViewer = (ScrollViewer)border.Child;
            int first, last;

            Utils.GetVisibleRange(scrollViewer, Mode, listView, out first, out last);

            if (listView.Items.Count == 0)
            {
                return;
            }

            for (int i = first; i <= last; ++i)
            {
                ContentElement contentElement = (ContentElement)listView.Items[i];

                if (contentElement.IsCategory)
                {
                    continue;
                }

                if (MimeTypes.IsImageFile(contentElement.File) || MimeTypes.IsVideoFile(contentElement.File))
                {
                    contentSource.FetchThumbnail(contentElement);
                }
            }
        }

        /// <summary>
        /// Toggles grouping on the default view of the current ItemsSource by a property named
        /// "Device" on each item, then rebuilds the columns so the device column appears or
        /// disappears to match.
        /// </summary>
        private void buttonGroupByDevice_Click(object sender, RoutedEventArgs e)
        {
            CollectionView view = (CollectionView)CollectionViewSource.GetDefaultView(this.listView.ItemsSource);

            if (groupedByDevice)
            {
                // Clear removes every group description on the view, not only the one this handler
                // added.
                view.GroupDescriptions.Clear();
                groupedByDevice = false;
                UpdateColumns();
            }
            else
            {
                PropertyGroupDescription groupDescription = new PropertyGroupDescription("Device");
                view.GroupDescriptions.Add(groupDescription);
                groupedByDevice = true;
                UpdateColumns();
            }
        }

        /// <summary>
        /// Handles the per-item remove button in the thumbnail template. It asks for confirmation
        /// and removes the ContentElement that the button carries.
        /// </summary>
        private void ItemButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageWindow.ShowQuestion(MainWindow.Get(),
                BMEXI18N.remove, BMEXI18N.are_you_sure_remove_element) == true)
            {
                Controls.ItemButton button = e.Source as Controls.ItemButton;
                contentSource.RemoveElement(button.Item as ContentElement);
            }
        }

        public void Opened()
        {
        }

        /// <summary>
        /// Follows the IPage contract that false means handled. Pending source work is always
        /// cancelled first. Inside a category, the page returns to the top-level list and stays
        /// open. At the top level, the source is closed and true lets navigation continue.
        /// </summary>
        public bool NavigateBack()
        {
            this.contentSource.Cancel();

            this.panelLoading.Visibility = Visibility.Hidden;

            if (category != null)
            {
                category = null;
                this.listView.ItemsSource = this.contentSource.Categories;
                this.Device = device;
                Utils.ScrollToHome(listView);
                return false;
            }

            this.contentSource.Close();

            return true;
        }

        /// <summary>
        /// With several items selected, only the first one in SelectedItems is opened.
        /// </summary>
        private void FileOpenCommand()
        {
            if (listView.SelectedItems.Count == 0)
            {
                return;
            }

            ContentElement contentElement = (ContentElement)listView.SelectedItems[0];
            OpenContentElement(contentElement);
        }

        /// <summary>
        /// Exactly one non-category item asks for a file path through a save dialog. Any other
        /// selection asks for a folder, and each element's name is appended to that folder.
        /// Cancelling either dialog returns before a batch is created.
        /// </summary>
        private void FileSaveToCommand()
        {
            if (listView.SelectedItems.Count == 0)
            {
                return;
            }

            ContentElement contentElement = (ContentElement)listView.SelectedItems[0];
            string dstPath;
            
            if (listView.SelectedItems.Count == 1 && !contentElement.IsCategory)
            {
                SaveFileDialog d = new SaveFileDialog();
                d.FileName = contentElement.Name;
                
                if (d.ShowDialog() != true)
                {
                    return;
                }
                
                dstPath = d.FileName;
            }
            else
            {
                System.Windows.Forms.FolderBrowserDialog d = new System.Windows.Forms.FolderBrowserDialog();
                
                if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                
                dstPath = d.SelectedPath;
            }

            OutgoingTransactionBatch transactionBatch = contentSource.NewFetchElementsBatch();

            foreach (ContentElement element in listView.SelectedItems)
            {
                string fileName;
                
                // Uses the same condition as the dialog choice, so the chosen path is used
                // unchanged only when the save-file dialog supplied it.
                if (listView.SelectedItems.Count == 1 && !element.IsCategory)
                {
                    fileName = dstPath;
                }
                else
                {
                    // Adds a backslash only when one is missing. For example, "D:\Backup" with
                    // "a.jpg" gives "D:\Backup\a.jpg", and the root "D:\" gives "D:\a.jpg".
                    fileName = (dstPath.EndsWith("\\") ? dstPath : dstPath + '\\') + element.Name;
                }
                
                contentSource.FetchElement(element, fileName, transactionBatch);
            }
            
            // The batch is queued before the window opens; ShowDialog then blocks until the user
            // closes the copy window.
            CALSARIXObjects.Get().LocalDevice.TransactionManager.AddOutgoingTransactionBatch(transactionBatch);
            
            Controls.CopyFilesWindow window = new Controls.CopyFilesWindow(transactionBatch);
            window.ShowDialog();
        }

        /// <summary>
        /// Asks a singular or plural confirmation depending on the selection count, then removes
        /// each selected element through the source.
        /// </summary>
        private void FileDeleteCommand()
        {
            if (listView.SelectedItems.Count == 0)
            {
                return;
            }

            bool? result = MessageWindow.ShowQuestion(MainWindow.Get(),
                BMEXI18N.remove,
                listView.SelectedItems.Count == 1 ? BMEXI18N.are_you_sure_remove_element : BMEXI18N.are_you_sure_remove_elements);

            if (result != true)
            {
                return;
            }

            // Copies the selection first, so that removals which change the bound collection, and
            // with it SelectedItems, do not disturb the enumeration.
            List<ContentElement> selectedElements = new List<ContentElement>();

            foreach (ContentElement contentElement in listView.SelectedItems)
            {
                selectedElements.Add(contentElement);
            }

            foreach (ContentElement contentElement in selectedElements)
            {
                contentSource.RemoveElement(contentElement);
            }
        }

        private void listView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UpdateContextMenu();
        }
    }


    /// <summary>
    /// Batch for local copies. Each instance passes a fresh GUID string as its first base argument,
    /// accepts only CopyFileTransaction entries and has empty pre, post and error hooks.
    /// </summary>
    internal class CopyFileTransactionBatch : OutgoingTransactionBatch
    {
        internal CopyFileTransactionBatch() : base(Guid.NewGuid().ToString(), null, null)
        {
        }

        protected override bool AcceptTransaction(CALSARIX.Transactions.Transaction transaction)
        {
            return transaction is CopyFileTransaction;
        }

        protected override void PreAction()
        {
        }

        protected override void PostAction()
        {
        }

        protected override void Error(Exception e)
        {
        }
    }

    internal class CopyFileTransaction : OutgoingTransaction
    {
        private OutgoingTransactionBatch transactionBatch;
        private string srcFile;
        private string outFile;

        /// <summary>
        /// ObjectName is set to the destination path.
        /// </summary>
        public CopyFileTransaction(OutgoingTransactionBatch transactionBatch, string srcFile, string outFile) : base(null, transactionBatch)
        {
            this.srcFile = srcFile;
            this.outFile = outFile;

            ObjectName = outFile;
        }

        /// <summary>
        /// A directory source is copied recursively through Utils.CopyDirectory. Any other source
        /// is copied with File.Copy, which overwrites an existing target file. The method always
        /// returns null.
        /// </summary>
        public override object DoPerform()
        {
            if (Directory.Exists(srcFile))
            {
                Utils.CopyDirectory(srcFile, outFile);
            }
            else
            {
                File.Copy(srcFile, outFile, true);
            }

            return null;
        }

        protected override void DoCancel()
        {
        }

        protected override void HandleDeviceRemoved()
        {
        }
    }
}
