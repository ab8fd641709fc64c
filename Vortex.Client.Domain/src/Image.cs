/*
 * Describes one image by path, label and notes, linked to its image set through ImageSetID.
 */
using MIRONO.Infrastructure.Interfaces;

namespace Vortex.Client.Domain
{
    public class Image : CycloneObjectBase, ICycloneImage
    {
        public long ImageSetID { get; set; }
        public string Path { get; set; }
        public string Notes { get; set; }
        public string Label { get; set; }
    }
}
