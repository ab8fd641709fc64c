namespace Xfe.Instruments.XFph.ViewModels
{
    /// <summary>
    /// Marks the XFp Hypoxia options page.
    /// </summary>
    public interface IXfpHOptions
    {
    }
}
