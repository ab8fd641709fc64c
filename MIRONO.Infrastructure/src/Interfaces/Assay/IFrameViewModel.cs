namespace MIRONO.Infrastructure.Interfaces.Assay
{
    /// <summary>
    /// Interface for classes defining the viewmodel of the design/runtime view
    /// </summary>
    public interface IFrameViewModel : System.IDisposable
    {
        /// <summary>
        /// Assay currently viewed
        /// </summary>
        string AssayId { get; }
        /// <summary>
        /// Initialize the viewmodel with an assay
        /// </summary>
        void Initialize(IXfeAssay assay);

    }
}
