/*
 * Items panel of the thumbnail view. It lays tiles out in rows like a WrapPanel (it creates every
 * tile, it does not virtualize) and tells which of them are visible in the enclosing ScrollViewer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BRINONOR
{
	public class VirtualizingTilePanel : WrapPanel
	{
		/// <summary>
		/// Gives the indexes of the first and last child that are at least partly inside the
		/// viewport; with none visible first is 0 and last is -1.
		/// </summary>
		public void GetVisibleRange(out int first, out int last)
		{
			first = 0;
			last = -1;

			DependencyObject parent = VisualTreeHelper.GetParent(this);
			while (parent != null && !(parent is ScrollViewer))
				parent = VisualTreeHelper.GetParent(parent);
			ScrollViewer scrollViewer = parent as ScrollViewer;
			if (scrollViewer == null)
				return;

			bool found = false;
			for (int i = 0; i < InternalChildren.Count; i++)
			{
				UIElement child = InternalChildren[i];
				Rect bounds = child.TransformToAncestor(scrollViewer).TransformBounds(new Rect(child.RenderSize));
				if (bounds.Bottom >= 0 && bounds.Top <= scrollViewer.ViewportHeight)
				{
					if (!found)
						first = i;
					found = true;
					last = i;
				}
			}
		}
	}
}
