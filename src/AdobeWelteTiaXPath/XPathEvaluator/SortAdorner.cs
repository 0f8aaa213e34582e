/*
 * Draws the sort arrow over the adorned header: a gray triangle 8 pixels wide and 5 high that
 * points up when ascending and down otherwise. It sits 6 pixels in from the right edge and is
 * centered vertically, and headers narrower than 20 pixels get no arrow.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Adobe.WelteTia.XPathEvaluator
{
    // the arrow on the header of the column the results are sorted by
    public class SortAdorner : Adorner
    {
        private static Geometry mUpArrow = Geometry.Parse("M 0,5 L 4,0 L 8,5 Z");
        private static Geometry mDownArrow = Geometry.Parse("M 0,0 L 4,5 L 8,0 Z");

        public SortAdorner(UIElement element, ListSortDirection direction)
            : base(element)
        {
            Direction = direction;
        }

        public ListSortDirection Direction { get; private set; }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            Size size = AdornedElement.RenderSize;
            if (size.Width < 20)
                return;

            // A 100 by 20 header puts the arrow's corner at (86, 7.5), and Pop undoes the shift.
            drawingContext.PushTransform(new TranslateTransform(size.Width - 14, (size.Height - 5) / 2));
            drawingContext.DrawGeometry(Brushes.Gray, null, (Direction == ListSortDirection.Ascending) ? mUpArrow : mDownArrow);
            drawingContext.Pop();
        }
    }
}
