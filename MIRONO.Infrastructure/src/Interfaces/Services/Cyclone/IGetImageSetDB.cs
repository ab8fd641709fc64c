namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// Looks up one set by barcode plus name.
    /// </summary>
    public interface IGetImageSetDB : IQueryContexts
    {
        /// <summary>
        /// Get a specific Image Set by plate barcode and name
        /// </summary>
        /// <param name="barcode">Plate barcode</param>
        /// <param name="name">Image Set Name</param>
        /// <returns>ImageSetDescriptor</returns>
        ICycloneImageSet GetImageSet(string barcode, string name);
    }
}
