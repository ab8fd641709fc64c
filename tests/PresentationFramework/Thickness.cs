// Test helper: System.Windows.Thickness (four edge lengths), which the PDF writer of the document model uses, for Mono runs only.
namespace System.Windows
{
    public struct Thickness
    {
        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }

        public double Top { get; set; }

        public double Right { get; set; }

        public double Bottom { get; set; }
    }
}
