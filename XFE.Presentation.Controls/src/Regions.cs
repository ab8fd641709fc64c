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
        RibbonTabRegion,
        // Regions the shell, design, analysis and runtime views are placed into.
        AssayDetailsView,
        AssayWorkspaceRegion,
        CONTENT,
        CommandRegion,
        Content,
        Dashboard,
        DesignContent,
        Document,
        DocumentRegion,
        EditBay,
        GroupWellMonitorFrame,
        HOME,
        Library,
        MainScreen,
        NavigationRegion,
        Ribbon,
        STARTUP,
        SlideInContainerRegion,
        Title,
        AssayRunner
    }
}
