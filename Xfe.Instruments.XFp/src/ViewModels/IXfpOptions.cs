namespace Xfe.Instruments.XFp.ViewModels
{
    /// <summary>
    /// Marks the XF HS Mini options page.
    /// </summary>
    public interface IXfpOptions
    {
    }
}
