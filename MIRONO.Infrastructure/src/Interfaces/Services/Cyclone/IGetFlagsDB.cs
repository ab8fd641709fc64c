using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// Keyed by string, with flags values.
    /// </summary>
    public interface IGetFlagsDB : IQueryContexts
    {
        /// <summary>
        /// Get all Flags for a Given Plate
        /// </summary>
        /// <param name="barcode">Barcode of Plate</param>
        /// <returns>Well flag data</returns>
        IDictionary<string, ImageFlags> GetFlags(string barcode);
    }
}
