namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// The barcode wand test window; the dialog service finds it by this contract.
    /// </summary>
    public interface IBarcodeWandTest : IWidgetPopupWindow
    {
    }
}
