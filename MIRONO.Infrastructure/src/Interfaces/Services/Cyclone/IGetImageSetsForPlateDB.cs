using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// Returns only the sets for the given plate barcode.
    /// </summary>
    public interface IGetImageSetsForPlateDB : IQueryContexts
    {
        /// <summary>
        /// Get all Image Sets for a Given Plate by plate barcode
        /// </summary>
        /// <param name="barcode">Plate barcode</param>
        /// <returns>Array of ImageSetDescriptor</returns>
        IEnumerable<ICycloneImageSet> GetImageSetsForPlate(string barcode);
    }
}
