namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// The plate QC (NBQC) results window; the dialog service finds it by this contract.
    /// </summary>
    public interface INBQCTestResultWindow : IWidgetPopupWindow
    {
    }
}
