namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// A set name alone is not enough. The plate barcode is also required.
    /// </summary>
    public interface IDeleteImageSetDB : IQueryContexts
    {
        /// <summary>
        /// Delete an ImageSet by Plate Barcode and Name
        /// </summary>
        /// <param name="barcode">Barcode of the plate</param>
        /// <param name="name">Name of the Image Set</param>
        void DeleteImageSet(string barcode, string name);
    }
}
