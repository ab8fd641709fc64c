namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// Updates the plate scan record.
    /// </summary>
    public interface IUpdatePlateDB : IQueryContexts
    {
        /// <summary>
        /// Updatea Plate Scan
        /// </summary>
        void UpdatePlate(ICyclonePlate plate);
    }
}
