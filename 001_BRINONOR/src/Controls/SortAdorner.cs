/*
 * Draws a small black triangle near the right edge of the adorned element to mark sort direction.
 * It points up for ascending and down for descending, is centred vertically, and is not drawn on
 * elements narrower than 20.
 */
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows;
using System.ComponentModel;

namespace BRINONOR.Controls
{
    public class SortAdorner : Adorner
    {
        private static Geometry ascGeometry =
               Geometry.Parse("M 0 4 L 3.5 0 L 7 4 Z");

        private static Geometry descGeometry =
               Geometry.Parse("M 0 0 L 3.5 4 L 7 0 Z");

        public ListSortDirection Direction { get; private set; }

        public SortAdorner(UIElement element, ListSortDirection dir)
            : base(element)
        {
            this.Direction = dir;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if (AdornedElement.RenderSize.Width < 20)
                return;

            // On a 100 by 25 element, the 7-wide triangle starts at x 85, y 10, so it ends 8 units
            // from the right edge.
            TranslateTransform transform = new TranslateTransform
                (
                    AdornedElement.RenderSize.Width - 15,
                    (AdornedElement.RenderSize.Height - 5) / 2
                );
            drawingContext.PushTransform(transform);

            Geometry geometry = ascGeometry;
            if (this.Direction == ListSortDirection.Descending)
                geometry = descGeometry;
            drawingContext.DrawGeometry(Brushes.Black, null, geometry);

            drawingContext.Pop();
        }
    }
}
