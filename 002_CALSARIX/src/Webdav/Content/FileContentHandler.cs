/*
 * Serves WebDAV GET and PROPFIND requests by routing URI paths of the form /endpoint/name/rest to
 * IDirectoryEntry objects registered under a single-segment name. The directories map works both
 * ways. The name finds the entry for a request, and the entry finds its name when its base URI is
 * built or when the name is cut from a request path. Static helpers build propstats for files and
 * directories and convert between backslash file-system paths and encoded URI paths. MKCOL is
 * refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using log4net;

namespace CALSARIX.Webdav.Content
{
    /// <summary>
    /// ContentHandler for maping file system directories (local and network) to HTTP
    /// </summary>
    public class FileContentHandler : IncomingObjectHandler
    {
        private static ILog logger = LogManager.GetLogger("FileContentHandler");
        private Dictionary<string, string> roots = new Dictionary<string, string>();
        /// <summary>
        /// Name and entry, looked up in either direction; AddDirectory keeps each name to a single
        /// URI segment.
        /// </summary>
        private TwowayMap<string, IDirectoryEntry> directories = new TwowayMap<string, IDirectoryEntry>();

        public string MapUriToFile(Uri uri)
        {
            return MapUriToFile(uri, null);
        }

        /// <summary>
        /// Maps Uri to local or network file path
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="directoryEntry"></param>
        /// <returns></returns>
        internal string MapUriToFile(Uri uri, IDirectoryEntry directoryEntry)
        {
            return MapUriToFile(uri.PathAndQuery, directoryEntry);
        }
        internal string MapUriToFile(string path, IDirectoryEntry directoryEntry)
        {
          return    MapUriToFile(path, directoryEntry, false);
        }


        /// <summary>
        /// Decodes the path and rejects one that is not absolute or contains a /../ segment. It
        /// strips the endpoint unless endpointRemoved is set, then splits off the first segment as
        /// the directory name. Example: /music/rock/a.mp3 gives name music and rest /rock/a.mp3,
        /// which the entry maps to a file; /music gives an empty rest. Any failed step returns
        /// null.
        /// </summary>
        internal string MapUriToFile(string path, IDirectoryEntry directoryEntry, bool endpointRemoved)
        {
            path = HTTPUtils.DecodeUriPath(path);
            if (!path.StartsWith("/")) return null;
            if (path.Contains("/../")) return null;
            if (!endpointRemoved)
            {
                path = RemoveEndpointFromPath(path);
                if (path == null) return null;
            }
            if (path.Length == 0) return null;
            int i = path.IndexOf("/", 1);
            String dirName = null;
            String restOfPath = null;
            if (i < 0)
            {
                dirName = path.Substring(1);
                restOfPath = "";
            }
            else
            {
                dirName = path.Substring(1, i - 1);
                restOfPath = path.Substring(i);
            }
            
            if (!directories.ContainsForward(dirName)) return null;
            IDirectoryEntry dirEntry = directories.GetForward(dirName);
            if (dirEntry == null) return null;
            return dirEntry.MapPathToFile(restOfPath);
        }


        /// <summary>
        /// Same parsing as MapUriToFile, but stops at the entry, so GET and PROPFIND can hand the
        /// rest of the path to it.
        /// </summary>
        private IDirectoryEntry MapUriToDirectoryEntry(string path, bool endpointRemoved)
        {
            path = HTTPUtils.DecodeUriPath(path);
            if (!path.StartsWith("/")) return null;
            if (path.Contains("/../")) return null;
            if (!endpointRemoved)
            {
                path = RemoveEndpointFromPath(path);
                if (path == null) return null;
            }
            if (path.Length == 0) return null;
            int i = path.IndexOf("/", 1);
            String dirName = null;
            if (i < 0)
            {
                dirName = path.Substring(1);
            }
            else
            {
                dirName = path.Substring(1, i - 1);
            }

            if (!directories.ContainsForward(dirName)) return null;
            return directories.GetForward(dirName);
        }


        /// <summary>
        /// Upload targets resolve through the same mapping; a path outside every registered
        /// directory yields null.
        /// </summary>
        public override string GetLocalFileForRequest(UploadRequest uploadRequest)
        {
            return MapUriToFile(uploadRequest.Uri);
        }
        #region Implementation
        /// <summary>
        /// Maps Uri path part to file source
        /// </summary>
        /// <param name="path"></param>
        /// <param name="directory"></param>
        /// <param name="acceptFileDelegate">Filter for file names</param>
        public void AddDirectory(string path, string directory, AcceptFileDelegate acceptFileDelegate)
        {
          
            // Wraps a file-system directory in an FSDirectoryEntry that applies the given file
            // filter.
            AddDirectory(path, new FSDirectoryEntry(acceptFileDelegate, directory));
        }

        /// <summary>
        /// Maps Uri path part to file source
        /// </summary>
        /// <param name="path"></param>
        /// <param name="directory"></param>
        public void AddDirectory(string path, IDirectoryEntry directory)
        {
            // A name with '/' could never match, because lookups take only the first path segment.
            if (path.Contains("/")) throw new ArgumentException("Path contains / char");
            directories.Add(path, directory);
            // Must follow the Add, because GetDirectoryBaseUri looks up the name from the entry.
            directory.BaseUri = GetDirectoryBaseUri(directory);
        }
        public void RemoveDirectory(string path)
        {
            directories.RemoveForward(path);
        }
        

        /// <summary>
        /// Base URIs contain the endpoint, so every registered entry gets a new one.
        /// </summary>
        protected override void EndpointChanged()
        {
             base.EndpointChanged();
            foreach (IDirectoryEntry entry in directories.KeysBackward)
            {
                entry.BaseUri = GetDirectoryBaseUri(entry);
            }
        }

        /// <summary>
        /// Example: endpoint share and name music give /share/music; with no endpoint the result is
        /// /music. The result is then URI-encoded.
        /// </summary>
        private string GetDirectoryBaseUri(IDirectoryEntry directory)
        {
            string endpoint = Endpoint;
            string path = "/";
            if (endpoint != null && endpoint.Length != 0)
            {
                path += endpoint + '/';
            }
            path += directories.GetBackward(directory);
            path = HTTPUtils.EncodeUriPath(path);
            return path;
        }

        /// <summary>
        /// Finds the entry, then passes only the part after endpoint and directory name, e.g.
        /// /a.mp3, or / for the directory itself.
        /// </summary>
        public override void GET(HTTPServerRequest request, HTTPServerResponse response)
        {
            IDirectoryEntry dir = MapUriToDirectoryEntry(request.Uri.PathAndQuery, false);
            if (dir == null)
            {
                logger.Debug("GET: no directory for uri " + request.Uri);
                response.NotFound();
                return;
            }
            string subPath = request.Uri.PathAndQuery;
            subPath = RemoveEndpointAndDirectoryFromPath(subPath, dir);
            dir.GetFile(request, subPath , response);
        }
       

        /// <summary>
        /// Like GET, but wraps the response so the entry can write its listing of propstats to it.
        /// </summary>
        public override void PROPFIND(HTTPServerRequest request, HTTPServerResponse response)
        {
            logger.Debug("PROPFIND: " + request);
            Uri uri = request.Uri;
            IDirectoryEntry dir = MapUriToDirectoryEntry(uri.PathAndQuery, false);
            if (dir == null)
            {
                logger.Debug("PROPFIND: no directory for uri " + uri);
                response.NotFound();
                return;
            }
            string subPath = RemoveEndpointAndDirectoryFromPath(uri.PathAndQuery, dir);
            WebdavServerResponse webdavResponse = new WebdavServerResponse(response);
            dir.ListEntries(request, subPath, webdavResponse);
        }

        /// <summary>
        /// Expects a path starting with /name once the endpoint is removed, and cuts the name plus
        /// its leading slash. Example: /music/a.mp3 gives /a.mp3; /music gives an empty string,
        /// which becomes /.
        /// </summary>
        protected string RemoveEndpointAndDirectoryFromPath(string path, IDirectoryEntry directory)
        {
            path = RemoveEndpointFromPath(path);
            string dirName = directories.GetBackward(directory);
            path = path.Substring(dirName.Length + 1);
            if (path.Equals(""))
            {
                path = "/";
            }
            return path;
        }

        /// <summary>
        /// Generates required properties for file or directory
        /// </summary>
        /// <param name="href"></param>
        /// <param name="file"></param>
        /// <param name="filePropstatDelegate"></param>
        public static Propstat PropstatForFile(string href ,string file, FilePropstatDelegate filePropstatDelegate)
        {
            // Fills a status-200 propstat from the file system: dates in the RFC 1123 form of the
            // r specifier, file name and MIME type. A plain file also gets its length; a directory
            // is marked as a collection.
            Propstat propstat = new Propstat(href);
            FileStream fileStream = null;
            try
            {
                if (!Directory.Exists(file))
                {
                    // check if file really exists. Throws exceptions when unable
                    fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
                }
                // Directory.GetCreationTime dont throw any exception when directory, would not be accessible
                File.GetCreationTime(file);
                
                propstat.AddProp("creationdate", File.GetCreationTimeUtc(file).ToString("r"));
                propstat.AddProp("displayname", Path.GetFileName(file));
                propstat.AddProp("getlastmodified", File.GetLastWriteTimeUtc(file).ToString("r"));
                propstat.AddProp("getcontenttype", MimeTypes.GetFileMime(file));
                if (Directory.Exists(file))
                {
                    propstat.IsCollection = true;
                }
                else
                {
                    propstat.AddProp("getcontentlength", "" + (new FileInfo(file)).Length);
                    propstat.IsCollection = false;
                }
                // The caller's delegate runs last, so it can add to or replace any prop set above.
                if (filePropstatDelegate != null) filePropstatDelegate(file , propstat);
                propstat.StatusLine = "HTTP/1.1 200 OK";
                
            }
            catch (Exception ex)
            {
                // Access and I/O failures become a 403 propstat with empty values, so one
                // unreadable entry does not break a listing. FileNotFoundException derives from
                // IOException, so a missing file is reported as 403 too. Any other exception is
                // rethrown.
                if (ex is SecurityException || (ex is UnauthorizedAccessException ) || ( ex is IOException)) 
                {
                    propstat.AddProp("creationdate","");
                    propstat.AddProp("displayname", "");
                    propstat.AddProp("getcontentlength", "");
                    propstat.AddProp("getlastmodified", "");
                    propstat.AddProp("getcontenttype",MimeTypes.GetFileMime(file));
                    propstat.AddProp("resourcetype", "");
                    propstat.StatusLine = "HTTP/1.1 403 Forbidden";
                }
                else
                {
                    throw ex;
                }
            }
            finally
            {
                // The stream only tested access, and it is closed on every path out.
                if (fileStream != null) fileStream.Close();
            }
            return propstat;
        }

        /// <summary>
        /// Answers 403 for every path, whether or not it maps to a directory.
        /// </summary>
        public override void MKCOL(HTTPServerRequest request, HTTPServerResponse response)
        {
           // Can't create directories to file system
           response.Write(HTTPStatus.FORBIDDEN);
         
        }
       
    
        #endregion

        #region Static methods
       
        public static Propstat PropstatForFile(string href,string name, long length , DateTime creationDate, DateTime lastModified)
        {
            // Builds a file propstat from the given values without touching the file system; the
            // MIME type is derived from the name.
            Propstat propstat = new Propstat(href);
            propstat.AddProp("creationdate" , creationDate.ToString("r"));
            propstat.AddProp("displayname" , name);
            propstat.AddProp("getlastmodified", lastModified.ToString("r"));
            propstat.AddProp("getcontenttype", MimeTypes.GetFileMime(name));
            propstat.AddProp("getcontentlength","" + length);
            propstat.IsCollection = false;
            propstat.StatusLine = "HTTP/1.1 200 OK";
            return propstat;
        }

        public static Propstat PropstatForDirectory(string href, string name, DateTime creationDate, DateTime lastModified)
        {
            // Directory counterpart: no length, a fixed application/octet-stream content type, and
            // marked as a collection.
            Propstat propstat = new Propstat(href);
            propstat.AddProp("creationdate", creationDate.ToString("r"));
            propstat.AddProp("displayname", name);
            propstat.AddProp("getlastmodified", lastModified.ToString("r"));
            propstat.AddProp("getcontenttype","application/octet-stream");
            propstat.IsCollection = true;
            propstat.StatusLine = "HTTP/1.1 200 OK";
            return propstat;
        }

        public static Propstat[] PropstatsForDirectory(string baseUri, string baseDir, string dir, AcceptFileDelegate acceptFileDelegate, FilePropstatDelegate filePropstatDelegate)
        {
            // Returns null when the directory is missing or cannot be enumerated. Otherwise
            // returns the propstats sorted by PropstatComparer, including the directory's own.
            List<Propstat> results = new List<Propstat>();
            if (!PropstatsForDirectory(baseUri, baseDir, dir, acceptFileDelegate, filePropstatDelegate,
                delegate(Propstat propstat)
                {
                    results.Add(propstat);
                })) return null;
            results.Sort(PropstatComparer.Get());
            return results.ToArray();
        }

        
        /// <summary>
        /// Returns false for a missing directory. Otherwise it reports the directory itself first,
        /// then each direct entry without recursing. Files rejected by acceptFileDelegate are
        /// skipped, while directories are always reported.
        /// </summary>
        public static bool PropstatsForDirectory(string baseUri, string baseDir, string dir, AcceptFileDelegate acceptFileDelegate, FilePropstatDelegate filePropstatDelegate, PropstatAddDelegate propstatAddDelegate)
        {
            if (!dir.EndsWith("\\")) dir = dir + "\\";
            if (!Directory.Exists(dir))
            {
                return false;
            }
            string href = baseUri + MapFileToUri(baseDir, dir);
            propstatAddDelegate(PropstatForFile(href, dir, filePropstatDelegate));
            IEnumerable<string> entries = null;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(dir);
            }
             catch (System.Security.SecurityException) {
                entries = new string[0];
            }
            catch (Exception)
            {
                return false;
            }
            foreach (string file in entries)
            {
                // An entry that throws is left out and the rest are still reported.
                try
                {
                    if (!Directory.Exists(file) && acceptFileDelegate != null && !acceptFileDelegate(file)) continue;
                    href = baseUri + MapFileToUri(baseDir, file);
                    propstatAddDelegate(PropstatForFile(href, file, filePropstatDelegate));
                }
                catch (Exception)
                {
                }
            }
            return true;
        }

        /// <summary>
        /// Maps directory <param name="directory"/> to uri path  mapping
        /// /<path><filesystem path></path></param>
        /// </summary>
        /// <param name="directory"> file system directory</param>
        /// <param name="file">File in directory</param>
        public static string MapFileToUri(string directory, string file)
        {
            // Returns null when file does not start with directory. Example: directory C:\share
            // with file C:\share\docs\a.txt gives /docs/a.txt, and with C:\share\docs\ gives
            // /docs. The directory itself gives /. Every result except / is URI-encoded.
            if (!file.StartsWith(directory)) return null;
            if (Path.GetFullPath(directory).Equals(Path.GetFullPath(file))) return "/";
            string result = "/";
            string subFile = file.Substring(directory.Length);
            result += subFile.StartsWith("/") || subFile.StartsWith("\\") ? subFile.Substring(1) : subFile;
            result = result.Replace('\\', '/');
            if (result.EndsWith("/"))
            {
                result = result.Substring(0, result.Length - 1);
            }
            return HTTPUtils.EncodeUriPath(result);
        }

        
        /// <summary>
        /// Changes file system path to uri path
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string FSPathToUriPath(string file)
        {
            // Ensures a leading slash and forward slashes before encoding, e.g. dir\a.txt becomes
            // /dir/a.txt.
            string path = (file.StartsWith("/") || file.StartsWith("\\")) ? file : "/" + file;
            path = path.Replace('\\', '/');
            return HTTPUtils.EncodeUriPath(path);
        }

        /// <summary>
        /// Changes Uri path to file system path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string UriPathToFSPath(string path)
        {
            // Decodes, then turns each / into a backslash; a leading separator is kept.
            path = HTTPUtils.DecodeUriPath(path);
            path = path.Replace('/', '\\');
            return path;
        }
        #endregion
    }
}
