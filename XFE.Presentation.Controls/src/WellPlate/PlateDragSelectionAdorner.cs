/*
 * Draws the dashed grey drag-selection rectangle over an element. The owner calls UpdateRectangle
 * with a rectangle in the element's coordinates, which invalidates layout, and ArrangeOverride
 * then places the single child rectangle at that position.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MIRONO.Presentation.Controls.WellPlate
{
    public class PlateDragSelectionAdorner : Adorner
    {
        private VisualCollection _Visual;
        private Rectangle _SelectRectangle;
        private Rect _DrawingSize;

        public PlateDragSelectionAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            _Visual = new VisualCollection(this);
            _SelectRectangle = new Rectangle();
            _SelectRectangle.Stroke = new SolidColorBrush { Color = System.Windows.Media.Color.FromRgb(60, 60, 60) };
            // Two equal entries give dashes and gaps of the same length, measured in units of
            // stroke thickness.
            _SelectRectangle.StrokeDashArray.Add(2);
            _SelectRectangle.StrokeDashArray.Add(2);
            _SelectRectangle.StrokeThickness = 2;
            AddVisualChild(_SelectRectangle);
        }

        public void UpdateRectangle(Rect size)
        {
            _DrawingSize = size;
            InvalidateArrange();
        }


        protected override Size ArrangeOverride(Size finalSize)
        {
            // Placing the child at _DrawingSize sets both the position and the size of the dashed
            // outline.
            _SelectRectangle.Arrange(_DrawingSize);
            return finalSize;
        }

        /// <summary>
        /// Together with GetVisualChild, this reports the rectangle as the only child, so it is
        /// measured, arranged and rendered.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return _SelectRectangle;
        }
    }
}
