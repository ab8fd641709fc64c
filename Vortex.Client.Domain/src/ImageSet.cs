/*
 * Describes a named, typed set of images for a plate, with creation time and notes.
 */
using System;
using System.Xml.Serialization;
using MIRONO.Infrastructure.Interfaces;
using System.Collections.Generic;

namespace Vortex.Client.Domain
{
    public class ImageSet : CycloneObjectBase, ICycloneImageSet
    {
        public string PlateID { get; set; }
        public string Name { get; set; }
        public ImageSetType Type { get; set; }
        public DateTime Created { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// XmlSerializer skips this list, so images are not written or read with the set's XML.
        /// </summary>
        [XmlIgnore]
        public IList<ICycloneImage> Images { get; set; }

        /// <summary>
        /// Images starts as an empty list rather than null.
        /// </summary>
        public ImageSet()
        {
            Images = new List<ICycloneImage>();
        }

    }
}
