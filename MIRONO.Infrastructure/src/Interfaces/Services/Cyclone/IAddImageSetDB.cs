namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// Returns the created set, which callers should use in place of the argument.
    /// </summary>
    public interface IAddImageSetDB : IQueryContexts
    {
        /// <summary>
        /// Create an ImageSet
        /// </summary>
        /// <param name="imset">ImageSetDescriptor</param>
        /// <returns>Created ImageSetDescriptor</returns>
        ICycloneImageSet AddImageSet(ICycloneImageSet imset);
    }
}
