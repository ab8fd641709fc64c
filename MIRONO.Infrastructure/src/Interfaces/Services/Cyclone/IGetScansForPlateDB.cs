using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// Returns every scan for one barcode.
    /// </summary>
    public interface IGetScansForPlateDB : IQueryContexts
    {
        /// <summary>
        /// Get all Scans for a Given Plate
        /// </summary>
        /// <param name="barcode">barcode</param>
        /// <returns>Array of PLATE_SCAN objects</returns>
        IEnumerable<ICyclonePlateScan> GetScansForPlate(string barcode);
    }
}
