/*
 * A small working replacement for the media library behind BRINONOR.BAMP.MetadataExtractor, with
 * only the members the program calls. Tags, duration and picture size are read through TagLibSharp.
 * Video frames are a plain stand-in: no served package decodes video, so GetThumbnail gets no
 * frame and returns false, and callers fall back to the generic video image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BRINONOR.BAMP
{
    /// <summary>
    /// The tags of the open file, by name ("album", "genre", "artist").
    /// </summary>
    internal class Metadata
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal Metadata(TagLib.Tag tag)
        {
            values["album"] = tag.Album;
            values["genre"] = tag.FirstGenre;
            values["artist"] = tag.FirstPerformer;
        }

        /// <summary>
        /// Null when the file has no such tag.
        /// </summary>
        public string Value(string key)
        {
            string value;
            values.TryGetValue(key, out value);
            return value;
        }
    }

    internal class MetadataExtractor
    {
        private TagLib.File file;

        public Metadata Metadata { get; private set; }

        /// <summary>
        /// Duration of the open file in milliseconds.
        /// </summary>
        public ulong Length
        {
            get { return (ulong)file.Properties.Duration.TotalMilliseconds; }
        }

        /// <summary>
        /// False when the file cannot be read as media.
        /// </summary>
        public bool Open(string fileName)
        {
            try
            {
                file = TagLib.File.Create(fileName);
            }
            catch (Exception)
            {
                return false;
            }
            Metadata = new Metadata(file.Tag);
            return true;
        }

        public void Close()
        {
            if (file != null)
            {
                file.Dispose();
                file = null;
            }
            Metadata = null;
        }

        /// <summary>
        /// The picture size scaled to fit width x height, keeping its aspect ratio.
        /// </summary>
        public Size CalcThumbnailSize(int width, int height)
        {
            int videoWidth = file.Properties.VideoWidth;
            int videoHeight = file.Properties.VideoHeight;
            if (videoWidth <= 0 || videoHeight <= 0)
            {
                return new Size(width, height);
            }
            double scale = Math.Min((double)width / videoWidth, (double)height / videoHeight);
            return new Size(Math.Max(1, (int)(videoWidth * scale)), Math.Max(1, (int)(videoHeight * scale)));
        }

        public WriteableBitmap CreateThumbnail(int width, int height)
        {
            return new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
        }

        /// <summary>
        /// Stand-in: no video decoder is at hand, so no frame is drawn and the result is false.
        /// </summary>
        public bool GetThumbnail(WriteableBitmap bitmap, ulong position)
        {
            return false;
        }
    }
}
