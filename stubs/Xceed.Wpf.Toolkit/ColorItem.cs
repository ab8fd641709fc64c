// Stand-in for Xceed.Wpf.Toolkit.ColorItem: a colour with a display name.
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    public class ColorItem
    {
        public ColorItem(Color color, string name)
        {
            this.Color = color;
            this.Name = name;
        }

        public Color Color { get; set; }

        public string Name { get; set; }
    }
}
