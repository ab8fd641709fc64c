/*
 * Describes one image set by name, type and a list of labels; the constructor starts Labels as an
 * empty list so it is not null until a caller replaces it.
 */
namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    using System.Collections.Generic;

    public class ImageSetDescriptor
    {
        public string Name { get; set; }

        public ImageSetType Type { get; set; }

        public List<string> Labels { get; set; }

        public ImageSetDescriptor()
        {
            this.Labels = new List<string>();
        }
    }
}
