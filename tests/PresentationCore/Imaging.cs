// Test helper: System.Windows.Media.Imaging's bitmap types as the services' signatures name them, for Mono runs only.
namespace System.Windows.Media.Imaging
{
    public class BitmapSource
    {
    }

    public class BitmapImage : BitmapSource
    {
    }
}
