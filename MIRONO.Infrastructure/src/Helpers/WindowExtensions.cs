using System.Windows;
using System.Windows.Interop;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>Helpers on the program's own WPF windows.</summary>
    public static class WindowExtensions
    {
        /// <summary>Removes the system menu, and with it the close button, from a shown window.</summary>
        public static void HideCloseButton(this Window window)
        {
            XfeHelper.HideCloseButton(new WindowInteropHelper(window).Handle);
        }
    }
}
