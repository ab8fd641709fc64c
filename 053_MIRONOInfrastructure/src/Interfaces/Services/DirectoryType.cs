namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// Enumerated type of directory to return to a view when there is a call to an ISelectDirectory service
    /// </summary>
    public enum DirectoryType
    {
        /// <summary>
        /// DirectoryType tells what kind of directory list a directory selection service returns.
        /// </summary>
        System,
        Recent,
        Favorite,
        Other
    }
}
