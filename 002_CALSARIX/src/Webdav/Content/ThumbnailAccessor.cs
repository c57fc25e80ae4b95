/*
 * Creates and locates JPEG thumbnails on disk. Each source path maps to a file in the thumbnail
 * directory named by a hash of the path. Generate scales the source image to fit a 200 by 200 box,
 * keeping its aspect ratio, and saves it at quality 80. A thumbnail counts as current when its
 * write time is not older than the source's.
 */
using System;
using System.Text;
using System.IO;
using log4net;
using CALSARIX.Security;
using System.Drawing;
using System.Drawing.Imaging;

namespace CALSARIX.Webdav.Content
{
    public class ThumbnailAccessor : IThumbnailAccessor
    {
        private const int THUMBNAIL_WIDTH = 200;
        private const int THUMBNAIL_HEIGHT = 200;

        private static readonly ILog logger = LogManager.GetLogger(typeof(ThumbnailAccessor).Name);

        public ThumbnailAccessor(string thumbnailDirectory)
        {
            ThumbnailDirectory = thumbnailDirectory;
            // The directory is created up front so Generate can save into it without checking.
            if (!Directory.Exists(thumbnailDirectory)) Directory.CreateDirectory(thumbnailDirectory);
        }

        public string ThumbnailDirectory { get; private set; }

        public bool IsThumbnailRelevant(string file)
        {
            // A missing thumbnail reports the earliest possible file time. This is therefore false
            // unless the thumbnail was written at or after the source's last change.
            return new FileInfo(GetThumbnail(file)).LastWriteTimeUtc >= new FileInfo(file).LastWriteTimeUtc;
        }

        public bool HasThumbnail(string file)
        {
            return File.Exists(GetThumbnail(file));
        }

        public string GetThumbnail(string file)
        {
            // The name depends only on the path string, so the same file reached by a differently
            // spelled path gets a different thumbnail.
            return ThumbnailDirectory + "\\" + Crypto.ComputeHash(file) + ".jpg";
        }

        public virtual string Generate(string file)
        {
            String thumbnail = GetThumbnail(file);
            try
            {
                // Any load failure, including a null from the Bitmap cast, ends up in the catch
                // below and yields null.
                using (Bitmap srcImg = Image.FromFile(file) as Bitmap)
                {
                    Rectangle scaleDescr = ScaleWithAspectParams(srcImg.Width, srcImg.Height, THUMBNAIL_WIDTH, THUMBNAIL_HEIGHT);

                    // Only the size of the fitted rectangle is used. Drawing at the origin makes
                    // the output exactly that size, with no padding.
                    scaleDescr.X = 0;
                    scaleDescr.Y = 0;
                    using (var resultImg = new Bitmap(scaleDescr.Width, scaleDescr.Height))
                    {
                        using (var grp = Graphics.FromImage(resultImg))
                        {
                            grp.DrawImage(srcImg, scaleDescr);
                        }

                        EncoderParameters encodeParams = new EncoderParameters();
                        encodeParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);

                        resultImg.Save(thumbnail, GetEncoderInfo("image/jpeg"), encodeParams);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Generate: exception is occurred when generating thumbnail",e);
                return null;
            }

            return thumbnail;
        }

        private static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        private static Rectangle ScaleWithAspectParams(
            double imgWidth, double imgHeight, int width, int height
            )
        {
            int targetX, targetY;
            int targetWidth, targetHeight;

            if (imgHeight == 0 || imgWidth == 0)
            {
                targetX = 0;
                targetY = 0;
                targetWidth = 0;
                targetHeight = 0;
                return new Rectangle(targetX, targetY, targetWidth, targetHeight);
            }

            double aspect = imgWidth / imgHeight;
            // The image is fitted to the width first, then to the height if it is still too tall.
            // Example: 400x300 has aspect 1.33 and becomes 200x150 at offset (0,25). For 300x600
            // the first pass gives a height of 400, so it becomes 100x200 at (50,0). Smaller
            // images are scaled up.
            targetWidth = width;
            targetHeight = (int)(targetWidth / aspect);
            if (targetHeight > height)
            {
                //image ((epect)) is hiegher that view container
                targetHeight = height;
                targetWidth = (int)(targetHeight * aspect);
            }

            if (targetWidth > width)
                targetWidth = width;
            if (targetHeight > height)
                targetHeight = height;

            targetX = (width - targetWidth) / 2;
            targetY = (height - targetHeight) / 2;

            return new Rectangle(targetX, targetY, targetWidth, targetHeight);

        }

    }
}
