using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MIRONO.Infrastructure.Helpers
{
    public static partial class XfeHelper
    {
        /// <summary>
        /// A JPG of the given size in one solid colour (RGB bytes, as the groups hold them), such as a
        /// legend swatch of a report.
        /// </summary>
        public static byte[] FillImageWithColor(byte[] rgb, int width, int height)
        {
            width = System.Math.Max(width, 1);
            height = System.Math.Max(height, 1);
            Color color = ColorHelper.GetColorRGB(rgb);
            int stride = width * 3;
            byte[] pixels = new byte[stride * height];
            for (int i = 0; i < pixels.Length; i += 3)
            {
                pixels[i] = color.R;
                pixels[i + 1] = color.G;
                pixels[i + 2] = color.B;
            }
            BitmapSource image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Rgb24, null, pixels, stride);
            return GetJpgFromImage(image);
        }
    }
}
