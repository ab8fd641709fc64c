namespace MIRONO.Infrastructure.Interfaces
{
    /// This interface is the technique used to allow certain widgets to not close when the documents asynchronously complete.
    /// The classes that implement this interface with DoNotCloseWindowAutomatically = true need to know when to close on there own.
    public interface IWidgetPopupWindow
    {
        /// <summary>
        /// When true, the implementer must close the window itself.
        /// </summary>
        bool DoNotCloseWindowAutomatically { get; }
    }
}
