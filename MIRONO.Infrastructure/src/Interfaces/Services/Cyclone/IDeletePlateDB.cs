namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// According to its comment, this also removes the plate's image sets.
    /// </summary>
    public interface IDeletePlateDB : IQueryContexts
    {
        /// <summary>
        /// Delete a Single Plate by Barcode and any imagesets associated also.
        /// </summary>
        /// <param name="barcode">Barcode of the plate</param>
        void DeletePlate(string barcode);
    }
}
