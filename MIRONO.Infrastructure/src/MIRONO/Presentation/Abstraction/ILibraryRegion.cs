namespace MIRONO.Presentation.Abstraction
{
    /// <summary>
    /// Interface depicting a region that lives within the library
    /// from which it has acess to the library's assay data context instance
    /// and behaviors.
    /// </summary>
    public interface ILibraryRegion
    {
        /// <summary>
        /// Data Context
        /// </summary>
        object DataContext { get; }
    }
}
