using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// Returns every image set, not filtered by plate.
    /// </summary>
    public interface IGetImageSetsDB : IQueryContexts
    {
        /// <summary>
        /// Get All Image Sets
        /// </summary>
        /// <returns>Array of ImageSetDescriptor</returns>
        IEnumerable<ICycloneImageSet> GetImageSets();
    }
}
