namespace MIRONO.Presentation.Abstraction
{
    /// <summary>The dialog that shows the about page's diagnostics files (the zip of logs, processes and catalog).</summary>
    public interface IAboutApplicationView
    {
    }

    /// <summary>The dialog that shows what is new in this version at start-up.</summary>
    public interface IWhatsNewView
    {
    }
}
