namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// The status widget's message box window; the dialog service finds and closes it by this contract.
    /// </summary>
    public interface IMessageBoxWindow : IWidgetPopupWindow
    {
    }
}
