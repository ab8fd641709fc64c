namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// Define the information about an scanned image.
    /// </summary>
    public interface ICycloneImage
    {
        /// <summary>
        /// A unique identifier for the image set we belong to.
        /// </summary>
        long ImageSetID { get; }

        /// <summary>
        /// A name of the image.
        /// </summary>
        string Label { get; set; }
        
        /// <summary>
        /// The relative path to the image file.
        /// </summary>
        string Path { get; set; }

        /// <summary>
        /// Any additional information about the image.
        /// </summary>
        string Notes { get; set; }

        /// <summary>
        /// A Unique identifier for the REST service.
        /// </summary>
        long ID { get; set; }
    }
}
