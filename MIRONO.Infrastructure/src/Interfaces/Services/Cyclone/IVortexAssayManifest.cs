/*
 * Pairs a plate name with its list of ImageSetDescriptor entries;
 * IXfeFileManager.GetAssayImageManifest returns this type.
 */
using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    public interface IVortexAssayManifest
    {
        string PlateName { get; set; }
        List<ImageSetDescriptor> ImageSets { get; set; }
    }
}
