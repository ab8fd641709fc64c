// Test helper: the System.Windows types of the message box and window signatures, a message box that answers OK, and the window members the status widget's dialogs use (owner, start location, shown as a dialog) and the dialogs that close themselves (the main window's owned windows), for Mono runs only.
using System.Collections;
using System.Collections.Generic;

namespace System.Windows
{
    public enum MessageBoxButton { OK = 0, OKCancel = 1, YesNoCancel = 3, YesNo = 4 }

    public enum MessageBoxImage { None = 0, Hand = 16, Stop = 16, Error = 16, Question = 32, Exclamation = 48, Warning = 48, Asterisk = 64, Information = 64 }

    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    /// <summary>No screen under Mono: the box closes at once with OK.</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption) => MessageBoxResult.OK;
    }

    public class FrameworkElement
    {
        /// <summary>The view model a view shows, which the regions and frames look a view's model up by.</summary>
        public object DataContext { get; set; }
    }

    public enum WindowStartupLocation { Manual = 0, CenterScreen = 1, CenterOwner = 2 }

    public class Window : FrameworkElement
    {
        public Window Owner { get; set; }

        public WindowStartupLocation WindowStartupLocation { get; set; }

        /// <summary>No screen under Mono: the window closes at once, with no answer.</summary>
        public bool? ShowDialog() => null;

        public void Close()
        {
        }

        public bool IsActive { get; }

        /// <summary>No window is shown under Mono, so none is owned.</summary>
        public WindowCollection OwnedWindows { get; } = new WindowCollection();
    }

    public sealed class WindowCollection : ICollection
    {
        private readonly List<Window> _windows = new List<Window>();

        public Window this[int index] => _windows[index];

        public int Count => _windows.Count;

        public bool IsSynchronized => false;

        public object SyncRoot => _windows;

        public void CopyTo(Array array, int index) => ((ICollection)_windows).CopyTo(array, index);

        public IEnumerator GetEnumerator() => _windows.GetEnumerator();
    }
}
