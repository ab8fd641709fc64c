using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;

namespace Xfe.Services.File
{
    /// <summary>
    /// Shows the wait cursor on the calling UI thread until that thread is idle again. A thread
    /// without a dispatcher has no cursor to show.
    /// </summary>
    internal static class WaitCursor
    {
        public static void Show()
        {
            var dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
            if (dispatcher != null)
            {
                Show(dispatcher);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Show(Dispatcher dispatcher)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => Mouse.OverrideCursor = null));
        }
    }
}
