/*
 * Singleton storage for the "files" folder that accepts every file, which is why
 * ContentStorageFactory uses it as the fallback when no other storage takes a file.
 */
using CALSARIX.FileSystem;
namespace BRINONOR.Storage {
	internal class FilesStorage : FileContentStorage {

		internal const string FILES = "files";

		private FilesStorage() {
		}

		public override string Id {
			get { return FILES; }
		}

		public override string ContentName {
			get { return BRINONOR.I18N.BMEXI18N.content_files; }
		}

		internal static FilesStorage Get() {
			return instance;
		}

		public override bool AcceptFileItem(FileItem fileItem) {
			return true;
		}

		private static FilesStorage instance = new FilesStorage();
	}
}
