using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.WellImageViewer
{
    /// <summary>
    /// Represents the image of a single well.
    /// </summary>
    public class ImagedWells
    {
        /// <summary>
        /// The Name of the Image Set. ex. 'Channel 1 -open'
        /// </summary>
        public string ImageSetName { get; set; }

        /// <summary>
        /// The Type of the Image Set.
        /// </summary>
        public ImageSetType SetType { get; set; }

        /// <summary>
        /// The display type of the image.
        /// </summary>
        public ImageIconType IconType { get; set; }

        /// <summary>
        ///  Unique Id of the well.
        /// </summary>
        public string WellID { get; set; }

        /// <summary>
        /// The Channel of the Image Set.
        /// </summary>
        public int Channel { get; set; }
    }
}
