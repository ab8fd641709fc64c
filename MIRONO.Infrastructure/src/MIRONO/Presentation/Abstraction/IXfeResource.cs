namespace MIRONO.Presentation.Abstraction
{
    /// <summary>
    /// contract used by resource dictionaries within xfe to load
    /// its resources.
    /// </summary>
    public interface IXfeResource
    {
        /// <summary>
        /// Loads the implementer's resources.
        /// </summary>
        void LoadResources();
    }
}
