/*
 * Presents a remote WebDAV collection under BaseUri as an IFileSystem. Ls sends a depth-1 PROPFIND
 * and turns the returned propstats into FileItems, and GetFile downloads one resource with a GET
 * into a local file. SetService has to run before either of them, because every client takes its
 * request and socket filters from the LocalPeer and Service that it stores. Each request registers
 * its client in getFileClients or lsClients under its path, so CancelGetFile and CancelLs can
 * close that connection from outside. The entry is removed in a finally block when the request
 * ends.
 */
using CALSARIX.Security;
using CALSARIX.Webdav;
using System;
using System.Collections.Generic;
using System.IO;

namespace CALSARIX.FileSystem
{
    public class WebdavFileSystem : IFileSystem
    {
        private string baseUri;
        private LocalPeer localPeer;
        private Service service;

        /// <summary>
        /// Download clients are keyed by relative URI and listing clients by directory path. Each
        /// entry exists only while its request runs.
        /// </summary>
        private Dictionary<string, HTTPClient> getFileClients =
            new Dictionary<string, HTTPClient>();

        private Dictionary<string, WebdavClient> lsClients =
            new Dictionary<string, WebdavClient>();

        public WebdavFileSystem(string baseUri)
        {
            BaseUri = baseUri;
        }

        public ISocketFilter SocketFilter { get; set; }

        public string BaseUri
        {
            get { return baseUri; }
            set
            {
                logger.Debug("BaseUri: " + baseUri);
                if (value.EndsWith("/")) value = value.Substring(0, value.Length - 1);
                new Uri(value);
                baseUri = value;
            }
        }

        /// <summary>
        /// The socket filter depends on whether the service asks for encrypted traffic. The peer
        /// and service stored here are used by every client created later.
        /// </summary>
        public void SetService(LocalPeer localPeer, Service service)
        {
            SocketFilter = localPeer.GetClientServiceSocketFilter(service,
                service.EncryptTraffic);
            this.localPeer = localPeer;
            this.service = service;
        }

        public FileItem[] Ls(string dir)
        {
            if (!dir.StartsWith("/"))
            {
                logger.Warn("Ls: invalid dir " + dir);
                throw new ArgumentException("invalid dir " + dir);
            }

            WebdavClient webdavClient = CreateWebdavClient();
            lsClients[dir] = webdavClient;

            var uri = baseUri + dir;
            try
            {
                logger.Debug("Ls: " + uri);
                // Depth 1 returns the collection itself plus its immediate members, which is why
                // FileitemsFromPropstats drops the directory's own entry.
                WebdavProperties webdavProperties = webdavClient.PROPFIND(uri, 1);
                var properties = webdavProperties.GetPropstats();
                return FileitemsFromPropstats(uri, properties);
            }
            catch (WebdavException e)
            {
                logger.Error("Ls: caught exception. uri: " + uri, e);
                // Only the message of the WebDAV error is carried into the IOException that
                // callers see.
                throw new IOException(e.Message);
            }
            finally
            {
                lsClients.Remove(dir);
            }
        }

        public void Mkdir(string path)
        {
        }

        public string GetFile(FileItem fileItem, string outFile,
            HTTPProgressDelegate progressListener)
        {
            return GetFile(fileItem.RelativeUri, outFile, progressListener);
        }

        public string GetFile(string relativeUri, string outFile,
            HTTPProgressDelegate progressListener)
        {
            var uri = GetFileItemUri(relativeUri);
            var httpClient = CreateHTTPClient(uri);
            try
            {
                // The client is registered before the GET, so CancelGetFile can reach its
                // connection while the response is still being read or written to disk.
                getFileClients[relativeUri] = httpClient;
                httpClient.SocketFilter = SocketFilter;
                using (HTTPResponse response = httpClient.GET())
                {
                    // A 202 Accepted answer writes no file and returns null instead of a path. Any
                    // other status except 200 throws.
                    if (response.Status == HTTPStatus.ACCEPTED)
                    {
                        return null;
                    }
                    else if (response.Status != HTTPStatus.OK)
                    {
                        throw new IOException("GET failed with status " + response.Status);
                    }
                    response.WriteToFile(outFile, progressListener);
                    // LastModified is read as a UTC Windows file time and copied to the downloaded
                    // file's last write time when the response carries one.
                    if (response.LastModified != null)
                    {
                        var outFileInfo = new FileInfo(outFile);
                        outFileInfo.LastWriteTimeUtc =
                            DateTime.FromFileTimeUtc(response.LastModified.Value);
                    }
                    return outFile;
                }
            }
            finally
            {
                getFileClients.Remove(relativeUri);
            }
        }

        public FileItem[] Search(string path, string query)
        {
            return null;
        }


        /// <summary>
        /// The service is closed only if SetService was called. A failure in CloseService is logged
        /// and not rethrown.
        /// </summary>
        public void Close()
        {
            if (service != null)
            {
                try
                {
                    localPeer.CloseService(service);
                }
                catch (Exception e)
                {
                    logger.Warn("Close: exception in CloseService", e);
                }
            }
        }

        /// <summary>
        /// Closes the connection of a GetFile running for the same relative URI. It does nothing
        /// when none is running and ignores errors from closing.
        /// </summary>
        public void CancelGetFile(string relativeUri)
        {
            logger.Debug("CancelGetFile: " + relativeUri);
            if (getFileClients.ContainsKey(relativeUri))
            {
                try
                {
                    getFileClients[relativeUri].CloseConnection();
                }
                catch (Exception)
                {
                }
            }
        }

        public void CancelLs(string dir)
        {
            logger.Debug("CancelLs: " + dir);
            if (lsClients.ContainsKey(dir))
            {
                try
                {
                    lsClients[dir].CloseConnection();
                }
                catch (Exception)
                {
                }
            }
        }

        private HTTPClient CreateHTTPClient(string uri)
        {
            return new HTTPClient(uri)
            {
                RequestFilter = localPeer.GetHTTPRequestFilter(service),
                SocketFilter = SocketFilter
            };
        }

        private WebdavClient CreateWebdavClient()
        {
            return new WebdavClient
            {
                Retransmit = true,
                RequestFilter = localPeer.GetHTTPRequestFilter(service),
                SocketFilter = SocketFilter,
            };
        }

        private FileItem[] FileitemsFromPropstats(string dirUri, Propstat[] propstats)
        {
            // A single propstat is taken to be the directory itself, which gives an empty listing
            // without further checks.
            if (propstats.Length == 1) return new FileItem[0];
            var result = new List<FileItem>();
            string dirRelativeUri = HTTPUtils.GetUriPath(dirUri);
            if (!dirRelativeUri.EndsWith("/")) dirRelativeUri += "/";
            foreach (var propstat in propstats)
            {
                try
                {
                    string relativeUri = null;
                    string href = propstat.Href;
                    if (href.StartsWith(baseUri))
                    {
                        relativeUri = href.Substring(baseUri.Length);
                    }
                    else if (href.StartsWith("/"))
                    {
                        relativeUri = href;
                    }
                    else
                    {
                        logger.Warn("FileitemsFromPropstats: invalid href " + propstat);
                        throw new WebdavException("invalid href " + propstat);
                    }
                    // The directory's own entry is skipped with or without a trailing slash: for
                    // dirRelativeUri "/docs/", both "/docs/" and "/docs" are dropped.
                    if (relativeUri.Equals(dirRelativeUri)) continue;
                    if (!relativeUri.EndsWith("/")
                        && (relativeUri + "/").Equals(dirRelativeUri)) continue;

                    // Members the server could not describe are left out instead of failing the
                    // listing.
                    if (propstat.Status != HTTPStatus.OK)
                    {
                        logger.Debug(
                            "FileitemsFromPropstats: propstat status is not OK, skipping. href " + href);
                        continue;
                    }

                    string resourcetype = propstat.GetProp("resourcetype");
                    string displayname = propstat.GetProp("displayname");
                    string lastModified = propstat.GetProp("getlastmodified");
                    string contentLength = propstat.GetProp("getcontentlength");
                    string contentType = propstat.GetProp("getcontenttype");

                    // resourcetype and getlastmodified are required. A missing display name falls
                    // back to the relative URI, a missing length to 0 and a missing type to
                    // application/octet-stream.
                    if (resourcetype == null)
                    {
                        throw new WebdavException("Missing resourcetype");
                    }
                    if (displayname == null) displayname = relativeUri;
                    if (contentLength == null) contentLength = "0";
                    if (contentType == null) contentType = "application/octet-stream";
                    if (lastModified == null) throw new WebdavException("Missing getlastmodified");
                    // Non-standard properties are gathered by name, and extendedProps stays null
                    // for a member that has none.
                    Dictionary<string, string> extendedProps = null;
                    foreach (var propName in propstat.PropNames)
                    {
                        if (!WebdavProperties.IsStandardPropertyName(propName))
                        {
                            if (extendedProps == null)
                            {
                                extendedProps = new Dictionary<string, string>();
                            }
                            extendedProps[propName] = propstat.GetProp(propName);
                        }
                    }
                    var fileitem = new FileItem(
                            WebdavProperties.IsCollection(resourcetype),
                            displayname,
                            relativeUri,
                            contentType,
                            HTTPUtils.ParseDate(lastModified),
                            Convert.ToInt64(contentLength),
                            extendedProps
                            );
                    result.Add(fileitem);
                }
                catch (Exception e)
                {
                    logger.Error("FileitemsFromPropstats: caught exception for propstat " +
                        propstat, e);
                    // Any failure for one member, including a non-numeric content length, is
                    // rewrapped as a WebdavException and ends the whole listing; Ls then turns it
                    // into an IOException.
                    throw new WebdavException(e.Message);
                }
            }
            return result.ToArray();
        }

        private string GetFileItemUri(string relativeUri)
        {
            return baseUri + relativeUri;
        }

        private static readonly log4net.ILog logger =
            log4net.LogManager.GetLogger("WebdavFileSystem");

    }
}
