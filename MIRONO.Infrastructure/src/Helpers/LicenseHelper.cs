/*
 * Wraps a native license checkout library and a file-based demo scheme for product features.
 * License files sit in the configured license directory as the feature name plus .lic. Validation
 * checks a feature out and at once checks it back in, and a file that passes is copied into that
 * directory. Without a license, a demo starts by writing an encrypted timestamp to a hidden
 * featureName.chk file in the data directory, and the days left are computed from that stamp.
 * Dialog helpers offer a demo or report its status, and a formatter summarizes licensed and demo
 * features.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using Microsoft.Win32;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Licensing;

namespace MIRONO.Infrastructure.Helpers
{
    public class LicenseHelper
    {
        #region flexnet interop
        /// <summary>
        /// CheckOut returns an error code and reports days to expiry and a flag through out
        /// parameters; callers here treat error code 0 as success.
        /// </summary>
        [DllImport(@"Support\flexera_test.dll")]
        static extern int CheckOut(string ft_name, string ft_version, string licpath, out int expirDays, out int dflag);

        [DllImport(@"Support\flexera_test.dll")]
        private static extern int CheckIn(string ft_name);
        #endregion

        /// <summary>
        /// Checks the feature out at fixed version 1.0, from the given file or the feature's
        /// default .lic path. A null feature skips native code and returns error code 0, dflag 0
        /// and expiry -1, in constructor order as at the final return. A missing file returns null.
        /// The feature stays checked out until CheckInFlexeraLicense is called.
        /// </summary>
        public static FlexeraCheckOut CheckOutFlexeraLicense(string feature, string file = null)
        {
            if (feature == null)
            {
                return new FlexeraCheckOut(0, 0, -1);
            }

            if (file == null)
            {
                file = GetLicensePath(feature);
            }

            if (!File.Exists(file)) return null;

            int expireDays;
            int dFlag;

            TraceHelper.WriteInfo("CheckOutFlexeraLicense; Checking out feature " + feature + " from " + file);
            int errorCode = CheckOut(feature, "1.0", file, out expireDays, out dFlag);
            TraceHelper.WriteInfo(String.Format("CheckOutFlexeraLicense; Checkout returned {0} and expiredays {1} and dflag {2}", errorCode, expireDays, dFlag));
            return new FlexeraCheckOut(errorCode, dFlag, expireDays);
        }

        /// <summary>
        /// Releases a feature taken by CheckOutFlexeraLicense and passes the native result code
        /// back unchanged.
        /// </summary>
        public static int CheckInFlexeraLicense(string featureName)
        {
            return CheckIn(featureName);
        }

        /// <summary>
        /// Returns 0 if the license is valid
        /// </summary>
        /// <param name="filename"></param>
        /// <returns>FlexeraReturn</returns>
        public static int ValidateLicenseFile(string featurename, string filename, out int dflag)
        {
            // Checking in straight after checking out means validation does not leave the feature
            // held.
            FlexeraCheckOut cout = CheckOutFlexeraLicense(featurename, filename);
            CheckInFlexeraLicense(featurename);
            dflag = cout.DFlag;
            return cout.ErrorCode;
        }
        #region Registry Manipulation
        /// <summary>
        /// Blanks the per-user license search path value; any failure, including an absent key, is
        /// only logged.
        /// </summary>
        private static void ClearFlexLMPath()
        {
            try
            {
                var persistentKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\FLEXlm License Manager", RegistryRights.SetValue);
                persistentKey.SetValue("LANNOFEN_LICENSE_FILE", "");
            }
            catch (Exception)
            {
                TraceHelper.WriteError("ClearFlexLMPath; Could not clear FLEXlm search path.");
            }
        }
        #endregion

        #region File License Locations

        /// <summary>
        /// For example, license directory C:\Lic and feature abc give C:\Lic\abc.lic.
        /// </summary>
        public static String GetLicensePath(string featureName)
        {
            return Path.Combine(XfeSettings.LicenseDirectory, featureName + ".lic");
        }

        #endregion

        #region Feature License Manipulation

        /// <summary>
        /// Validates the candidate file and, on success, installs it as the feature's license file;
        /// any exception is logged and the method returns false.
        /// </summary>
        public static bool LicenseFeatureWithFile(string featureName, string file)
        {
            try
            {
                var checkoutResult = CheckOutFlexeraLicense(featureName, file);
                CheckInFlexeraLicense(featureName);
                // A non-zero checkout code rejects the file before anything in the license
                // directory is touched.
                if ((checkoutResult.ErrorCode) != 0) return false;
                var destFile = GetLicensePath(featureName);
                // File.Copy without an overwrite flag throws when the target exists, so the old
                // license is deleted first.
                if (File.Exists(destFile))
                    File.Delete(destFile);

                File.Copy(file, GetLicensePath(featureName));
                
                return true;

            }
            catch (Exception ex)
            {
                TraceHelper.WriteError("LicenseFeatureWithFile; Exception While attempting to save " + file +
                                       " as license file for " + featureName + ": " + ex.Message);
            }
            return false;
        }

        #endregion
        #region Demo Handling
        /// <summary>
        /// Looks for .chk file, and either reports the demo days left, or calls StartDemo() to create a new .chk file.
        /// </summary>
        /// <param name="featureName"></param>
        /// <param name="daysleft"></param>
        /// <param name="autostart"></param>
        /// <returns></returns>
        public static bool ValidateDemo(string featureName, out int daysleft, bool autostart = false)
        {
            DateTime? demostart = GetFeatureDemoStart(featureName);

            // An existing stamp counts as a started demo and returns true even when the days left
            // are negative, meaning the demo has expired.
            if (demostart.HasValue)
            {
                daysleft = GetDemoDaysLeft(demostart.Value);
                return true;
            }

            // With no stamp yet, the full duration is reported as what a new demo would give.
            daysleft = (int)XfeSettings.DemoDurationDays;

            if (autostart)
            {
                StartDemo(featureName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Whole elapsed days are subtracted. With a 30-day duration, a start 10.9 days ago gives
        /// 30 - 10 = 20, and 31.5 days ago gives -1.
        /// </summary>
        private static int GetDemoDaysLeft(DateTime dstarted)
        {
            var dt = DateTime.Now.Subtract(dstarted);
            return ((int)XfeSettings.DemoDurationDays) - dt.Days;
        }
        public static bool AskDemo(string featureName, string productName, IDialogService dialogService)
        {
            int dayslleft;
            // The return value is ignored; only the day count matters. It is the full duration
            // when no demo exists, or the remaining days of a running one.
            ValidateDemo(featureName, out dayslleft, false);
            // Zero days left still offers the demo; only a negative count, an expired demo, leads
            // to the error dialog.
            if (dayslleft >= 0)
            {
                bool result = dialogService.Question("Activate Demo?",
                    String.Format(
                        "Would you like to enable a {0}-day demo of {1}? This will require {2} to restart.",
                        dayslleft, productName, XfeHelper.GetApplicationTitle()), "Restart", "Cancel");
                if (result)
                {
                    // StartDemo keeps an existing stamp, so accepting while a demo is running does
                    // not restart its clock.
                    StartDemo(featureName);
                    return true;
                }
                else
                {
                    return false;
                }
                
            }
            else
            {
                dialogService.ShowError("Demo unavailable",
                                        "No valid " + productName +
                                        " license was selected and no demo is available. Please contact Agilent Technical Support for assistance.");
                return false;
            }
        }
        public static void DemoAlert(string featureName, string productName, int timeleft, IDialogService ds)
        {
            // Outside the process named XFE nothing is logged or shown.
            if (Process.GetCurrentProcess().ProcessName != "XFE")
            {
                return;
            }

            string contactStatement = "Please contact Agilent Cell Analysis Technical Support for instructions on how to obtain and install your official license file.  The licensing process will need the code specified below. \r\n\r\nMAC Address: " + XfeHelper.GetActiveConnectionMACAddress();

            // A positive count reports the days left, zero reports the last day, and a negative
            // count reports expiry. Each case is logged even when no dialog service is given.
            if (timeleft > 0)
            {
                TraceHelper.WriteWarning(string.Format("DemoAlert; Starting with demo license of {0}. {1} days remaining.", featureName, timeleft));

                if (ds != null)
                {
                    ds.Show(productName + " Demo", string.Format("There are {0} days remaining in your demo license of {1}. ", timeleft,productName) + contactStatement, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                } 
            }
            else if (timeleft == 0)
            {
                TraceHelper.WriteWarning(string.Format("DemoAlert; Starting with demo license of {0}. {1} days remaining.", featureName, timeleft));

                if (ds != null)
                {
                    ds.Show(productName + " Demo", string.Format("This is the last day of your demo license of {0}! ", productName) + contactStatement, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                }
            }
            else
            {
                TraceHelper.WriteWarning(string.Format("DemoAlert; Demo license of {0} has expired and no license file found.", featureName));

                if (ds != null)
                {
                    ds.Show(productName + " Demo", string.Format("Your demo license of {0} has expired, and no license file was found. ", productName) + contactStatement, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }
        /// <summary>
        /// Stamps the demo start of the feature, unless its demo has already been started.
        /// </summary>
        /// <param name="featureName"></param>
        public static void StartDemo(string featureName)
        {
            // The demo is identified only by the presence of featureName.chk in the data
            // directory; its content is not checked here.
            var file = Path.Combine(XfeSettings.DataDirectory, featureName + ".chk");
            var check = new FileInfo(file);
            if (check.Exists)
            {
                TraceHelper.WriteInfo("StartDemo; Resuming demo of " + featureName);
                return;
            }

            TraceHelper.WriteInfo(string.Format("StartDemo; User started {0}-day demo of {1}", XfeSettings.DemoDurationDays, featureName));

            StampFeatureDemoStart(featureName);
        }

        private static void StampFeatureDemoStart(string featureName)
        {
            var file = Path.Combine(XfeSettings.DataDirectory, featureName + ".chk");
            var check = new FileInfo(file);

            // An existing stamp is never overwritten, so a repeated call cannot move the demo
            // start forward.
            if (check.Exists) return;

            // The round-trip O format keeps the offset and kind, and the parse below, with
            // RoundtripKind, reads it back. The result can then be subtracted from DateTime.Now.
            var qqq = RijndaelSecurity.Encrypt(DateTime.Now.ToString("O"));
            using (var sw = check.CreateText())
            {
                sw.WriteLine(qqq);
                sw.Flush();
            }
            // The assignment replaces all attributes with Hidden alone.
            check.Attributes = FileAttributes.Hidden;
        }


        private static DateTime? GetFeatureDemoStart(string featurename)
        {
            var file = Path.Combine(XfeSettings.DataDirectory, featurename + ".chk");

            var check = new FileInfo(file);
            if (check.Exists)
            {
                // Setting Normal clears Hidden and any read-only flag before reading. The file is
                // not hidden again afterwards.
                check.Attributes = FileAttributes.Normal;

                using (var sw = check.OpenText())
                {
                    var line = sw.ReadLine();
                    // Only the first line is read. A stamp that fails to decrypt or parse throws
                    // to the caller rather than returning null.
                    var time = DateTime.Parse(RijndaelSecurity.Decrypt(line), CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind);
                    return time;
                }
            }

            return null;
        }

        #endregion
        
        #region Assay to feature list
        /// <summary>
        /// Convenience method to build user-facing string of licensed assays
        /// </summary>
        /// <param name="LicensedProducts"></param>
        /// <returns></returns>
        public static string GetAssayFeatureListString(IEnumerable<ILicenseUsage> LicensedProducts)
        {
            if (LicensedProducts == null) { return string.Empty; }

            var stringBuilder = new StringBuilder();

            foreach (var licensedProduct in LicensedProducts)
            {
                if (licensedProduct.License == null) continue;
                // A feature that is both licensed and demo is listed as Valid.
                if (licensedProduct.License.IsLicensed || licensedProduct.License.IsDemo)
                {
                    var status = licensedProduct.License.IsLicensed ? "Valid" : "Demo";

                    stringBuilder.Append(licensedProduct.FeatureName + "|" + status + ";");
                }
            }

            // The trailing separator is dropped. For example, A licensed and B in demo give
            // A|Valid;B|Demo, and no matching features give an empty string.
            return (stringBuilder.Length < 1) ? string.Empty : stringBuilder.ToString(0, stringBuilder.Length - 1);
        }
        #endregion
    }
}
