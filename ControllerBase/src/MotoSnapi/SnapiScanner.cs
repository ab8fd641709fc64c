// Stand-in for the SNAPI (Motorola USB scanner) wrapper: the native driver is not part of this build, so no scanner is ever attached.
using System;
using System.Collections.Generic;
using System.Threading;

namespace MotoSnapi
{
    /// <summary>
    /// Loads the native SNAPI library. It is not shipped here, so loading fails and the barcode
    /// controller stays disconnected.
    /// </summary>
    public static class SnapiDLL
    {
        public static bool Load()
        {
            return false;
        }
    }

    /// <summary>
    /// One attached SNAPI scanner. With no native driver the list of attached scanners is empty.
    /// </summary>
    public class SnapiScanner : IDisposable
    {
        private static readonly List<SnapiScanner> _attached = new List<SnapiScanner>();

        private bool _claimed;

        public static bool KillMessageThread { get; set; }

        public static bool MessageInterceptorThreadActive { get; set; }

        public static IEnumerable<SnapiScanner> AttachedScanners
        {
            get { return _attached; }
        }

        /// <summary>
        /// Runs until KillMessageThread is set; the native messages it would pump never come.
        /// </summary>
        public static void MessageInterceptorThread(object state)
        {
            MessageInterceptorThreadActive = true;
            while (!KillMessageThread)
            {
                Thread.Sleep(100);
            }
            MessageInterceptorThreadActive = false;
        }

        public event EventHandler Decoded;
        public event EventHandler HaveImage;
        public event EventHandler TimedOut;

        public bool IsValid
        {
            get { return _claimed && _attached.Contains(this); }
        }

        public bool Trigger
        {
            set
            {
                if (!IsValid)
                {
                    throw new ScannerInvalidException();
                }
                if (value && TimedOut != null)
                {
                    TimedOut(this, EventArgs.Empty);
                }
            }
        }

        public bool Claim()
        {
            _claimed = _attached.Contains(this);
            return _claimed;
        }

        public void Release()
        {
            _claimed = false;
        }

        public bool SetParam(int param, int value)
        {
            return IsValid;
        }

        public void Snapshot()
        {
            if (!IsValid)
            {
                throw new ScannerInvalidException();
            }
        }

        public void Dispose()
        {
            Release();
        }
    }
}
