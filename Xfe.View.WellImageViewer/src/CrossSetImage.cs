using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.WellImageViewer
{
    /// <summary>
    /// Describes one image set for comparing images across sets: its name, type, creation time,
    /// location, user label, and whether it was imported.
    /// </summary>
    public class CrossSetImage
    {
        /// <summary>
        /// The Name of the Image Set. ex. 'Channel 1 -open'
        /// </summary>
        public string ImageSetName { get; set; }

        /// <summary>
        /// The type of Image Set.
        /// </summary>
        public ImageSetType ImageSetType { get; set; }

        /// <summary>
        /// DateTime stamp of when the image set was created.
        /// </summary>
        public System.DateTime Created { get; set; }

        /// <summary>
        /// The path of where ImageSet is located.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// User settable label.
        /// </summary>
        public string Label
        {
            get;
            set;
        }

        /// <summary>
        /// Indicated whether the imageset was imported.
        /// </summary>
        public bool Imported
        {
            get;
            set;
        }

    }
}
