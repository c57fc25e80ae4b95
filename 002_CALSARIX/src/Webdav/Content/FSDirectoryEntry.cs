/*
 * Serves one or more local base directories as a single WebDAV tree. ListEntries finds each base
 * directory that contains the requested subdirectory and writes propstats built by
 * FileContentHandler. When several directories are merged, entries for the same directory collapse
 * into one, and files with the same href get "1.", "2." and so on put in front of the file name.
 * MapPathToFile reverses that renaming: it reads the leading number from a requested name and
 * picks the base directory at that position among those holding the file, and GetFile serves the
 * result. IsInsideDirectory keeps each mapped path under its base directory, and the optional
 * accept delegate can veto a file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CALSARIX.Webdav.Content
{
    public class FSDirectoryEntry : IDirectoryEntry
    {
        private AcceptFileDelegate acceptFileDelegate;
        private FilePropstatDelegate filePropstatDelegate;
        private string baseUri;

        public FSDirectoryEntry(params string[] baseDirectories) :
            this(null, null, baseDirectories)
        {
        }

        public FSDirectoryEntry(AcceptFileDelegate acceptFileDelegate, params string[] baseDirectories) :
            this(acceptFileDelegate, null, baseDirectories)
        {
        }

        public FSDirectoryEntry(FilePropstatDelegate filePropstatDelegate, params string[] baseDirectories) :
            this(null, filePropstatDelegate, baseDirectories)
        {
        }

        /// <summary>
        /// Each base directory must exist when the entry is built, or DirectoryNotFoundException is
        /// thrown. Their order sets the order of merged listings and of the number suffixes.
        /// </summary>
        public FSDirectoryEntry(AcceptFileDelegate acceptFileDelegate, FilePropstatDelegate filePropstatDelegate, params string[] baseDirectories)
        {
            foreach (string baseDirectory in baseDirectories)
            {
                if (!Directory.Exists(baseDirectory))
                {
                    throw new DirectoryNotFoundException("Directory is not found " + baseDirectory);
                }
            }
            this.BaseDirectories = baseDirectories;
            this.acceptFileDelegate = acceptFileDelegate;
            this.filePropstatDelegate = filePropstatDelegate;
        }

        public string[] BaseDirectories { get; private set; }

        /// <summary>
        /// The value is passed as given to FileContentHandler for each listed directory, and it
        /// stays null if never set.
        /// </summary>
        public string BaseUri
        {
            set
            {
                this.baseUri = value;
            }
        }

        public void ListEntries(HTTPServerRequest request, string path, WebdavServerResponse response)
        {
            // An unknown path, or one that is a directory under no base, answers 404 before any
            // body is started.
            var directories = MapPathToDirectories(path);
            if (directories == null)
            {
                logger.Debug("ListEntries: mapUriToFile returned null " + path);
                response.NotFound();
                return;
            }
            logger.Debug("ListEntries: " + path + " => " + directories);

            List<Propstat> propstats = null;

            response.WriteStart();
            foreach (string directory in directories)
            {
                FileContentHandler.PropstatsForDirectory(baseUri, BaseDirectoryForDirectory(directory),
                    directory, acceptFileDelegate, filePropstatDelegate,
                    propstat =>
                    {
                        // With one directory, propstats stream straight to the response. With
                        // several, they are buffered so that duplicates can be resolved before
                        // writing.
                        if (directories.Length == 1)
                        {
                            response.WritePropstat(propstat);
                        }
                        else
                        {
                            if (propstats == null)
                            {
                                propstats = new List<Propstat>();
                            }
                            propstats.Add(propstat);
                        }
                    });
            }
            // propstats is still null when the merged directories produced nothing, and then only
            // the end of the response is written.
            if (directories.Length > 1 && propstats != null)
            {
                AddSuffixesToDuplicates(propstats);
                foreach (var propstat in propstats)
                {
                    response.WritePropstat(propstat);
                }
            }
            response.WriteEnd();
        }

        public void GetFile(HTTPServerRequest request, string path,
            HTTPServerResponse response)
        {
            string file = MapPathToFile(path);
            if (file == null)
            {
                logger.Debug("GetFile: no file for uri " + request.Uri);
                response.NotFound();
                return;
            }
            // A directory, a missing file and an unreadable file all answer 404, as does a file
            // that vanishes before WriteFile opens it.
            if (Directory.Exists(file))
            {
                response.NotFound();
                return;
            }
            if (!File.Exists(file))
            {
                logger.Debug("GetFile: file is not found " + request.Uri + " " + file);
                response.NotFound();
                return;
            }
            if (!Utils.CanReadFile(file))
            {
                logger.Debug("GetFile: file is not readable " + request.Uri + " " + file);
                response.NotFound();
                return;
            }
            try
            {
                // The request's Range is passed on so that WriteFile can serve a partial request.
                response.WriteFile(MimeTypes.GetFileMime(file), file, request.Range);
            }
            catch (FileNotFoundException)
            {
                logger.Debug("GetFile: file is not found " + request.Uri + " " + file);
                response.NotFound();
            }
        }

        public string MapPathToFile(string path)
        {
            if (BaseDirectories.Length == 0) return null;
            int numberSuffix = NumberSuffixFromPath(path);
            foreach (string baseDirectory in BaseDirectories)
            {
                // a file there under the whole name, such as 2023.log, carries no duplicate number
                if (numberSuffix != -1 && File.Exists(baseDirectory.TrimEnd('\\') + FileContentHandler.UriPathToFSPath(path))) numberSuffix = -1;
            }
            var matchingBaseDirectories = new List<string>();
            // For "/docs/2.a.txt" the suffix is 2, and commonSubPath comes from "/docs/a.txt". A
            // leading backslash is removed so that the path can follow a base directory that ends
            // in one.
            string commonSubPath = FileContentHandler.UriPathToFSPath(numberSuffix != -1 ? PathWithoutNumberSuffix(path) : path);
            if (commonSubPath.StartsWith("\\"))
            {
                commonSubPath = commonSubPath.Substring(1);
            }
            foreach (string baseDirectory in BaseDirectories)
            {
                string baseDir = baseDirectory;
                if (!baseDir.EndsWith("\\")) baseDir += "\\";
                string fullPath = baseDir + commonSubPath;
                // A base matches only when the path names an existing file, not a directory,
                // inside it. Matches keep the order of BaseDirectories.
                if (path.Length != 0 && !Directory.Exists(fullPath) && File.Exists(fullPath) && IsInsideDirectory(baseDir, fullPath))
                {
                    matchingBaseDirectories.Add(baseDir);
                }
            }
            // With no match, the path is resolved against the first base directory, using the
            // number-stripped path if a number was read. GetFile's own existence checks then
            // decide the answer.
            if (matchingBaseDirectories.Count == 0)
            {
                string baseDir = BaseDirectories[0];
                if (!baseDir.EndsWith("\\")) baseDir += "\\";
                string fullPath = baseDir + commonSubPath;
                if (!IsInsideDirectory(baseDir, fullPath) || (acceptFileDelegate != null && !acceptFileDelegate(fullPath)))
                {
                    return null;
                }
                return fullPath;

            }
            // Suffix 2 picks the second matching base, which is the numbering
            // AddSuffixesToDuplicates gives when two bases hold the file. A value of 0 or one past
            // the last match maps to nothing.
            if (numberSuffix != -1)
            {
                if (numberSuffix < 1 || numberSuffix > matchingBaseDirectories.Count)
                {
                    return null;
                }
                var result = matchingBaseDirectories[numberSuffix - 1] + commonSubPath;
                if (acceptFileDelegate != null && !acceptFileDelegate(result))
                {
                    return null;
                }
                return result;
            }
            {
                var result = matchingBaseDirectories[0] + commonSubPath;
                if (acceptFileDelegate != null && !acceptFileDelegate(result))
                {
                    return null;
                }
                return result;
            }
        }

        /// <summary>
        /// The root "/" maps to all base directories without checks. Any other path maps to each
        /// base that holds it as a directory inside that base, or to null when none does.
        /// </summary>
        private string[] MapPathToDirectories(string path)
        {
            if (path.Equals("/"))
            {
                return BaseDirectories;
            }

            var result = new List<string>();
            foreach (string baseDirectory in BaseDirectories)
            {
                var baseDir = baseDirectory;
                if (!baseDir.EndsWith("\\")) baseDir += "\\";
                var commonSubPath = FileContentHandler.UriPathToFSPath(path);
                if (commonSubPath.EndsWith("\\"))
                {
                    commonSubPath = commonSubPath.Substring(1);
                }
                var fullPath = baseDir + commonSubPath;
                if (Directory.Exists(fullPath) && IsInsideDirectory(baseDir, fullPath))
                {
                    result.Add(fullPath);
                }
            }
            if (result.Count == 0) return null;
            return result.ToArray();
        }

        /// <summary>
        /// Appending a backslash to both sides keeps the prefix test on folder boundaries, so
        /// "C:\data2\x\" does not count as under "C:\data\". The test is case-sensitive and returns
        /// null when no base matches.
        /// </summary>
        private string BaseDirectoryForDirectory(string directory)
        {
            if (!directory.EndsWith("\\"))
            {
                directory += "\\";
            }
            foreach (var baseDirectory in BaseDirectories)
            {
                var baseDir = baseDirectory;
                if (!baseDir.EndsWith("\\")) baseDir += "\\";
                if (directory.StartsWith(baseDir))
                {
                    return baseDir;
                }
            }
            return null;
        }

        // The path must stay under the base directory, so a name such as ..\ that climbs out of it
        // maps to nothing. Any path that GetFullPath rejects counts as outside.
        private static bool IsInsideDirectory(string directory, string file)
        {
            try
            {
                // Adding the separator after trimming stops "C:\database" from passing as inside
                // "C:\data". The comparison ignores case.
                string basePath = Path.GetFullPath(directory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return Path.GetFullPath(file).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves equal hrefs in a merged listing. Renaming and removal run only after the scan,
        /// so every comparison sees the original hrefs and the list is not changed during the
        /// foreach. With two files "/docs/a.txt", the first becomes "/docs/1.a.txt" and the second
        /// "/docs/2.a.txt", with the number placed right after the last slash.
        /// </summary>
        private static void AddSuffixesToDuplicates(List<Propstat> propstats)
        {
            var propstatIndex = new Dictionary<string, int>();
            var propstatDuplicateIndex = new Dictionary<Propstat, int>();
            var removePropstats = new List<Propstat>();
            foreach (var propstat in propstats)
            {
                // the roots, baseUri + "/"
                if (propstat.Href.EndsWith("/")) continue;
                foreach (var duplicatePropstat in propstats)
                {
                    if (propstat == duplicatePropstat) continue;
                    if (propstat.Href.Equals(duplicatePropstat.Href))
                    {
                        if (propstat.IsCollection)
                        {
                            // the first of the same directories stays, the others go
                            if (!removePropstats.Contains(propstat)) removePropstats.Add(duplicatePropstat);
                            continue;
                        }
                        int index;
                        if (propstatIndex.ContainsKey(propstat.Href))
                        {
                            index = propstatIndex[propstat.Href];
                            index++;
                        }
                        else
                        {
                            index = 1;
                        }
                        propstatIndex[propstat.Href] = index;
                        propstatDuplicateIndex[propstat] = index;
                    }
                }
            }
            foreach (var duplicate in propstatDuplicateIndex.Keys)
            {
                var index = propstatDuplicateIndex[duplicate];
                duplicate.Href = duplicate.Href.Insert(duplicate.Href.LastIndexOf('/') + 1, index + ".");
            }
            foreach (var propstat in removePropstats)
            {
                propstats.Remove(propstat);
            }
        }

        /// <summary>
        /// Reads the number between the last slash and the first dot after it: "/docs/2.a.txt"
        /// gives 2. "/docs/a.txt", "/docs/readme", a value beyond Int32 and a path not starting
        /// with "/" all give -1.
        /// </summary>
        public static int NumberSuffixFromPath(string path)
        {
            if (!path.StartsWith("/")) return -1;
            int lastSep = path.LastIndexOf('/');
            if (lastSep < 0) lastSep = 0;
            int separatorPos = path.IndexOf('.', lastSep);
            if (separatorPos < 0) return -1;
            string pathBefore = path.Substring(lastSep + 1, separatorPos - lastSep - 1);
            try
            {
                return Convert.ToInt32(pathBefore);
            }
            catch (FormatException)
            {
                return -1;
            }
            catch (OverflowException)
            {
                return -1;
            }
        }

        /// <summary>
        /// Removes that number and its dot, so "/docs/2.a.txt" becomes "/docs/a.txt". A path
        /// without such a number comes back unchanged. A path without a leading slash gives null,
        /// which MapPathToFile never passes here because reading a suffix needs that slash.
        /// </summary>
        public static string PathWithoutNumberSuffix(string path)
        {
            if (!path.StartsWith("/")) return null;
            int lastSep = path.LastIndexOf('/');
            if (lastSep < 0) lastSep = 0;
            int separatorPos = path.IndexOf('.', lastSep);
            if (separatorPos < 0)
            {
                return path;
            }
            string pathBefore = path.Substring(lastSep + 1, separatorPos - lastSep - 1);
            try
            {
                // make sure it's a number, discard value
                Convert.ToInt32(pathBefore);
                return path.Substring(0, lastSep + 1) + path.Substring(separatorPos + 1);
            }
            catch (FormatException)
            {
                return path;
            }
            catch (OverflowException)
            {
                return path;
            }
        }

        private static readonly log4net.ILog logger =
            log4net.LogManager.GetLogger("FSDirectoryEntry");
    }
}
