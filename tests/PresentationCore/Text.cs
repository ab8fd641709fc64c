// Test helper: the System.Windows text and colour values the report's document model holds (font family, weight, named colours) and the text wrapping of the service log's entries, for Mono runs only.
namespace System.Windows
{
    public struct FontWeight
    {
        private readonly int weight;

        internal FontWeight(int weight)
        {
            this.weight = weight;
        }

        public int ToOpenTypeWeight() => weight == 0 ? 400 : weight;
    }

    public static class FontWeights
    {
        public static FontWeight Normal => new FontWeight(400);

        public static FontWeight Bold => new FontWeight(700);
    }

    public enum TextWrapping
    {
        WrapWithOverflow,
        NoWrap,
        Wrap
    }
}

namespace System.Windows.Media
{
    public class FontFamily
    {
        public FontFamily(string familyName)
        {
            Source = familyName;
        }

        public string Source { get; }
    }

    public static class Colors
    {
        public static Color Black => Color.FromRgb(0, 0, 0);

        public static Color LightCyan => Color.FromRgb(224, 255, 255);

        public static Color White => Color.FromRgb(255, 255, 255);

        public static Color LightGray => Color.FromRgb(211, 211, 211);

        public static Color Blue => Color.FromRgb(0, 0, 255);

        public static Color Red => Color.FromRgb(255, 0, 0);

        public static Color Gainsboro => Color.FromRgb(220, 220, 220);
    }
}
