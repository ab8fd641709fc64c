/*
 * Thin wrappers over user32 and the system shutdown command. The two power methods start the
 * shutdown command with a delay in seconds. The window methods take a handle, usually from
 * FindWindow, and change how that window is shown, styled or layered. IsAdministrator checks the
 * current process token for the Administrators role. No state is kept between calls, and apart
 * from FindWindow and ShowWindow the native results are dropped.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>The operating-system side of the helpers: shutting down, restarting, the windows of other programs and the user's rights.</summary>
    public static partial class XfeHelper
    {
        private const int SW_HIDE = 0;
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;
        /// <summary>
        /// A handle of -1 is the insert-after value SetWindowPos reads as topmost, which keeps the
        /// window above all non-topmost windows.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        /// <summary>
        /// These flags tell SetWindowPos to keep position and size, so the zero x, y, cx and cy
        /// passed by SetWindowOnTop are ignored and only the z-order changes.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002;

        /// <summary>
        /// EntryPoint lets the public wrappers below reuse the names FindWindow and ShowWindow;
        /// CharSet.Unicode binds the wide-character FindWindowW.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
        private static extern IntPtr NativeFindWindow(string className, string windowName);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool NativeShowWindow(IntPtr hwnd, int command);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDlgItem(IntPtr dialog, int itemId);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

        /// <summary>Shuts the machine down after the given seconds.</summary>
        public static void Shutdown(int delaySeconds)
        {
            // The delay goes straight into the /t argument, so 30 gives "shutdown /s /t 30".
            // UseShellExecute false together with CreateNoWindow keeps a console window from
            // appearing.
            Process.Start(new ProcessStartInfo("shutdown", "/s /t " + delaySeconds) { CreateNoWindow = true, UseShellExecute = false });
        }

        /// <summary>Restarts the machine after the given seconds.</summary>
        public static void Reboot(int delaySeconds)
        {
            Process.Start(new ProcessStartInfo("shutdown", "/r /t " + delaySeconds) { CreateNoWindow = true, UseShellExecute = false });
        }

        public static IntPtr FindWindow(string className, string windowName)
        {
            return NativeFindWindow(className, windowName);
        }

        public static bool ShowWindow(IntPtr hwnd, int command)
        {
            return NativeShowWindow(hwnd, command);
        }

        /// <summary>Hides one control of a dialog of another program.</summary>
        public static void HideDlgItem(IntPtr dialog, int itemId)
        {
            IntPtr item = GetDlgItem(dialog, itemId);
            // GetDlgItem returns zero when the dialog has no control with that id, and then
            // nothing is hidden.
            if (item != IntPtr.Zero) NativeShowWindow(item, SW_HIDE);
        }

        /// <summary>Removes the system menu, and with it the close button, from a window.</summary>
        public static void HideCloseButton(IntPtr hwnd)
        {
            // Reads the current style and clears only the WS_SYSMENU bit, leaving every other bit
            // as it was; a style of 0x00CF0000 becomes 0x00C70000.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }

        public static void SetWindowOnTop(IntPtr hwnd)
        {
            SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE);
        }

        public static bool IsAdministrator()
        {
            // The identity is disposed after the check. IsInRole looks at the token the process
            // runs with, so under UAC a non-elevated administrator gets false.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }





    }
}
