/*
 * Presents the files under one or more base directories, at any depth, as one flat WebDAV
 * collection. Each file gets a unique name in that collection, and three maps tie the pieces
 * together. names links the unique name to the full path, paths links the href built from that
 * name to the full path, and propstats holds each file's propstat by full path. GenerateListing
 * fills the maps; FileSystemWatcher events then keep them in step with the disk. Every read or
 * change of the maps takes propstatsLock, since watcher events arrive on other threads.
 */
using System;
using System.IO;
using System.Collections.Generic;
using log4net;

namespace CALSARIX.Webdav.Content
{
    /// <summary>
    /// IDirectoryEntry using a static view for directory contents.
    /// The directory contents are generated when GenerateListing is called and updated on file system changes.
    /// </summary>
    public class ListDirectoryEntry : IDirectoryEntry
    {
       private static readonly ILog logger = LogManager.GetLogger("ListDirectoryEntry");

        private string[] baseDirectories;
        /// <summary>
        /// Unique name and full file path in both directions; used to find a free name and to free
        /// it again.
        /// </summary>
        private TwowayMap<string,string> names = new TwowayMap<string, string>();
        /// <summary>
        /// Propstat per full file path; its values are what ListEntries writes.
        /// </summary>
        private Dictionary<string,Propstat> propstats = new Dictionary<string, Propstat>();
        /// <summary>
        /// Encoded href and full file path in both directions; MapPathToFile resolves requests
        /// here.
        /// </summary>
        private TwowayMap<string, string> paths = new TwowayMap<string, string>();
        private object propstatsLock = new object();
        private AcceptFileDelegate acceptFileDelegate;
        private FilePropstatDelegate filePropstatDelegate;
        private string baseUri;
        private FileSystemWatcher fileSystemWatcher;
        private bool generating = false;

        public ListDirectoryEntry(params string[] baseDirectories) : this(null, null, baseDirectories)
        {
        }

        public ListDirectoryEntry(AcceptFileDelegate acceptFileDelegate, params string[] baseDirectories) : this(acceptFileDelegate, null, baseDirectories)
        {
        }

        public ListDirectoryEntry(FilePropstatDelegate filePropstatDelegate, params string[] baseDirectories) : this(null, filePropstatDelegate, baseDirectories)
        {
        }

        /// <summary>
        /// Duplicates are rejected before any watcher is created; a missing directory throws when
        /// the loop reaches it. Each watcher includes subdirectories, so changes at any depth reach
        /// the handlers.
        /// </summary>
        public ListDirectoryEntry(AcceptFileDelegate acceptFileDelegate, FilePropstatDelegate filePropstatDelegate, params string[] baseDirectories)
        {
            HashSet<string> set = new HashSet<string>();
            foreach (string dir in baseDirectories)
            {
                if (!set.Add(dir))
                {
                    throw new ArgumentException("Duplicate directory " + dir);
                }
            }
            this.baseDirectories = baseDirectories;
            this.acceptFileDelegate = acceptFileDelegate;
            this.filePropstatDelegate = filePropstatDelegate;

            foreach (string dir in baseDirectories)
            {
                if (!Directory.Exists(dir))
                {
                    throw new DirectoryNotFoundException("Directory is not found " + dir);
                }
                fileSystemWatcher = new FileSystemWatcher(dir);
                fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.Security;
                fileSystemWatcher.EnableRaisingEvents = true;
                fileSystemWatcher.IncludeSubdirectories = true;
                fileSystemWatcher.Renamed += new RenamedEventHandler(fileSystemWatcher_Renamed);
                fileSystemWatcher.Changed += new FileSystemEventHandler(fileSystemWatcher_Changed);
                fileSystemWatcher.Deleted += new FileSystemEventHandler(fileSystemWatcher_Deleted);
                fileSystemWatcher.Created += new FileSystemEventHandler(fileSystemWatcher_Created);
            }
        }

        /// <summary>
        /// Only files are listed, so a path that is an existing directory is ignored. GetFullPath
        /// normalizes the path to match the keys stored by the listing.
        /// </summary>
        private void fileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            string path = Path.GetFullPath(e.FullPath);
            if (Directory.Exists(path)) return;
            logger.Debug("Created: " + path);
            generating = true;
            lock (propstatsLock)
            {
               
                AddPropstat(path);
                generating = false;
            }
        }

        private void fileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            string path = Path.GetFullPath(e.FullPath);
            // A path that no longer exists does not test as a directory, so deleted folders pass
            // here too. The prefix match on path plus separator keeps C:\a from removing files
            // under C:\ab.
            if (Directory.Exists(path)) return;
            logger.Debug("Deleted: " + path);
            generating = true;
            lock (propstatsLock)
            {
                
                RemovePropstat(path);
                // a deleted folder comes as one event: the files listed under it go with it
                foreach (string key in new List<string>(propstats.Keys))
                    if (key.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.Ordinal)) RemovePropstat(key);
                generating = false;
            }
        }

        private void fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Any change rebuilds the file's entry so its size, dates and props are read from disk
            // again.
            string path = Path.GetFullPath(e.FullPath);
            if (Directory.Exists(path)) return;
            logger.Debug("Changed: " + path);
            generating = true;
            lock (propstatsLock)
            {
               
                ReplacePropstat(path);
                generating = false;
            }
        }

        /// <summary>
        /// A renamed directory moves every file listed under it. A renamed file is removed and
        /// added again, which reapplies the filter, so a rename can drop a file from the listing or
        /// bring one in.
        /// </summary>
        private void fileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            
            string oldPath = Path.GetFullPath(e.OldFullPath);
            string path = Path.GetFullPath(e.FullPath);

            logger.Debug("Renamed: " + oldPath + " => " + path);
                          
            if (Directory.Exists(path))
            {
                DirectoryRenamed(oldPath, path);
                return;
            }
            generating = true;
            lock (propstatsLock)
            {
               
                RemovePropstat(oldPath);
                AddPropstat(path);
                generating = false;
            }
        }


        /// <summary>
        /// Rebuilds from scratch: all three maps are cleared, then each base directory is walked in
        /// order. Files found first keep plain names, so that order decides which file gets the
        /// numbered name on a clash.
        /// </summary>
        public void GenerateListing()
        {
            generating = true;

            lock (propstatsLock)
            {
                propstats.Clear();
                names.Clear();
                paths.Clear();
                foreach (string dir in baseDirectories)
                {
                    List(dir);
                }

                generating = false;
            }
        }

        /// <summary>
        /// Recurses into subdirectories and adds each accepted file. A directory that cannot be
        /// enumerated and any entry that throws are skipped silently.
        /// </summary>
        private void List(string dir)
        {
            IEnumerable<string> entries = null;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(dir);
            }
            catch (Exception)
            {
                return;
            }
            foreach (string file in entries)
            {
                try
                {
                    if (!Directory.Exists(file) && !AcceptFile(file)) continue;
                    if (Directory.Exists(file))
                    {
                        List(file);
                        continue;
                    }
                    AddPropstat(file);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// With no filter, every file is accepted.
        /// </summary>
        private bool AcceptFile(string file)
        {
            if (acceptFileDelegate == null) return true;
            return acceptFileDelegate(file);
      }

        public string BaseUri
        {
            set
            {
                baseUri = value;
            }
        }

        /// <summary>
        /// Only the collection root exists, since the listing is flat; any other path gets 404.
        /// Writes a root propstat dated now, then every file's propstat.
        /// </summary>
        public void ListEntries(HTTPServerRequest request, string path, WebdavServerResponse response)
        {
           if (!path.Equals("/"))
            {
                response.NotFound();
                return;
            }
            response.WriteStart();
            response.WritePropstat(FileContentHandler.PropstatForDirectory(baseUri, "root", DateTime.UtcNow, DateTime.UtcNow));
            if (generating)
            {
                lock (propstatsLock)
                {
                    foreach (Propstat propstat in propstats.Values)
                    {
                        response.WritePropstat(baseUri, propstat);
                    }
                }
            }
            else
            {
                // a watcher event may start at any time after the flag was read
                lock (propstatsLock)
                {
                    foreach (Propstat propstat in propstats.Values)
                    {
                        response.WritePropstat(baseUri, propstat);
                    }
                }
            }
            response.WriteEnd();
        }

        /// <summary>
        /// The path is decoded here and re-encoded in MapPathToFile, so the lookup uses the same
        /// href form that AddPropstat stored. Denied access gives 403; an unknown path or a file
        /// that has vanished gives 404.
        /// </summary>
        public void GetFile(HTTPServerRequest request, string path, HTTPServerResponse response)
        {
            string file = MapPathToFile(HTTPUtils.DecodeUriPath(path));
            if (file == null)
            {
                logger.Debug("GetFile: file is not found " + path);
                response.NotFound();
                return;
            }
            try
            {
                response.WriteFile(MimeTypes.GetFileMime(file), file, request.Range);
            }
            catch (System.Security.SecurityException)
            {
                logger.Debug("GetFile: file access is forbidden " + path);
                response.Write(HTTPStatus.FORBIDDEN);
                return;
            }
            catch (UnauthorizedAccessException)
            {
                logger.Debug("GetFile: file access is forbidden " + path);
                response.Write(HTTPStatus.FORBIDDEN);
                return;
            }
            catch (FileNotFoundException)
            {
                logger.Debug("GetFile: file is not found " + path);
                response.NotFound();
                return;
            }
        }


        /// <summary>
        /// Map uri path to file path
        /// </summary>
        /// <param name="path">Uri path of item in directory</param>
        /// <returns>File name or null</returns>
        public string MapPathToFile(string path)
        {
            // Returns null for any path not in the listing, directories included.
            path = HTTPUtils.EncodeUriPath(path);
            lock (propstatsLock)
            {
                if (!paths.ContainsForward(path)) return null;
                return paths.GetForward(path);
            }
        }
      
        /// <summary>
        /// Trailing backslashes keep C:\a from matching files under C:\ab. Keys are gathered first
        /// because the dictionary cannot change during enumeration. All removals come before the
        /// additions, so freed names can be reused. Example: old C:\s\old and new C:\s\new move
        /// C:\s\old\x.txt to C:\s\new\x.txt.
        /// </summary>
        private void DirectoryRenamed(string oldDir , string newDir)
        {
            generating = true;
            lock (propstatsLock)
            {
                if (!oldDir.EndsWith("\\")) oldDir = oldDir + "\\";
                if (!newDir.EndsWith("\\")) newDir = newDir + "\\";
                List<string> removeKeys = new List<string>();
                List<string> addKeys = new List<string>();
                foreach (string key in propstats.Keys)
                {
                    if (!key.StartsWith(oldDir)) continue;
                    string newKey = ChangeFilePath(key, oldDir, newDir);
                    addKeys.Add(newKey);
                    removeKeys.Add(key);
                }
                foreach (string key in removeKeys)
                {
                    RemovePropstat(key);
                }
                foreach (string key in addKeys)
                {
                    AddPropstat(key);
                }
                generating = false;
            }
        }

      

        /// <summary>
        /// Picks the first free name: x.txt, then 1.x.txt, 2.x.txt and so on. The href is built
        /// from that name, while displayname is set back to the real file name. Two x.txt files
        /// therefore show the same display name under hrefs /x.txt and /1.x.txt.
        /// </summary>
        private void AddPropstat (string filePath)
        {
            if (!AcceptFile(filePath)) return;
            string fileName = Path.GetFileName(filePath);
            string name = fileName;
            int i = 1;
            while (names.ContainsForward(name))
            {
                name = i + "." + fileName;
                i++;
            }
            names.Add(name, filePath);
            string href = FileContentHandler.FSPathToUriPath(name);
            paths.Add(href, filePath);
            Propstat propstat = FileContentHandler.PropstatForFile(href, filePath, filePropstatDelegate);
            propstat.AddProp("displayname", fileName);
            propstats[filePath] = propstat;
            
       }

        /// <summary>
        /// The file can come back under another name, and so another href, if a lower name was
        /// freed after it was added.
        /// </summary>
        private void ReplacePropstat(string filePath)
        {
            RemovePropstat(filePath);
            AddPropstat(filePath);
        }

        /// <summary>
        /// Removes the file from all three maps together, so none keeps a stale link.
        /// </summary>
        private void RemovePropstat(string filePath)
        {
             propstats.Remove(filePath);
             names.RemoveBackward(filePath);
             paths.RemoveBackward(filePath);
         }

        /// <summary>
        /// Chages path <param name="filePath"/>  : <param name="oldDir"/> -> <param name="newDir"/>
        /// </summary>
        /// <param name="filePath">full path of file</param>
        /// <param name="oldDir">old path prefix part</param>
        /// <param name="newDir">new path prefix part</param>
        /// <returns></returns>
        public static string ChangeFilePath(string filePath, string oldDir, string newDir)
        {
            // Cuts oldDir and one leading backslash from filePath and appends the rest to newDir;
            // filePath must start with oldDir.
            if (!newDir.EndsWith("\\")) newDir = newDir + "\\";
            string relativePath = filePath.Substring(oldDir.Length);
            if (relativePath.StartsWith("\\")) relativePath = relativePath.Substring(1);
            return newDir + relativePath;
        }
    }

    

    

    
}
