// Stand-in for Telerik's document layout types (Telerik.Windows.Documents.Layout): page and cell padding, layout symbols.
namespace Telerik.Windows.Documents.Layout
{
    /// <summary>Space inside an edge, in device independent pixels.</summary>
    public struct Padding
    {
        public Padding(int all) : this(all, all, all, all)
        {
        }

        public Padding(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; private set; }

        public int Top { get; private set; }

        public int Right { get; private set; }

        public int Bottom { get; private set; }
    }

    public struct PointF
    {
        public static readonly PointF Empty = new PointF();

        public PointF(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; private set; }

        public float Y { get; private set; }
    }

    public struct SizeF
    {
        public SizeF(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; private set; }

        public float Height { get; private set; }
    }

    public struct RectangleF
    {
        public RectangleF(PointF location, SizeF size)
        {
            Location = location;
            Size = size;
        }

        public PointF Location { get; private set; }

        public SizeF Size { get; private set; }
    }

    public static class FormattingSymbolLayoutBox
    {
        /// <summary>The text of a span that breaks the line without ending the paragraph.</summary>
        public const string LINE_BREAK = "\n";
    }
}
