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
        Other,
        // The directory cache (073) keeps recent folders as File and favourites as Favorite; the
        // file views (051) read them as RecentFile and FavoriteFile.
        FavoriteFile = Favorite,
        File = Recent,
        RecentAssaysFile = 6,
        RecentFile = Recent
    }
}
