namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    /// <summary>
    /// The image is added to the image set passed in.
    /// </summary>
    public interface IAddImageDB : IQueryContexts
    {
        /// <summary>
        /// Add an Image
        /// </summary>
        /// <param name="imgset">ImageSetDescriptor</param>
        /// <param name="img">ImageDescriptor</param>
        void AddImage(ICycloneImageSet imgset, ICycloneImage img);
    }
}
