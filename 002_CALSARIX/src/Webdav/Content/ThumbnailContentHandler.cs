/*
 * Serves thumbnails of image and video files over the WebDAV HTTP server. A GET maps the request
 * path to a media file. If that file's thumbnail exists and is current, it is sent as JPEG.
 * Otherwise generation is queued on the ThumbnailManager and the request gets a 202 reply, so the
 * client can ask again. Upload operations are refused or ignored, and Start and Stop drive the
 * manager's background generator.
 */
using log4net;
using System;
using System.IO;
using System.Windows.Threading;

namespace CALSARIX.Webdav.Content
{
    public class ThumbnailContentHandler : WebdavContentHandler
    {
        private const String MIME_THUMBNAIL = "image/jpeg";
        private static readonly ILog logger = LogManager.GetLogger(typeof(ThumbnailContentHandler).Name);

        private ThumbnailManager thumbnailManager;
        private FileContentHandler fileContentHandler;

        public ThumbnailContentHandler(FileContentHandler fileContentHandler, IThumbnailAccessor thumbnailAccessor)
            : this(fileContentHandler, new ThumbnailManager(thumbnailAccessor)) 
        {
            this.fileContentHandler = fileContentHandler;
        }

        public ThumbnailContentHandler(FileContentHandler fileContentHandler, ThumbnailManager thumbnailManager)
        {
            this.fileContentHandler = fileContentHandler;
            this.thumbnailManager = thumbnailManager;
        }

        public override void GET(HTTPServerRequest request, HTTPServerResponse response)
        {
            Uri uri = request.Uri;
            String file = GetMediaFileForUri(uri);
            logger.Debug("GET: " + uri + " " + file);
            // Unmappable paths and non-media files both get a 404, so a client cannot tell them
            // apart.
            if (file == null)
            {
                logger.Debug("GET: no media file for: " + uri);
                response.NotFound();
                return;
            }
            if (!MimeTypes.IsImageFile(file) && !MimeTypes.IsVideoFile(file))
            {
                logger.Debug("GET: file is not a media file: " + uri);
                response.NotFound();
                return;
            }
            // Either case queues a rebuild. The manager does not queue a file twice while it is
            // still waiting.
            if (!thumbnailManager.HasThumbnail(file) || !thumbnailManager.IsThumbnailRelevant(file))
            {
                logger.Debug("GET: file has no thumbnail or thumbnail outdated: " + uri);
                thumbnailManager.GenerateThumbnail(file);
                // The body is the text "accepted" although the declared type is image/jpeg, so
                // this response carries no image.
                response.Write(HTTPStatus.ACCEPTED, MIME_THUMBNAIL, "accepted");
                return;
            }

            try
            {
                String thumbnail = thumbnailManager.GetThumbnail(file);
                logger.Debug("GET: sending thumbnail " + thumbnail);
                response.WriteFile(MIME_THUMBNAIL, thumbnail);
            }
            catch (FileNotFoundException e)
            {
                // The thumbnail can vanish between the checks above and this read, and that case
                // becomes a 500. Other exceptions are not caught here.
                response.Write(HTTPStatus.INTERNAL_ERROR);
            }
        }

        private String GetMediaFileForUri(Uri uri)
        {
            String requestedPath = uri.PathAndQuery;
            String mediaPath = RemoveEndpointFromPath(requestedPath);
            // A null here means the path could not be turned into a media path, and GET then
            // answers 404.
            if (mediaPath == null)
            {
                logger.Debug("GetMediaFileForUri: invalid uri " + uri);
                return null;
            }
            return fileContentHandler.MapUriToFile(mediaPath, null, true);
        }

        #region not supported operations

        public override HTTPStatus AcceptFile(UploadRequest uploadRequest)
        {
            // Thumbnails are read-only: uploads are refused with 403, and the other upload
            // callbacks below do nothing.
            return HTTPStatus.FORBIDDEN;
        }

        public override FileStream StoreFile(UploadRequest uploadRequest)
        {
            return null;
        }

        public override void CloseFile(UploadRequest uploadRequest, FileStream fileSt)
        {
        }

        public override long GetUploadedSize(UploadRequest uploadRequest)
        {
            return 0;
        }

        public override void FileReceived(UploadRequest uploadRequest)
        {
        }

        public override void RequestError(UploadRequest uploadRequest, Exception e)
        {
        }

        public override void RequestProgress(UploadRequest uploadRequest, long delta, long count)
        {
        }

        #endregion

        public override void Start()
        {
            thumbnailManager.Start();
        }

        public override void Stop()
        {
            thumbnailManager.Stop();
        }

        /// <summary>
        /// These pass straight through to the manager, which in turn asks the accessor.
        /// </summary>
        public string GetThumbnail(string file)
        {
            return thumbnailManager.GetThumbnail(file);
        }

        public bool IsThumbnailRelevant(String file)
        {
            return thumbnailManager.IsThumbnailRelevant(file);
        }
        public bool HasThumbnail(string file)
        {
            return thumbnailManager.HasThumbnail(file);
        }

        public void GenerateThumbnail(string file)
        {
            // This only queues the work and returns before the thumbnail exists.
            thumbnailManager.GenerateThumbnail(file);
        }
    }
}
