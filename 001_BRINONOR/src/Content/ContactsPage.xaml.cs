/*
 * Lists the contacts of a device: one ContactEntry for each entry of the device's contacts
 * content, named after it. The list follows the source's content as it loads; leaving the page
 * cancels and closes the source.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Windows.Controls;
using BRINONOR.I18N;
using CALSARIX.Devices;

namespace BRINONOR.Content
{
    /// <summary>
    /// Interaction logic for ContactsPage.xaml
    /// </summary>
    public partial class ContactsPage : Page, Controls.IPage
    {
        private RemoteContentSource contentSource;
        private Device device;
        private ObservableCollection<ContentElement> content;
        private ObservableCollection<ContactEntry> contacts = new ObservableCollection<ContactEntry>();

        internal ContactsPage(RemoteContentSource contentSource, Device device)
        {
            InitializeComponent();

            this.contentSource = contentSource;
            this.device = device;
            this.Title = contentSource.ContentName;

            contentSource.ContentLoadError += new ContentLoadErrorDelegate(contentSource_ContentLoadError);
            contentSource.Load();

            // The contacts source has no categories: its entries come from the top level.
            content = contentSource.GetCategoryContent(null);
            content.CollectionChanged += content_CollectionChanged;

            listViewContacts.ItemsSource = contacts;
        }

        private void content_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            contacts.Clear();
            foreach (ContentElement element in content)
            {
                contacts.Add(new ContactEntry
                {
                    Name = Path.GetFileNameWithoutExtension(element.Name),
                    Photo = element.Image,
                    Device = device
                });
            }
        }

        private void contentSource_ContentLoadError(Exception e)
        {
            MessageWindow.ShowError(MainWindow.Get(), BMEXI18N.error, BMEXI18N.error_is_occured + Errors.GetErrorString(e));
        }

        public void Opened()
        {
        }

        public bool NavigateBack()
        {
            contentSource.Cancel();
            contentSource.Close();
            return true;
        }
    }
}
