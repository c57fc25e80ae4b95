namespace CALSARIX.Webdav
{
	namespace Content
	{
		public interface IThumbnailAccessor
		{
			bool IsThumbnailRelevant(string file);
			bool HasThumbnail(string file);
			string GetThumbnail(string file);

			/* return file path if valid, null otherwise */
			string Generate(string file);
		}
	}
}
