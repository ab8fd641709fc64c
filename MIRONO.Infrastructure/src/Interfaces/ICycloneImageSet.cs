using System;
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Define the contract for image set on a Cyclone plate.
    /// </summary>
    public interface ICycloneImageSet
    {
        /// <summary>
        /// Gets the unique identifier of the plate we are on.
        /// </summary>
        string PlateID { get; }

        /// <summary>
        /// A name of the image set.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Determines the type of the image, either bright or fluorescent.
        /// </summary>
        ImageSetType Type { get; set; }

        /// <summary>
        /// The time the images were taken.
        /// </summary>
        DateTime Created { get; set; }

        /// <summary>
        /// Additional notes about the image set.
        /// </summary>
        string Notes { get; set; }

        /// <summary>
        /// A list of images we hold.
        /// </summary>
        IList<ICycloneImage> Images { get; set; }

        /// <summary>
        /// A Unique identifier for the REST service.
        /// </summary>
        long ID { get; set; }
    }
}
