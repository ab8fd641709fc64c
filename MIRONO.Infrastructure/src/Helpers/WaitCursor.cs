using System;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// Shows the wait cursor on the calling UI thread until that thread is idle again. A thread
    /// without a dispatcher has no cursor to show.
    /// </summary>
    public static class WaitCursor
    {
        /// <summary>True from Show until the UI thread is idle again.</summary>
        public static bool IsBusy { get; private set; }

        public static void Show()
        {
            var dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
            if (dispatcher != null)
            {
                Show(dispatcher);
            }
        }

        private static void Show(Dispatcher dispatcher)
        {
            IsBusy = true;
            Mouse.OverrideCursor = Cursors.Wait;
            dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => { Mouse.OverrideCursor = null; IsBusy = false; }));
        }
    }
}
