namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// Records a plate scan using the plate object rather than a bare barcode.
    /// </summary>
    public interface IScanPlateDB : IQueryContexts
    {
        /// <summary>
        /// Describes a Scan of a Cyclone Plate, Most of the code that took a Barcode in the past
        /// will now use the Plate Barcode as part of this structure.
        /// </summary>
        /// <param name="_plate">Plate scan</param>
        void Scan(ICyclonePlate _plate);
    }
}
