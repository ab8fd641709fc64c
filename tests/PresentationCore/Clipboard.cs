// Test helper: System.Windows.Clipboard as view models use it, holding text for Mono runs only.
using System.Windows.Media.Imaging;

namespace System.Windows
{
    public static class Clipboard
    {
        private static string text = string.Empty;

        public static string GetText() => text;

        public static void SetText(string value) => text = value ?? string.Empty;

        public static bool ContainsText() => text.Length > 0;

        public static void SetImage(BitmapSource image)
        {
        }
    }
}
