namespace Xfe.Instruments.Xf96Ph.ViewModels
{
    /// <summary>
    /// Marks the Seahorse XF Pro Hypoxia options page.
    /// </summary>
    public interface IRalriVikOptions
    {
    }
}
