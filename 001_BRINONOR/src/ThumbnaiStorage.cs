/*
 * Serves as the app-wide thumbnail manager and supplies fixed icons for files, folders and media
 * types. Init creates the single instance, wired to a VideoThumbnailAccessor that writes into a
 * BRINONOR folder under the temp path. Get returns null until Init has run. GetFileThumbnailImage
 * uses a stored thumbnail when the base manager reports one, and otherwise falls back to an icon
 * chosen by MIME type.
 */
using System;
using System.IO;

using CALSARIX.Webdav.Content;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using CALSARIX.Webdav;

namespace BRINONOR
{
    class ThumbnaiStorage : ThumbnailManager
    {
        private static ThumbnaiStorage instance;

        internal static readonly String THUMBNAIL_DIR = Path.GetTempPath() + "\\BRINONOR";

        /// <summary>
        /// These images are created once, when the class is first used, and the same objects are
        /// returned to every caller.
        /// </summary>
        private static BitmapImage directoryThumbnailSmall = new BitmapImage(new Uri(@"pack://application:,,,/BRINONOR;component/Graphics/Folder 50x50.png"));
        private static BitmapImage directoryThumbnail = new BitmapImage(new Uri(@"pack://application:,,,/BRINONOR;component/Graphics/Folder.png"));
        private static BitmapImage fileThumbnail = new BitmapImage(new Uri(@"pack://application:,,,/BRINONOR;component/Graphics/File.png"));

        private static BitmapImage musicFileThumbnail = new BitmapImage(new Uri(@"pack://application:,,,/BRINONOR;component/Graphics/MusicFile.png"));
        private static BitmapImage photoFileThumbnail = new BitmapImage(new Uri(@"pack://application:,,,/BRINONOR;component/Graphics/PhotoFile.png"));
        private static BitmapImage videoFileThumbnail = new BitmapImage(new Uri(@"pack://application:,,,/BRINONOR;component/Graphics/VideoFile.png"));

        private ThumbnaiStorage()
            : base(new VideoThumbnailAccessor(THUMBNAIL_DIR))
        {
        }

        internal static ImageSource GetFileImage()
        {
            return fileThumbnail;
        }

        internal static ImageSource GetDirectoryImage()
        {
            return directoryThumbnail;
        }

        internal static ImageSource GetDirectorySmallImage()
        {
            return directoryThumbnailSmall;
        }

        /// <summary>
        /// The checks run in order: audio, then image, then video. Any other MIME type gets the
        /// generic file icon.
        /// </summary>
        internal static ImageSource GetThumbnailImageForMime(String mimeType)
        {
            if (MimeTypes.IsAudioMime(mimeType))
            {
                return musicFileThumbnail;
            }
            if (MimeTypes.IsImageMime(mimeType))
            {
                return photoFileThumbnail;
            }
            if (MimeTypes.IsVideoMime(mimeType))
            {
                return videoFileThumbnail;
            }
            return fileThumbnail;
        }

        internal ImageSource GetFileThumbnailImage(String file, String mimeType)
        {
            // HasThumbnail and GetThumbnail come from the base manager. GetThumbnail gives the
            // path of the stored image, which is loaded here as a new BitmapImage on each call.
            if (!(HasThumbnail(file)))
            {
                return ThumbnaiStorage.GetThumbnailImageForMime(mimeType);
            }

            return new System.Windows.Media.Imaging.BitmapImage(new System.Uri(GetThumbnail(file)));
        }

        internal static void Init()
        {
            // Repeated calls keep the first instance.
            if (instance == null)
            {
                instance = new ThumbnaiStorage();
            }
        }

        internal static ThumbnaiStorage Get()
        {
            return instance;
        }
    }
}
