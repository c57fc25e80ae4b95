/*
 * Singleton storage for the "music" folder. It takes a file when MimeTypes.IsAudioMime accepts the
 * file's MIME type, and the factory offers it incoming files through AcceptFileItem.
 */
using CALSARIX.FileSystem;
using CALSARIX.Webdav;
namespace BRINONOR.Storage {
	internal class MusicStorage : FileContentStorage {

		internal const string MUSIC = "music";

		private MusicStorage() {
		}

		public override string Id {
			get { return MUSIC; }
		}

		public override string ContentName {
			get { return BRINONOR.I18N.BMEXI18N.content_music; }
		}

		internal static MusicStorage Get() {
			return instance;
		}

		public override bool AcceptFileItem(FileItem fileItem) {
			return MimeTypes.IsAudioMime(fileItem.MimeType);
		}

		private static MusicStorage instance = new MusicStorage();
	}
}
