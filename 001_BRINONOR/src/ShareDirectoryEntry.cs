/*
 * Publishes a set of local folders as one flat WebDAV tree made of a root, one virtual folder per
 * parent-folder name, and the files inside each. GenerateListing walks the base folders to build
 * the propstat tables, and FileSystemWatcher handlers then keep those tables current. BaseUri must
 * be set first, because the root entry and every written listing are built from it. ListEntries
 * answers listings from the tables, and GetFile turns a requested URI back into a disk path
 * through the paths map. Every table change and every table read runs under propstatsLock; table
 * changes raise the generating flag, and while it is raised ListEntries also writes inside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Proxies;
using CALSARIX;
using CALSARIX.Webdav;
using CALSARIX.Webdav.Content;
using System.Runtime.InteropServices.ComTypes;
using System.IO;
using log4net;
using System.Collections;

namespace BRINONOR
{
    class ShareDirectoryEntry : IDirectoryEntry
    {
        private static readonly ILog logger = LogManager.GetLogger("ShareDirectoryEntry");

        private string baseUri;

        /// <summary>
        /// The base folders in the order given. GenerateListing walks them in this order, so when
        /// two files clash on a name, the file from the earlier folder keeps the plain name.
        /// </summary>
        private string[] baseDirectories;
        private AcceptFileDelegate acceptFileDelegate;
        private FilePropstatDelegate filePropstatDelegate;

        private FileSystemWatcher fileSystemWatcher;

        /// <summary>
        /// Set while the tables are being changed. ListEntries reads the tables under propstatsLock
        /// either way, and while this is true also writes the listing inside the lock.
        /// </summary>
        private bool generating;

        public ShareDirectoryEntry(params string[] baseDirectories) : this(null, null, baseDirectories)
        {
        }

        public ShareDirectoryEntry(AcceptFileDelegate acceptFileDelegate, params string[] baseDirectories) : this(acceptFileDelegate, null, baseDirectories)
        {
        }

        public ShareDirectoryEntry(FilePropstatDelegate filePropstatDelegate, params string[] baseDirectories) : this(null, filePropstatDelegate, baseDirectories)
        {
        }

        /// <summary>
        /// A repeated folder throws ArgumentException and a missing one throws
        /// DirectoryNotFoundException. The repeat test compares strings exactly, so "C:\Photos" and
        /// "c:\photos\" count as two different folders.
        /// </summary>
        public ShareDirectoryEntry(AcceptFileDelegate acceptFileDelegate, FilePropstatDelegate filePropstatDelegate, params string[] baseDirectories)
        {
            var dirs = new HashSet<string>();
            foreach (var directory in baseDirectories)
            {
                if (!dirs.Add(directory))
                {
                    throw new ArgumentException("Duplicate directory " + directory);
                }
            }

            this.baseDirectories = baseDirectories;

            this.acceptFileDelegate = acceptFileDelegate;
            this.filePropstatDelegate = filePropstatDelegate;

            foreach (var baseDirectory in baseDirectories)
            {
                if (!Directory.Exists(baseDirectory))
                {
                    throw new DirectoryNotFoundException("Directory is not found " + baseDirectory);
                }

                fileSystemWatcher = new FileSystemWatcher(baseDirectory);
                // LastWrite is not in the filter, so Changed follows size, attribute and security
                // changes; a rewrite is reported only if it alters one of these.
                fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | 
                    NotifyFilters.DirectoryName
                    | NotifyFilters.Attributes
                    | NotifyFilters.Size | 
                    NotifyFilters.Security;
                fileSystemWatcher.EnableRaisingEvents = true;
                fileSystemWatcher.IncludeSubdirectories = true;

                fileSystemWatcher.Renamed += fileSystemWatcher_Renamed;
                fileSystemWatcher.Changed += fileSystemWatcher_Changed;
                fileSystemWatcher.Deleted += fileSystemWatcher_Deleted;
                fileSystemWatcher.Created += fileSystemWatcher_Created;

            }

        }

        private void fileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            // Normalizes the reported path so it matches the full paths stored in names and paths.
            string filePath = Path.GetFullPath(e.FullPath);

            // Ignoring folders and files the filter rejects
            if (Directory.Exists(filePath) || !AcceptFile(filePath))
                return;

            // generating is raised before waiting for the lock, so a listing request that arrives
            // meanwhile queues behind the update instead of reading half-changed tables. The flag
            // is cleared inside the lock, before it is released.
            generating = true;

            lock (propstatsLock)
            {

                AddPropstat(filePath);
                generating = false;
            }
        }
        private void fileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            string filePath = Path.GetFullPath(e.FullPath);

            // Ignoring folders
            if (Directory.Exists(filePath))
                return;

            generating = true;

            lock (propstatsLock)
            {

                RemovePropstat(filePath);
                // A deleted folder comes as one event: the files listed under it go with it.
                foreach (var listed in paths.KeysBackward.Where(p => p.StartsWith(filePath + Path.DirectorySeparatorChar, StringComparison.Ordinal)).ToList())
                {
                    RemovePropstat(listed);
                }
                generating = false;
            }


        }
        private void fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            string filePath = Path.GetFullPath(e.FullPath);

            // Ignoring folders and files the filter rejects
            if (Directory.Exists(filePath) || !AcceptFile(filePath))
                return;

            generating = true;

            lock (propstatsLock)
            {

                // The file is re-added through ReplacePropstat, which builds its propstat again
                // from the file's current state.
                ReplacePropstat(filePath);
                generating = false;
            }


        }
        private void fileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            string oldFilePath = Path.GetFullPath(e.OldFullPath);
            string newFilePath = Path.GetFullPath(e.FullPath);

            // A renamed folder is handed to DirectoryRenamed; only files are swapped here.
            if (Directory.Exists(newFilePath))
            {
                DirectoryRenamed(oldFilePath, newFilePath);
                return;
            }

            generating = true;

            lock (propstatsLock)
            {

                // Removal and re-adding share one lock, so a listing that waits for the lock sees
                // the file only under its new name: once, even when it replaced a listed file, and
                // not at all when the filter rejects the new name.
                RemovePropstat(oldFilePath);
                if (AcceptFile(newFilePath))
                    ReplacePropstat(newFilePath);

                generating = false;
            }
        }

        /// <summary>
        /// Rebuilds the whole listing from disk: it clears the folder, name and path tables, writes
        /// the root entry, then walks every base folder. Name numbering restarts, so after a
        /// rebuild a file can end up with a different URI than before.
        /// </summary>
        public void GenerateListing()
        {
            generating = true;

            lock (propstatsLock)
            {

                subdirectories.Clear();
                names.Clear();
                paths.Clear();

                // The root entry is keyed "/" in rootDirectory, so each rebuild overwrites the
                // previous root propstat rather than adding a second one. Its display name is
                // always root.
                var propstat = FileContentHandler.PropstatForFile(baseUri, "/", filePropstatDelegate);
                propstat.AddProp("displayname", "root");
                rootDirectory.AddPropstat("/", propstat);


                foreach (var baseDirectory in baseDirectories)
                {
                    List(baseDirectory);
                }

                generating = false;
            }
        }

        /// <summary>
        /// Recursively adds every accepted file under dir. Folders never become entries here;
        /// AddPropstat creates a folder entry when it meets the first file inside that folder.
        /// </summary>
        private void List(string dir)
        {
            IEnumerable<string> entries = null;
            // A folder that cannot be enumerated, for example for lack of access, is skipped
            // together with everything under it.
            try
            {
                entries = Directory.EnumerateFileSystemEntries(dir);
            }
            catch (Exception e)
            {
                return;
            }
            var enumerator = entries.GetEnumerator();
            while (true)
            {
                // MoveNext sits inside the try because the enumeration is lazy and can fail part
                // way through. A failure on one entry is swallowed and the loop moves on.
                try
                {
                    if (!enumerator.MoveNext())
                        break;
                    var file = enumerator.Current;

                    // Directory
                    if (Directory.Exists(file))
                    {
                        // Subfolders are flattened: C:\Photos\2020\a.jpg is filed under the
                        // virtual folder 2020, not under photos.
                        List(file);
                        continue;

                    }
                    // File that is not accepted
                    if (!Directory.Exists(file) && !AcceptFile(file))
                    {
                        continue;
                    }

                    AddPropstat(file);
                }
                catch (Exception e)
                {
                    // Never mind
                }

            }
        }

        /// <summary>
        /// With no filter delegate, every file is accepted.
        /// </summary>
        private bool AcceptFile(string file)
        {
            if (acceptFileDelegate == null) return true;
            return acceptFileDelegate(file);
        }

        public void ListEntries(HTTPServerRequest request, string path, WebdavServerResponse response)
        {

            Propstat[] props = null;
            // In both branches an unknown path answers NotFound before anything is written. A
            // known path writes the start, then one propstat per entry with baseUri, then the end.
            if (generating)
            {
                lock (propstatsLock)
                {
                    props = DoListEntries(path);
                    if (props == null)
                    {
                        response.NotFound();
                        return;
                    }
                    response.WriteStart();
                    foreach (var propstat in props)
                    {
                        response.WritePropstat(baseUri, propstat);
                    }
                    response.WriteEnd();

                }

            }
            else
            {
                lock (propstatsLock)
                {
                    props = DoListEntries(path);
                }
                if (props == null)
                {
                    response.NotFound();
                    return;
                }
                response.WriteStart();
                foreach (var propstat in props)
                {
                    response.WritePropstat(baseUri, propstat);
                }
                response.WriteEnd();

            }


        }

        /// <summary>
        /// The root listing matches either "/" or baseUri followed by "/", e.g. "/share/" when
        /// BaseUri is "/share". Any other path must equal a folder key exactly, because the
        /// dictionary compares case-sensitively; an unknown path gives null.
        /// </summary>
        private Propstat[] DoListEntries(string path)
        {
            if (path.Equals(baseUri + "/") || path.Equals("/"))
            {
                return rootDirectory.Propstats;
            }
            else
            {

                if (!subdirectories.ContainsKey(path))
                    return null;

                return subdirectories[path].Propstats;

            }
        }

        public string BaseUri
        {
            set
            {
                baseUri = value;
            }
        }

        public void GetFile(HTTPServerRequest request, string path, HTTPServerResponse response)
        {
            // Only files registered in paths can be served. Any other URI answers NotFound without
            // touching the disk.
            var filePath = MapPathToFile(HTTPUtils.DecodeUriPath(path));
            if (filePath == null)
            {
                response.NotFound();
                return;
            }

            // Access failures become 403; any other failure, such as a file removed since it was
            // listed, becomes 404.
            try
            {
                response.WriteFile(MimeTypes.GetFileMime(filePath), filePath);
            }
            catch (System.Security.SecurityException)
            {
                response.Write(HTTPStatus.FORBIDDEN);
            }
            catch (System.UnauthorizedAccessException)
            {
                response.Write(HTTPStatus.FORBIDDEN);
            }
            catch (Exception)
            {
                response.Write(HTTPStatus.NOT_FOUND);
            }

        }


        /// <summary>
        /// Maps each generated lowercased "folder/file" name to its full disk path. AddPropstat
        /// uses it to find a free name, and RemovePropstat drops entries from it by full path.
        /// </summary>
        private TwowayMap<string, string> names = new TwowayMap<string, string>();
        /// <summary>
        /// Maps each served URI to its full disk path; GetFile resolves requests only through this
        /// map.
        /// </summary>
        private TwowayMap<string, string> paths = new TwowayMap<string, string>();

        public string MapPathToFile(string path)
        {
            //Trying to encode uri path
            path = HTTPUtils.EncodeUriPath(path);

            lock (propstatsLock)
            {
                if (!paths.ContainsForward(path))
                    return null;
                return paths.GetForward(path);
            }
        }

        private void DirectoryRenamed(string oldDir, string newDir)
        {
            generating = true;

            lock (propstatsLock)
            {
                if (!oldDir.EndsWith("\\")) oldDir += "\\";
                if (!newDir.EndsWith("\\")) newDir += "\\";

                var oldFilePaths = new List<string>();
                var newFilePaths = new List<string>();
                foreach (var filePath in paths.KeysBackward)
                {
                    if (!filePath.StartsWith(oldDir, StringComparison.Ordinal)) continue;
                    oldFilePaths.Add(filePath);
                    newFilePaths.Add(ChangeFilePath(filePath, oldDir, newDir));
                }

                foreach (var filePath in oldFilePaths)
                {
                    RemovePropstat(filePath);
                }
                foreach (var filePath in newFilePaths)
                {
                    AddPropstat(filePath);
                }

                generating = false;
            }


        }

        /// <summary>
        /// Holds the entries of one virtual folder, keyed by full disk path, so adding the same
        /// file again replaces its propstat instead of listing it twice.
        /// </summary>
        private class SubDirectory
        {
            private Dictionary<string, Propstat> propstats = new Dictionary<string, Propstat>();

            /// <summary>
            /// Returns a fresh array, so callers can enumerate it after the lock is released. The
            /// order follows the dictionary and is not sorted.
            /// </summary>
            internal Propstat[] Propstats
            {
                get
                {
                    return propstats.Values.ToArray();
                }
            }

            internal void AddPropstat(string filePath, Propstat propstat)
            {
                propstats[filePath] = propstat;
            }
            internal void RemovePropstat(string filePath)
            {
                propstats.Remove(filePath);
            }


        }

        /// <summary>
        /// Holds the root propstat plus one entry per virtual folder, each keyed by the real folder
        /// path.
        /// </summary>
        private SubDirectory rootDirectory = new SubDirectory();
        /// <summary>
        /// Virtual folders keyed by the URI form of the lowercased parent-folder name. Folders with
        /// the same name in different base folders share one entry.
        /// </summary>
        private Dictionary<string, SubDirectory> subdirectories = new Dictionary<string, SubDirectory>();

        private object propstatsLock = new object();

        // Added file with propstat. The full path to this file must be absolute path that is with change
        // e.g C:\Photos\img.jpg
        private void AddPropstat(string filePath)
        {
            string fileName = Path.GetFileName(filePath);
            // The virtual folder is only the parent folder's name, lowercased; the rest of the
            // path is dropped.
            string dirName = Directory.GetParent(filePath).Name.ToLower();

            string genName = dirName + "/" + fileName;
            genName = genName.ToLower();

            // Detecting duplicates 
            int count = 1;
            // Finds a free name by inserting a counter. If C:\Photos\img.jpg already holds
            // "photos/img.jpg", then D:\photos\IMG.JPG becomes "photos/1.img.jpg", and a third
            // such file becomes "photos/2.img.jpg".
            while (names.ContainsForward(genName))
            {
                genName = dirName + "/" + count + "." + fileName;
                genName = genName.ToLower();
                count++;
            }
            names.Add(genName, filePath);

            // Converting to uri
            string uri = FileContentHandler.FSPathToUriPath(genName);

            paths.Add(uri, filePath);

            var propstat = FileContentHandler.PropstatForFile(uri, filePath, filePropstatDelegate);
            // The display name keeps the file's real casing and has no counter, even when the URI
            // carries one.
            propstat.AddProp("displayname", fileName);


            SubDirectory subDir = null;
            var subDirPath = FileContentHandler.FSPathToUriPath(dirName);
            // The first file of a folder creates that folder's entry. Its propstat goes into both
            // the root listing and the folder's own listing, so listing a folder returns the
            // folder itself plus its files. Its display name keeps the real casing.
            if (subdirectories.ContainsKey(subDirPath))
                subDir = subdirectories[subDirPath];
            else
            {
                // Creating new 
                subDir = new SubDirectory();
                subdirectories[subDirPath] = subDir;
                string subDirFilePath = Directory.GetParent(filePath).FullName;
                var subPropstat = FileContentHandler.PropstatForFile(subDirPath, subDirFilePath, filePropstatDelegate);
                subPropstat.AddProp("displayname", Directory.GetParent(filePath).Name);

                rootDirectory.AddPropstat(subDirFilePath, subPropstat);
                subDir.AddPropstat(subDirFilePath, subPropstat);
            }


            subDir.AddPropstat(filePath, propstat);
        }

        /// <summary>
        /// Rebuilds the entry under the same name: RemovePropstat, then AddPropstat.
        /// </summary>
        private void ReplacePropstat(string filePath)
        {
            RemovePropstat(filePath);
            AddPropstat(filePath);
        }

        /// <summary>
        /// Drops the file from its folder listing and from both name maps by full path. The folder
        /// entry stays even if it becomes empty.
        /// </summary>
        private void RemovePropstat(string filePath)
        {
            var subDir = GetSubDirectoryForPath(filePath);
            if (subDir != null)
            {
                subDir.RemovePropstat(filePath);
            }

            names.RemoveBackward(filePath);
            paths.RemoveBackward(filePath);
        }

        /// <summary>
        /// Looks up the folder by the URI form of the lowercased parent-folder name; returns null when no folder
        /// entry matches.
        /// </summary>
        private SubDirectory GetSubDirectoryForPath(string filePath)
        {
            string dirName = FileContentHandler.FSPathToUriPath(Directory.GetParent(filePath).Name.ToLower());
            if (subdirectories.ContainsKey(dirName))
                return subdirectories[dirName];
            return null;
        }

        /// <summary>
        /// Rebases filePath from oldDir onto newDir: "C:\Old\a\b.jpg" with "C:\Old" and "D:\New"
        /// gives "D:\New\a\b.jpg". filePath must start with oldDir, or Substring cuts at the wrong
        /// place or throws.
        /// </summary>
        public static string ChangeFilePath(string filePath, string oldDir, string newDir)
        {
            if (!newDir.EndsWith("\\")) newDir += "\\";
            var ret = filePath.Substring(oldDir.Length);
            if (ret.StartsWith("\\")) ret = ret.Substring(1);
            return newDir + ret;
        }
    }
}
