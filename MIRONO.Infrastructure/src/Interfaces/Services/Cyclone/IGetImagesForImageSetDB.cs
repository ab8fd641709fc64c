using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// Returns image descriptors rather than plain filenames.
    /// </summary>
    public interface IGetImagesForImageSetDB : IQueryContexts
    {
        /// <summary>
        /// Get all Image Filenames for a Given Image SET
        /// </summary>
        /// <param name="imset">ImageSetDescriptor</param>
        /// <returns>Array of filenames</returns>
        IEnumerable<ICycloneImage> GetImagesForImageSet(ICycloneImageSet imset);
    }
}
