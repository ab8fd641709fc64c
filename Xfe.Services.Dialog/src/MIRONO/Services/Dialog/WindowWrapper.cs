/*
 * Exposes a raw window handle through the Windows Forms IWin32Window interface, for APIs that take
 * an owner window in that form.
 */
using System;
using System.Windows.Forms;

namespace Mirono.Services.Dialog
{
    public class WindowWrapper : IWin32Window
    {
        private readonly IntPtr _hwnd;

        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        public IntPtr Handle
        {
            get { return _hwnd; }
        }
    }
}
