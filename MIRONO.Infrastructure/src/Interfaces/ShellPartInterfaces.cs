namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>A part shown on the shell's About page; parts are ordered by their export order.</summary>
    public interface IAboutApplication
    {
    }

    /// <summary>A part shown on the shell's What's New page.</summary>
    public interface IWhatsNewApplication
    {
    }

    /// <summary>The dialog that runs the instrument's test assay.</summary>
    public interface IRunTestAssayView
    {
    }
}
