using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// Keyed by string, with long counts.
    /// </summary>
    public interface IGetCountsForPlateDB : IQueryContexts
    {
        /// <summary>
        /// Get Counts for a Plate
        /// </summary>
        /// <param name="barcode">Barcode of Plate</param>
        /// <returns>Plate count data</returns>
        IDictionary<string, long> GetCountsForPlate(string barcode);
    }
}
