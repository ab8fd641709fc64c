/*
 * General helpers that the program's parts call directly. They search the WPF visual tree, render
 * a control to a bitmap and encode it as JPEG, and query the network, drives, the registry, the
 * Windows time service and file access rules. Every method is static and keeps no state. The
 * output of GetBitmapImageOfUserControl can be passed to GetJpgFromImage to get bytes.
 * StopTimeService and StartTimeService both block until the service reaches the target status or
 * the wait runs out.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace MIRONO.Infrastructure.Helpers
{
    /// <summary>
    /// Helpers shared by the program's parts: the visual tree, images of controls, drives, the network
    /// and the installation.
    /// </summary>
    public static partial class XfeHelper
    {
        /// <summary>
        /// Searches depth first: each child is tested, then its whole subtree is searched before
        /// the next sibling, so the first match in tree order is returned. The parent itself is
        /// never tested, and the result is null when nothing matches.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T found = child as T ?? FindVisualChild<T>(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Walks up from child itself, testing each element and then its DataContext, so it can
        /// return a view model as well as a control. For example, with T a view model type, it
        /// returns the DataContext of the first element up the tree that holds one of that type.
        /// </summary>
        public static T FindAncestor<T>(this DependencyObject child) where T : class
        {
            for (DependencyObject current = child; current != null; current = VisualTreeHelper.GetParent(current))
            {
                T found = current as T ?? (current as FrameworkElement)?.DataContext as T;
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>The entry program's product name, else its assembly name.</summary>
        public static string GetApplicationTitle()
        {
            // GetEntryAssembly is null when the code is called from an unmanaged host, hence the
            // fallback to this library's own assembly.
            Assembly entry = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var product = entry.GetCustomAttributes(typeof(AssemblyProductAttribute), false).OfType<AssemblyProductAttribute>().FirstOrDefault();
            return product != null && !string.IsNullOrEmpty(product.Product) ? product.Product : entry.GetName().Name;
        }

        /// <summary>The MAC address of the first network interface that is up and not a loopback, or empty.</summary>
        public static string GetActiveConnectionMACAddress()
        {
            // Interfaces come in the order the system lists them, so when a wired and a wireless
            // adapter are both up, that order decides which one is used.
            NetworkInterface active = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            // Bytes are joined as two-digit upper-case hex separated by dashes, such as
            // 00-1A-2B-3C-4D-5E; an interface without a hardware address gives an empty string.
            return active == null ? string.Empty : string.Join("-", active.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
        }

        public static bool IsOnline()
        {
            // True when any interface other than loopback or tunnel is up; this does not test
            // whether any server can be reached.
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public static bool IsUSBDrive(DriveInfo drive)
        {
            // Only the drive type is checked, so any removable drive counts, and a null drive
            // gives false.
            return drive != null && drive.DriveType == DriveType.Removable;
        }

        /// <summary>When the named product was installed, from the uninstall entries of the registry, or null.</summary>
        public static DateTime? GetInstallationDate(string productName)
        {
            try
            {
                // The registry view depends on the process: a 32-bit process on 64-bit Windows is
                // redirected to the WOW6432Node uninstall entries.
                using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (uninstall == null) return null;
                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey product = uninstall.OpenSubKey(name))
                        {
                            // DisplayName is compared ignoring case. product is null when a subkey
                            // can't be opened, and then the comparison fails and the search goes
                            // on.
                            if (string.Equals(product?.GetValue("DisplayName") as string, productName, StringComparison.OrdinalIgnoreCase))
                            {
                                DateTime installed;
                                string date = product.GetValue("InstallDate") as string;
                                // The first matching product ends the search. InstallDate must be
                                // eight digits in yyyyMMdd form; a missing or differently
                                // formatted date returns DateTime.MinValue instead of null, so
                                // callers can tell "found but undated" from "not found".
                                return DateTime.TryParseExact(date, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out installed) ? installed : DateTime.MinValue;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any registry error, such as denied access, ends the search and falls through to
                // null.
                Diagnostics.ExceptionHelper.Ignore(ex);
            }
            return null;
        }

        public static BitmapSource GetBitmapImageOfUserControl(FrameworkElement element, double dpiX, double dpiY)
        {
            if (element == null) return null;
            // Size in pixels is the size in device-independent units scaled by dpi over 96 and
            // rounded up; an element 100.5 units wide at 144 dpi gives ceil(150.75) = 151 pixels.
            int width = (int)Math.Ceiling(element.ActualWidth * dpiX / 96d);
            int height = (int)Math.Ceiling(element.ActualHeight * dpiY / 96d);
            // Math.Max keeps each side at least 1, because RenderTargetBitmap rejects a zero size,
            // which an element not yet laid out would give.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(Math.Max(width, 1), Math.Max(height, 1), dpiX, dpiY, PixelFormats.Pbgra32);
            // The element is drawn as it was last laid out; one with zero ActualWidth and
            // ActualHeight yields a blank 1x1 image.
            bitmap.Render(element);
            return bitmap;
        }

        public static byte[] GetJpgFromImage(BitmapSource image)
        {
            if (image == null) return null;
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            // The encoder's default quality is used.
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                // ToArray copies the bytes out before the stream is disposed.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The Windows time service, which the controller pauses while a protocol runs on the instrument.
        /// </summary>
        private const string TimeServiceName = "W32Time";

        public static bool IsTimeServiceRunning()
        {
            // A new ServiceController is made on each call, so Status is always current; a service
            // that doesn't exist makes Status throw.
            using (ServiceController service = new ServiceController(TimeServiceName))
            {
                return service.Status == ServiceControllerStatus.Running;
            }
        }

        public static void StopTimeService()
        {
            using (ServiceController service = new ServiceController(TimeServiceName))
            {
                service.Stop();
                // Waits up to 60 seconds; if the service hasn't stopped by then, WaitForStatus
                // throws a TimeoutException instead of returning.
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
            }
        }

        public static void StartTimeService()
        {
            using (ServiceController service = new ServiceController(TimeServiceName))
            {
                service.Start();
                // Same 60-second limit as StopTimeService, and the same exception when the service
                // does not reach Running in time.
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
            }
        }

        /// <summary>
        /// Makes the current user the owner of a file; false when that is refused.
        /// </summary>
        public static bool TakeFileOwnership(string path)
        {
            try
            {
                // The owner is changed in the descriptor that was read and takes effect only when
                // SetAccessControl writes it back. Any failure, including a missing file or
                // lacking rights, returns false.
                var security = File.GetAccessControl(path);
                security.SetOwner(System.Security.Principal.WindowsIdentity.GetCurrent().User);
                File.SetAccessControl(path, security);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Gives the current user full control of a file; false when that is refused.
        /// </summary>
        public static bool SetFullControl(string path)
        {
            try
            {
                var security = File.GetAccessControl(path);
                // Adds an allow rule for the current user's SID and keeps the existing rules. No
                // inheritance flags are set, so on a file the rule covers that file alone.
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User,
                    System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                File.SetAccessControl(path, security);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
