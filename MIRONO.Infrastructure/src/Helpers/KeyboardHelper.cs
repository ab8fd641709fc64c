using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Input;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Infrastructure.Helpers
{
    public class KeyboardHelper
    {
        private const int WM_USER = 0X0400;
        private const int WM_CSKEYBOARD = WM_USER + 0x00C0;
        private const int WM_CSKEYBOARDMOVE = WM_USER + 0X00C1;
        private const int WM_CSKEYBOARDRESIZE = WM_USER + 0X00C5;
        private const int WM_COPYDATA = 0x004A;

        [DllImport("user32.dll")]
        private static extern int FindWindow(string className, string windowName);

        [DllImport("User32.DLL")]
        private static extern bool PostMessage(int hWnd, int msg, int wParam,
            int lParam);

        [DllImport("User32.dll")]
        private static extern int SendMessage(int hWnd, int Msg, int wParam,
            ref COPYDATASTRUCT lParam);

        /// <summary>
        /// The editing and navigation keys (Back, Delete, Tab and the arrows), which a numeric
        /// field's key filter lets through beside the digits and the decimal key.
        /// </summary>
        public static bool IsEditingKey(Key key)
        {
            return key == Key.Back || key == Key.Delete || key == Key.Tab ||
                   key == Key.Left || key == Key.Right ||
                   key == Key.Up || key == Key.Down;
        }

        public static void LockKeyboardOptions(bool onOff)
        {
        }
        /// <summary>
        /// Shortcut to switch to keyboard layout "KioskWeb" and show the panel.
        /// </summary>
        public static void ShowKeyboard()
        {
            SwitchKeyboards("KioskWeb");
        }
        /// <summary>
        /// Resets the keyboard to the standard layout on next display.
        /// </summary>
        public static void ResetKeyboard()
        {
            SwitchKeyboards("KioskWeb", false);
        }

        /// <summary>
        /// Actually closes the HVK instance.
        /// </summary>
        public static void HideKeyboard()
        {
            // Have to reference the other app too... too bad...
            int hWnd = FindWindow("TFirstForm", "hvkFirstForm");
            if (hWnd > 0)
            {
                // wParam 2 on the keyboard message hides the panel, while SwitchKeyboards posts 1
                // to show it.
                PostMessage(hWnd, WM_CSKEYBOARD, 2, 0);
            }
        }

        /// <summary>
        /// Switches to the digit keypad layout, and shows it - does not start the actual app.
        /// </summary>
        public static void ShowNumericKeypad()
        {
            SwitchKeyboards("KioskPad");
        }

        /// <summary>
        /// Controls the switching of the keyboard text in the embedded keyboard.
        /// </summary>
        /// <param name="keyboardName"></param>
        /// <param name="Show"></param>
        static void SwitchKeyboards(string keyboardName, bool Show = true)
        {
            int hWnd = FindWindow("TFirstForm", "hvkFirstForm");

            // FindWindow returns 0 when the keyboard is not running, so nothing is sent in that
            // case.
            if (hWnd <= 0) return;

            // The move message carries only this one value, taken from the top location setting.
            int left = XfeSettings.KeyboardLocationTop;
            int width = XfeSettings.KeyboardSizeWidth;
            int height = XfeSettings.KeyboardSizeHeight;

            // Byte count in the system ANSI code page, which matches the LPStr marshalling of
            // lpData; "KioskWeb" gives 8 bytes.
            int bufPerCharSize = Encoding.Default.GetBytes(keyboardName).Length;

            COPYDATASTRUCT cdStruct;

            cdStruct.dwData = (IntPtr)1;
            cdStruct.lpData = keyboardName;
            // The receiving window reads cbData bytes, so the terminating null must be counted: 8
            // + 1 = 9 for "KioskWeb".
            cdStruct.cbData = bufPerCharSize + 1; // and Null char.

            // SendMessage blocks until the layout name has been handled, so the move, resize and
            // show messages posted after it act on the new layout.
            SendMessage(hWnd, WM_COPYDATA, 0, ref cdStruct);

            PostMessage(hWnd, WM_CSKEYBOARDMOVE, 0, left);
            PostMessage(hWnd, WM_CSKEYBOARDRESIZE, width, height);

            if (Show)
                PostMessage(hWnd, WM_CSKEYBOARD, 1, 0);
        }

        /// <summary>
        /// Actually closes the HVK instance.
        /// </summary>
        public static void HideNumericKeypad()
        {
            // No window check here; when the keyboard is absent the post goes to handle 0.
            PostMessage(FindWindow("TFirstForm", "hvkFirstForm"),
                WM_CSKEYBOARD, 2, 0);
        }

        /// <summary>
        /// Kills the keyboard application so that it can be restarted.
        /// </summary>
        public static void KillKeyboard()
        {
            Process[] kbs = Process.GetProcessesByName("hvk");
            foreach (Process kb in kbs)
            {
                try
                {
                    kb.Kill();
                    // Waits up to 2.5 s so a restart does not find the old process still alive.
                    kb.WaitForExit(2500);
                }
                catch (Exception)
                {
                    TraceHelper.WriteWarning("KillKeyboard; Unable to kill existing keyboard process.");
                }
            }

        }

        /// <summary>
        /// Attempts to start the emulated keyboard from its install location.
        /// </summary>
        public static void StartKeyboard()
        {
            EventWaitHandle connectionWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            string path = @"C:\Program Files (x86)\HotVirtualKeyboard";
            string name = "hvk.exe";
            string fullname = Path.Combine(path, name);
            if (File.Exists(fullname))
            {
                try
                {
                    // The relative file name resolves against WorkingDirectory, which must stay
                    // equal to the path checked above.
                    ProcessStartInfo startInfo = new ProcessStartInfo { FileName = @"hvk.exe", WorkingDirectory = @"C:\Program Files (x86)\HotVirtualKeyboard" };
                    Process proc = new Process { StartInfo = startInfo };
                    proc.Start();

                    connectionWaitHandle.Reset();
                    // Nothing signals this handle, so this acts as a fixed wait of 1 s before
                    // waiting for input idle.
                    connectionWaitHandle.WaitOne(1000);
                    proc.WaitForInputIdle();

                    // The keyboard is started hidden; ShowKeyboard or ShowNumericKeypad brings it
                    // up later.
                    HideKeyboard();
                }
                catch (Exception ex)
                {
                    TraceHelper.WriteError(string.Format("StartKeyboard; Exception While trying to start virtual keyboard: {0}", ex));
                }
            }
            else
            {
                TraceHelper.WriteWarning("StartKeyboard; Virtual Keyboard is not installed on this device.");
            }
        }

        /// <summary>
        /// Field order and types follow the Win32 COPYDATASTRUCT layout that WM_COPYDATA expects.
        /// </summary>
        struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }
    }
}
