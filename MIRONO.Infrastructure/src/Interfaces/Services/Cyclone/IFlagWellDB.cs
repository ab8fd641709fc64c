namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// flags is an ImageFlags value that may combine several bits.
    /// </summary>
    public interface IFlagWellDB : IQueryContexts
    {
        /// <summary>
        /// Flag a well
        /// </summary>
        /// <param name="barcode">Barcode of the Plate Scan</param>
        /// <param name="label">Image Label</param>
        /// <param name="flags">One ore more ISX_FLAGBITS</param>
        void FlagWell(string barcode, string label, ImageFlags flags);
    }
}
