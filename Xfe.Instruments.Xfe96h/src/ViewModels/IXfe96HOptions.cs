namespace Xfe.Instruments.Xfe96h.ViewModels
{
    /// <summary>
    /// Marks the XFe96 Hypoxia options page.
    /// </summary>
    public interface IXfe96HOptions
    {
    }
}
