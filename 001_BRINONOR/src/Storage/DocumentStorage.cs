/*
 * Singleton storage for the "documents" folder. Unlike the media storages, it accepts a file by
 * testing its display name with DocUtils.IsDocument rather than checking its MIME type.
 */
using BRINONOR.Share;
using CALSARIX.FileSystem;
namespace BRINONOR.Storage {
	internal class DocumentStorage : FileContentStorage {

		internal const string DOCUMENTS = "documents";

		private DocumentStorage() {
		}

		public override string Id {
			get { return DOCUMENTS; }
		}

		public override string ContentName {
			get { return BRINONOR.I18N.BMEXI18N.content_documents; }
		}

		internal static DocumentStorage Get() {
			return instance;
		}

		public override bool AcceptFileItem(FileItem fileItem) {
			return DocUtils.IsDocument(fileItem.DisplayName);
		}

		private static DocumentStorage instance = new DocumentStorage();
	}
}
