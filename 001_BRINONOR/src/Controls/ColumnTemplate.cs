/*
 * Describes one list-mode column of a content page: its header, the key of the DataTemplate
 * resource that draws its cells, and its width.
 */
namespace BRINONOR.Controls
{
	class ColumnTemplate
	{
		public object Header { get; set; }
		/// <summary>
		/// Resource key of the cell DataTemplate.
		/// </summary>
		public string Template { get; set; }
		public double Width { get; set; }
	}
}
