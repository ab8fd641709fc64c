/*
 * Models the XML manifest that names a plate and lists its image set descriptors, and holds a
 * shared serializer for this type.
 */
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Vortex.Client.Domain
{
    public class VortexAssayManifest : IVortexAssayManifest
    {
        public static string ManifestFileName = "vortexmanifest.xml";
        /// <summary>
        /// Built once and shared, because constructing an XmlSerializer for each call is costly.
        /// </summary>
        public static readonly XmlSerializer SerializerObj = new XmlSerializer(typeof(VortexAssayManifest));

        public string PlateName { get; set; }

        public List<ImageSetDescriptor> ImageSets { get; set; }

        public VortexAssayManifest()
        {
            ImageSets = new List<ImageSetDescriptor>();
        }
    }
}
