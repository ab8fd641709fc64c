// Test helper: System.Windows.Media.SolidColorBrush, the marker brush the cell seeding view gives each chart point (one colour), for Mono runs only.
namespace System.Windows.Media
{
    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }
}
