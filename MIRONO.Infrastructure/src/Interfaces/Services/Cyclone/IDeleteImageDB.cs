namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// Deleting an image needs all three keys because labels are only unique within a set.
    /// </summary>
    public interface IDeleteImageDB : IQueryContexts
    {
        /// <summary>
        /// Delete An Image by Plate Barcode and Attributes
        /// </summary>
        /// <param name="barcode">Barcode of the plate</param>
        /// <param name="name">Name of the ImageSet For The given Image</param>
        /// <param name="label">Label of the Image</param>
        void DeleteImage(string barcode, string name, string label);
    }
}
