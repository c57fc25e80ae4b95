/*
 * Maps a file path's extension to a mime type through a fixed table, falling back to
 * HTTPClient.DEFAULT_MIME_TYPE for unknown extensions. It also classifies paths or mime strings as
 * image, video or audio by the type's prefix. The file checks go through GetFileMime, so an
 * unlisted extension counts as image or video only if the default type itself has that prefix.
 */
using System.Collections.Generic;
using System.IO;

namespace CALSARIX.Webdav
{
    /// <summary>
    /// Mime types of files by their extension.
    /// </summary>
    public static class MimeTypes
    {
        /// <summary>
        /// Keys are lower case with a leading dot, to match the lowered output of
        /// Path.GetExtension.
        /// </summary>
        private static readonly Dictionary<string, string> mimes = new Dictionary<string, string>
        {
            { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" }, { ".gif", "image/gif" },
            { ".bmp", "image/bmp" }, { ".tif", "image/tiff" }, { ".tiff", "image/tiff" },
            { ".mp4", "video/mp4" }, { ".m4v", "video/x-m4v" }, { ".mov", "video/quicktime" }, { ".3gp", "video/3gpp" },
            { ".avi", "video/x-msvideo" }, { ".wmv", "video/x-ms-wmv" }, { ".mkv", "video/x-matroska" },
            { ".mpg", "video/mpeg" }, { ".mpeg", "video/mpeg" },
            { ".mp3", "audio/mpeg" }, { ".m4a", "audio/mp4" }, { ".aac", "audio/aac" }, { ".wav", "audio/wav" },
            { ".wma", "audio/x-ms-wma" }, { ".ogg", "audio/ogg" }, { ".flac", "audio/flac" },
        };

        /// <summary>
        /// Returns the mime type of the file, HTTPClient.DEFAULT_MIME_TYPE when unknown.
        /// </summary>
        public static string GetFileMime(string path)
        {
            string mime;
            // "PHOTO.JPG" lowers to ".jpg" and gives "image/jpeg". A path without an extension
            // gives "", which is not a key.
            if (mimes.TryGetValue(Path.GetExtension(path).ToLowerInvariant(), out mime))
            {
                return mime;
            }
            return HTTPClient.DEFAULT_MIME_TYPE;
        }

        public static bool IsImageFile(string path)
        {
            return IsImageMime(GetFileMime(path));
        }

        public static bool IsVideoFile(string path)
        {
            return IsVideoMime(GetFileMime(path));
        }

        public static bool IsAudioMime(string mime)
        {
            // The prefix test is case-sensitive, so "Audio/mpeg" gives false.
            return mime.StartsWith("audio/");
        }

        public static bool IsImageMime(string mime)
        {
            return mime.StartsWith("image/");
        }

        public static bool IsVideoMime(string mime)
        {
            return mime.StartsWith("video/");
        }
    }
}
