/*
 * Keeps, for each kind of shareable content, a list of local directories and publishes them to a
 * BrowseDeviceService as one virtual directory under a fixed path such as photos or music. Each
 * ContentSharing loads its list on construction from an XML file named after its content name and
 * writes it back with Save. SetupBrowseDeviceService stores the service and lets the subclass
 * build a directory entry filtered through Accept; edits to Elements reach the service only when
 * Reconfigure runs setup again. Subclasses differ in their filter and in the kind of entry they
 * register.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media;
using System.Xml;
using CALSARIX.Devices.Services;
using CALSARIX.Webdav;
using CALSARIX.Webdav.Content;
using BRINONOR.BAMP;
using BRINONOR.I18N;
using System;

namespace BRINONOR.Share
{
    public class SharedElement 
    {
        /// <summary>
        /// Displayed Directory name
        /// </summary>
        public string Directory { get; set; }

        public ImageSource Image
        {
            // Every element returns the same directory image from ThumbnaiStorage, whatever its
            // Directory is.
            get { return ThumbnaiStorage.GetDirectoryImage(); }
        }
    }

    /// <summary>
    /// Base of ContentShare
    /// Handle adding the Directories to BrowseDeviceService
    /// </summary>
    public abstract class ContentSharing
    {
        // VARIABLES
        private const string CONTENT_SHARE_XML = "ContentShare.xml";

        // Element Keywords
        private const string ELEMENT = "Element";
        private const string NAME = "Name";
        private const string DIRECTORY = "Directory";

        protected BrowseDeviceService browseDeviceService;

        public abstract bool Accept(string file);

        // CONSTRUCTORS
        public ContentSharing(string contentName, string path)
        {
            Elements = new ObservableCollection<SharedElement>();
            ContentName = contentName;
            Path = path;
            // Load runs here, so a missing or unreadable file leaves Elements as the empty
            // collection created above.
            Load();
        }

        public ObservableCollection<SharedElement> Elements { get; set; }
        public string Path { get; private set; }
        public string ContentName { get; private set; }
        public string ShareText
        {
            get {
                return BMEXI18N.ResourceManager.GetString("share_" + ContentName.ToLower(), BMEXI18N.Culture);
            }
        }

        /// Load Share XML
        public void Load()
        {
            var xmlDocument = new XmlDocument();
            // A null resolver stops the document from fetching external DTDs or entities while
            // loading.
            xmlDocument.XmlResolver = null;
            // Any exception, including a missing file or malformed XML, is swallowed below and
            // leaves the previous Elements untouched.
            try
            {
                // Optional
                xmlDocument.Load(ContentShareXml);

                var elements = new ObservableCollection<SharedElement>();
                foreach (XmlElement element in xmlDocument.GetElementsByTagName(ELEMENT))
                {
                    var sharedElement = new SharedElement {Directory = XMLUtils.LoadValue(element, DIRECTORY) };
                    elements.Add(sharedElement);
                }
                // The collection is replaced only after the whole file has been parsed; holders of
                // the old collection keep it, since nothing signals the swap.
                Elements = elements;
            }

            catch (Exception) {
            }
            
        }

        /// Save Share XML
        public void Save()
        {
            // The folder must exist before XmlDocument.Save can create the file in it.
            if (!Directory.Exists(Settings.APP_PATH))
                Directory.CreateDirectory(Settings.APP_PATH);

            var xmlDocument = new XmlDocument();

            // Written as a processing instruction, which gives the file an XML declaration line
            // ahead of the config root.
            xmlDocument.AppendChild(xmlDocument.CreateProcessingInstruction("xml", @"version=""1.0"" encoding=""UTF-8"""));
            var xmlConfig = xmlDocument.CreateElement("config");
            xmlDocument.AppendChild(xmlConfig);

            var root = xmlDocument.DocumentElement;

            // Elements
            foreach (var e in Elements)
            {
                var xmlElement = xmlDocument.CreateElement(ELEMENT);
                // Only the directory is stored for each element, matching what Load reads back.
                XMLUtils.SaveValue(xmlDocument, xmlElement, DIRECTORY, e.Directory);
                root.AppendChild(xmlElement);
            }

            xmlDocument.Save(ContentShareXml);
        }

        public void AddDirectories(params string[] directories)
        {
            // No duplicate check is made; callers can test with HasDirectory first, and new
            // entries reach the service only after Reconfigure.
            foreach (var d in directories)
            {
                var se = new SharedElement { Directory = d };
                Elements.Add(se);
            }
        }
      
        public void Reconfigure()
        {
            // Reuses the service stored by an earlier SetupBrowseDeviceService call and registers
            // again the entry built from the current Elements.
            SetupBrowseDeviceService(browseDeviceService);
        }

        public void RemoveDirectory(SharedElement element)
        {
            Elements.Remove(element);
            // Removes the whole virtual directory under Path, not just this folder; Reconfigure
            // registers it again from the remaining elements.
            browseDeviceService.RemoveDirectory(this.Path);
        }

        internal bool HasDirectory(string directory)
        {
            foreach (var se in Elements)
            {
                // string.Equals is ordinal and case-sensitive, so paths that differ only in letter
                // case or a trailing separator count as different.
                if (se.Directory.Equals(directory))
                    return true;
            }
            return false;
        }

        private string ContentShareXml
        {
            // For Photos this gives APP_PATH, a backslash and PhotosContentShare.xml.
            get { return Settings.APP_PATH + @"\" + ContentName + CONTENT_SHARE_XML; }
        }

        internal void SetupBrowseDeviceService(BrowseDeviceService browseDeviceService)
        {
            // Stored first, so Reconfigure and RemoveDirectory can use it even if registering
            // fails below.
            this.browseDeviceService = browseDeviceService;

            try
            {
                AddDirectoriesToBrowseDeviceService(browseDeviceService);
            }
            catch (DirectoryNotFoundException)
            {
                // Only a DirectoryNotFoundException is handled here, and the message lists each
                // configured folder that no longer exists; other exceptions propagate.
                var missingDirectories = new List<string>();

                foreach (var entry in Elements)
                {
                    var path = entry.Directory;
                    if (!Directory.Exists(path))
                        missingDirectories.Add(path);
                }

                string errorText;
                if (missingDirectories.Count > 1)
                {
                    errorText = BMEXI18N.folders_not_found;

                    // Example: missing C:\A and C:\B become "C:\A, C:\B" in place of %folders%.
                    var folders = new System.Text.StringBuilder();
                    int n = 0;
                    foreach (var folder in missingDirectories)
                    {
                        if (n != 0)
                            folders.Append(", ");
                        folders.Append(folder);
                        n++;
                    }
                    errorText = errorText.Replace("%folders%", folders.ToString());
                }
                else
                {
                    errorText = BMEXI18N.folder_not_found;
                    errorText = errorText.Replace("%folder%", missingDirectories[0]);
                }
                MessageWindow.ShowError(null, BMEXI18N.error, errorText);
            }
        }

        internal virtual void AddDirectoriesToBrowseDeviceService(BrowseDeviceService browseDeviceService)
        {
            var directories = new List<string>();
            foreach (var element in Elements)
                directories.Add(element.Directory);

            // Shared directories: Virtual directories that can be browsed on the remote device

            var shareDirectoryEntry = new ShareDirectoryEntry(@file => Accept(@file), directories.ToArray());
            // The listing is built before registering, so the entry is filled when the service
            // gets it; Photos and Videos use this method as it is, since they do not override it.
            shareDirectoryEntry.GenerateListing();
            browseDeviceService.AddDirectory(this.Path, shareDirectoryEntry);
        }
    }

    public class PhotoContentSharing : ContentSharing
    {
        public PhotoContentSharing() : base("Photos", "photos") { }
        public override bool Accept(string file)
        {
            return MimeTypes.IsImageFile(@file);
        }
    }

    public class VideoContentSharing : ContentSharing
    {
        public VideoContentSharing() : base("Videos", "videos") { }
        public override bool Accept(string file)
        {
            return MimeTypes.IsVideoFile(@file);
        }
    }

    public class MusicContentSharing : ContentSharing
    {
        readonly MetadataExtractor metadataExtractor = new MetadataExtractor();

        public MusicContentSharing() : base("Music", "music") { }

        public override bool Accept(string file)
        {
            // Music is judged by the MIME type looked up for the file rather than by a direct file
            // check.
            return MimeTypes.IsAudioMime(MimeTypes.GetFileMime(@file));
        }

        internal override void AddDirectoriesToBrowseDeviceService(BrowseDeviceService browseDeviceService)
        {
            this.browseDeviceService = browseDeviceService;
            // Unlike the base class, this registers a ListDirectoryEntry and also passes
            // AddMusicMetadata as a callback that takes a file name and a Propstat.
            var directories = new List<string>();
            foreach (var element in Elements)
                directories.Add(element.Directory);

            // Shared directories: Virtual directories that can be browsed on the remote device
            var listDirectoryEntry = new ListDirectoryEntry(f => Accept(f), AddMusicMetadata, directories.ToArray());
            listDirectoryEntry.GenerateListing();
            browseDeviceService.AddDirectory(Path, listDirectoryEntry);
        }

        private void AddMusicMetadata(string fileName, Propstat propstat)
        {
            var metadataAvailable = metadataExtractor.Open(fileName);
            // Files without readable metadata get no extra properties.
            if (!metadataAvailable)
                return;
            try
            {
                string album = GetMetadata(metadataExtractor, "album");
                string genre = GetMetadata(metadataExtractor, "genre");
                string artist = GetMetadata(metadataExtractor, "artist");

                // Each property is added only when its value is not null, so a file may end up
                // with any subset of the three.
                if (artist != null)
                    propstat.AddProp("artist", artist);
                if (album != null)
                    propstat.AddProp("album", album);
                if (genre != null)
                    propstat.AddProp("genre", genre);
            }
            finally
            {
                // The shared extractor is closed even when a read throws, so the next file's Open
                // starts from a closed extractor.
                metadataExtractor.Close();
            }
        }

        private string GetMetadata(MetadataExtractor metadataExtractor, string key)
        {
            return metadataExtractor.Metadata.Value(key);
        }
    }

    public class DocumentContentSharing : ContentSharing
    {
        public DocumentContentSharing() : base("Documents", "documents") { }

        public override bool Accept(string file)
        {
            return DocUtils.IsDocument(file);
        }

        internal override void AddDirectoriesToBrowseDeviceService(BrowseDeviceService browseDeviceService)
        {
            this.browseDeviceService = browseDeviceService;
            var directories = new List<string>();
            foreach (var element in Elements)
                directories.Add(element.Directory);

            // Shared directories: Virtual directories that can be browsed on the remote device
            var listDirectoryEntry = new ListDirectoryEntry(f => Accept(f), directories.ToArray());
            // Documents use a ListDirectoryEntry without a metadata callback, filtered by
            // DocUtils.IsDocument.
            listDirectoryEntry.GenerateListing();
            browseDeviceService.AddDirectory(Path, listDirectoryEntry);
        }
    }

    public class FileContentSharing : ContentSharing
    {
        public FileContentSharing() : base("Files", "files") { }

        /// <summary>
        /// Every file is accepted, so the whole contents of the shared folders are listed.
        /// </summary>
        public override bool Accept(string file) { return true; }

        internal override void AddDirectoriesToBrowseDeviceService(BrowseDeviceService browseDeviceService)
        {
            this.browseDeviceService = browseDeviceService;
            var directories = new List<string>();
            foreach (var element in Elements)
                directories.Add(element.Directory);

            // Shared directories: Virtual directories that can be browsed on the remote device
            var fsDirectoryEntry = new FSDirectoryEntry(f => Accept(f), directories.ToArray());
            // No GenerateListing call is made before this file-system entry is registered, unlike
            // the other content types.
            browseDeviceService.AddDirectory(Path, fsDirectoryEntry);
        }
    }
}
