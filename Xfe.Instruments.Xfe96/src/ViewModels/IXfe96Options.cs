namespace Xfe.Instruments.Xfe96.ViewModels
{
    /// <summary>
    /// Marks the XFe96 options page.
    /// </summary>
    public interface IXfe96Options
    {
    }
}
