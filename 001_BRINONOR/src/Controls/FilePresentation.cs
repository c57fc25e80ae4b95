/*
 * Wraps a file list entry, built either from an existing FileItem or from a local path, and adds
 * display strings for date, size and type plus an icon for binding. Setting ThumbnailPath loads a
 * bitmap from that file and raises change notifications so a bound view refreshes. TypeIcon
 * prefers that bitmap and otherwise falls back to ThumbnaiStorage images.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRINONOR.I18N;
using BRINONOR.Storage;
using CALSARIX;
using CALSARIX.Devices;
using CALSARIX.FileSystem;
using CALSARIX.Webdav;
using log4net;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace BRINONOR.Controls
{
	public class FilePresentation : FileItem, INotifyPropertyChanged
	{
		private static readonly ILog logger = LogManager.GetLogger("FilePresentation");
		private string thumbnailPath;
		private ImageSource thumbnailImage;

		public FilePresentation(FileItem fileItem)
			: base(fileItem.IsDirectory, fileItem.DisplayName, fileItem.RelativeUri, fileItem.MimeType, fileItem.LastModified, fileItem.Size)
		{

		}

		/// <summary>
		/// The modification time is stored as a file time taken from the UTC write time, and
		/// LastModifiedString turns it back into local time. A directory gets size 0.
		/// </summary>
		public FilePresentation(String file)
			: base(System.IO.Directory.Exists(file),
				   System.IO.Path.GetFileName(file),
				   file,
				   MimeTypes.GetFileMime(file),
					new System.IO.FileInfo(file).LastWriteTimeUtc.ToFileTime(),
				   System.IO.Directory.Exists(file) ? 0 : new System.IO.FileInfo(file).Length)
		{
		}

		public string LastModifiedString
		{
			get
			{
				return DateTime.FromFileTime(LastModified).ToString();
			}
		}

		public string SizeString
		{
			get
			{
				// Directories show an empty size, and TypeString gives them a localized directory
				// label instead of a MIME type.
				if (IsDirectory)
					return "";
				return SizeUtils.PrintSize(Size);
			}
		}

		public string TypeString
		{
			get
			{
				if (IsDirectory)
					return BMEXI18N.directory;
				return MimeType;
			}
		}

		public string ThumbnailPath
		{
			get
			{
				return thumbnailPath;
			}
			set
			{
				// Setting the same path again, or setting null twice, does nothing and raises no
				// event.
				if (thumbnailPath == null && value == null)
					return;
				if (thumbnailPath != null && thumbnailPath.Equals(value))
					return;
				thumbnailPath = value;
				if (thumbnailPath != null)
				{
					thumbnailImage = null;
					try
					{
						// If loading fails, the warning is logged and thumbnailImage stays null,
						// so TypeIcon falls back to the type image.
						thumbnailImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("file://" + ThumbnailPath));
					}
					catch (Exception exc)
					{
						logger.Warn("ThumbnailPath: exception is occurred when loading thumbnail", exc);
					}
				}
				else
					thumbnailImage = null;

				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs("ThumbnailPath"));
					// TypeIcon is raised as well because its value depends on thumbnailImage.
					PropertyChanged(this, new PropertyChangedEventArgs("TypeIcon"));
				}
			}
		}

		public ImageSource TypeIcon
		{
			get
			{
				if (thumbnailImage != null)
					return thumbnailImage;
				if (IsDirectory)
				{
					return ThumbnaiStorage.GetDirectoryImage();
				}
				else
					return ThumbnaiStorage.Get().GetFileThumbnailImage(RelativeUri, MimeType);
			}
		}

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion
	}
}
