/*
 * Contract for a browsable file source: Ls and Search return FileItem arrays, GetFile downloads
 * with progress callbacks, and a pending listing or download is cancelled by its path.
 */
namespace CALSARIX.FileSystem
{
	public interface IFileSystem
	{
		FileItem[] Ls(string path);
		string GetFile(FileItem fileItem, string outFile, Webdav.HTTPProgressDelegate progressListener); // must return full path of file
		string GetFile(string relativeUri, string outFile, Webdav.HTTPProgressDelegate progressListener); // relativeUri: music/albums/123/yadayada
		FileItem[] Search(string path, string query);
		void Close();
		void CancelGetFile(string relativeUri);
		void CancelLs(string dir);
	}
}
