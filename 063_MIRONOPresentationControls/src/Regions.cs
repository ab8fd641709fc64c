namespace MIRONO.Presentation.Controls
{
    /// <summary>
    /// Regions enumerated type defining available shell container regions
    /// </summary>
    public enum Regions
    {
        /// <summary>
        /// Region names come from these members, so renaming one changes the region that views are
        /// placed into.
        /// </summary>
        WorkspaceRegion,
        HomeRegion,
        LibraryRegion,
        MainRegion,
        RibbonTabRegion
    }
}
