/*
 * Singleton storage for the "videos" folder. It takes a file when MimeTypes.IsVideoMime accepts
 * the file's MIME type, and the factory offers it incoming files through AcceptFileItem.
 */
using CALSARIX.FileSystem;
using CALSARIX.Webdav;
namespace BRINONOR.Storage {
	internal class VideoStorage : FileContentStorage {

		internal const string VIDEOS = "videos";

		private VideoStorage() {
		}

		public override string Id {
			get { return VIDEOS; }
		}

		public override string ContentName {
			get { return BRINONOR.I18N.BMEXI18N.content_videos; }
		}


		internal static VideoStorage Get() {
			return instance;
		}

		public override bool AcceptFileItem(FileItem fileItem) {
			return MimeTypes.IsVideoMime(fileItem.MimeType);
		}

		private static VideoStorage instance = new VideoStorage();
	}
}
