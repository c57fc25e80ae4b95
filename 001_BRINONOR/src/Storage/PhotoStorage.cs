/*
 * Singleton storage for the "photos" folder. It takes a file when MimeTypes.IsImageMime accepts
 * the file's MIME type, and the factory offers it incoming files through AcceptFileItem.
 */
using CALSARIX.FileSystem;
using CALSARIX.Webdav;
namespace BRINONOR.Storage {
	internal class PhotoStorage : FileContentStorage {

		internal const string PHOTOS = "photos";

		private PhotoStorage() {
		}

		internal static PhotoStorage Get() {
			return instance;
		}

		public override string Id {
			get { return PHOTOS; }
		}

		public override string ContentName {
			get { return BRINONOR.I18N.BMEXI18N.content_photos; }
		}

		public override bool AcceptFileItem(FileItem fileItem) {
			return MimeTypes.IsImageMime(fileItem.MimeType);
		}

		private static PhotoStorage instance = new PhotoStorage();
	}
}
