/*
 * Extends the base thumbnail accessor so that video files get a thumbnail taken from a frame of
 * the video, while all other files go to the base generator. For a video, the one metadata
 * extractor is opened, sized and seeked, and the finally block closes it once Open has succeeded.
 * The frame is saved as a JPEG at the path the base class gives for that file. Each failure
 * returns null instead of a path.
 */
using System;
using System.IO;

using log4net;

namespace BRINONOR
{
    class VideoThumbnailAccessor : CALSARIX.Webdav.Content.ThumbnailAccessor
    {
        private static readonly ILog logger = LogManager.GetLogger("ThumbnailAccessor");

        private const int THUMBNAIL_WIDTH = 200;
        private const int THUMBNAIL_HEIGHT = 200;
        private const int QUALITY = 90;

        /// <summary>
        /// One extractor per accessor, opened and closed around each video.
        /// </summary>
        private BAMP.MetadataExtractor metadataExtractor = new BAMP.MetadataExtractor();

        internal VideoThumbnailAccessor(String dir)
            : base(dir)
        {
        }

        public override string Generate(string file)
        {
            if (CALSARIX.Webdav.MimeTypes.IsVideoFile(file))
            {
                return GenerateVideoThumbnails(file);
            }
            else
            {
                return base.Generate(file);
            }
        }

        private String GenerateVideoThumbnails(String file)
        {
            // If Open fails nothing was opened, so this return sits outside the try and Close is
            // not called.
            if (!metadataExtractor.Open(file))
            {
                return null;
            }

            try
            {
                System.Drawing.Size size = metadataExtractor.CalcThumbnailSize(THUMBNAIL_WIDTH, THUMBNAIL_HEIGHT);
                System.Windows.Media.Imaging.WriteableBitmap thumbnail =
                        metadataExtractor.CreateThumbnail(size.Width, size.Height);

                // Seeks to three fifths of Length using integer division. E.g. Length 1000 gives
                // range 200 and position 600, and a Length under 5 gives position 0.
                ulong range = metadataExtractor.Length / 5;
                ulong seekPos = 3 * range;

                if (!metadataExtractor.GetThumbnail(thumbnail, seekPos))
                {
                    logger.Warn("GenerateVideoThumbnails: failed to get thumbnail");
                    return null;
                }

                try
                {
                    // The target path is the one the base accessor assigns to this file. Only
                    // IOException while writing is caught; other exceptions pass up after Close.
                    String thumbnailPath = GetThumbnail(file);
                    using (System.IO.FileStream fs = new System.IO.FileStream(thumbnailPath, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        System.Windows.Media.Imaging.JpegBitmapEncoder encoder =
                                new System.Windows.Media.Imaging.JpegBitmapEncoder();
                        encoder.QualityLevel = QUALITY;
                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(thumbnail));
                        encoder.Save(fs);
                    }

                    return thumbnailPath;
                }
                catch (IOException e)
                {
                    logger.Warn("GenerateVideoThumbnails: failed to store thumbnail", e);
                    return null;
                }
            }
            finally
            {
                metadataExtractor.Close();
            }
        }
    }
}
