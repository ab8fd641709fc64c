namespace Xfe.Instruments.Xfe24Ph.ViewModels
{
    /// <summary>
    /// Marks the Seahorse XF Flex Hypoxia options page.
    /// </summary>
    public interface IXfe24PHOptions
    {
    }
}
