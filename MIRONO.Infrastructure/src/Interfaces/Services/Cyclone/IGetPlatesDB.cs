using System.Collections.Generic;

namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// Returns every plate, with no filter.
    /// </summary>
    public interface IGetPlatesDB : IQueryContexts
    {
        /// <summary>
        /// Get Plate Information
        /// </summary>
        /// <returns>Array of PlateDescriptor</returns>
        IEnumerable<ICyclonePlate> GetPlates();
    }
}
