using System;

namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// Despite the "all" in its comment, it takes a DateTime filter.
    /// </summary>
    public interface IDeletePlatesDB : IQueryContexts
    {
        /// <summary>
        /// Delete all Plates and ImageSets
        /// </summary>
        /// <param name="latestScanCutoff">DateTime Filter</param>
        void DeletePlates(DateTime latestScanCutoff);
    }
}
