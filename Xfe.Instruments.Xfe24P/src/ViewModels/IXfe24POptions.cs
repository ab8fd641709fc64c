namespace Xfe.Instruments.Xfe24P.ViewModels
{
    /// <summary>
    /// Marks the Seahorse XF Flex options page.
    /// </summary>
    public interface IXfe24POptions
    {
    }
}
