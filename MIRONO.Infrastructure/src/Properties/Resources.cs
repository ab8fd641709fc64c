using System.Drawing;
using System.Drawing.Drawing2D;

namespace MIRONO.Infrastructure.Properties
{
    /// <summary>The texts and the image that the exception window shows.</summary>
    internal static class Resources
    {
        internal static string ExceptionWindow_EmailMiClick_Thank_You => "Thank you. The error report has been sent.";

        /// <summary>A red ball, the exception window's error sign.</summary>
        internal static Bitmap bullet_ball_glass_red
        {
            get
            {
                Bitmap image = new Bitmap(48, 48);
                using (Graphics graphics = Graphics.FromImage(image))
                {
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    graphics.FillEllipse(Brushes.Firebrick, 4, 4, 40, 40);
                    graphics.FillEllipse(Brushes.LightCoral, 12, 8, 16, 12);
                }
                return image;
            }
        }
    }
}
