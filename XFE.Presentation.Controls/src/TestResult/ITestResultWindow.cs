namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>
    /// The test result message window; the dialog service finds it by this contract.
    /// </summary>
    public interface ITestResultWindow : IWidgetPopupWindow
    {
    }
}
