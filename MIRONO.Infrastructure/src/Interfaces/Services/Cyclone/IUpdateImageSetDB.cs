namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// Updates the existing image set in place.
    /// </summary>
    public interface IUpdateImageSetDB : IQueryContexts
    {
        /// <summary>
        /// Update an ImageSet
        /// </summary>
        /// <param name="imset">ImageSetDescriptor</param>
        void UpdateImageSet(ICycloneImageSet imset);
    }
}
