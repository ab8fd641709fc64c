using CommonServiceLocator;
using System;
using System.Diagnostics;
using System.ComponentModel;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Licensing;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Helpers;

namespace XFeAutomationService
{
    /// <summary>Provides XFeAutomationService support for reading and obtaining licenses.</summary>
    public class DiscoveryLicenseProvider : LicenseProvider
    {
        #region Methods

        /// <summary>Returns a license for the given instance and type of component.</summary>
        /// <remarks>
        /// Only grants licenses when running on the device or in the utility
        /// process. Uses Flexera to obtain a license; if no license file is
        /// found, creates a license using a trial.
        /// </remarks>
        /// <param name="context">
        /// Context information for the component, that describes the design and
        /// runtime environment.
        /// </param>
        /// <param name="type">
        /// A <see cref="T:System.Type" /> that represents the component.
        /// </param>
        /// <param name="instance">
        /// An <see cref="T:System.Object" /> that represents the component the
        /// license is requested for. This can be <c>null</c> .
        /// </param>
        /// <param name="allowExceptions">
        /// <c>true</c> If an exception should be throw when the component
        /// cannot be granted a valid license.
        /// </param>
        /// <returns>
        /// A valid <see cref="T:System.ComponentModel.License" />; if a
        /// valid license could not be granted, <c>null</c>.
        /// </returns>
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            // Licenses are granted only on the device or inside the XFe_Utility process; elsewhere
            // the component gets no license.
            string processName = Process.GetCurrentProcess().ProcessName;
            bool isUtility = false;
            if (processName == "XFe_Utility")
                isUtility = true;                

            if (!XfeSettings.IsRunningOnDevice && !isUtility)
            {
                return null;
            }

            // Components that do not expose ILicenseUsage carry no feature name, so no license can
            // be looked up.
            if (!(instance is ILicenseUsage licenseUsage))
            {
                return null;
            }

            // 1. Retrieve Flexera license manager details for the licensed component
            FlexeraCheckOut checkOut = LicenseHelper.CheckOutFlexeraLicense(licenseUsage.FeatureName);

            // 2. If the license file is valid, create and return a Flexera license
            if (checkOut != null)
            {
                // A zero error code means the checkout succeeded; any other code means a license
                // file exists but is unusable, and falling back to a trial is not allowed.
                if (checkOut.ErrorCode == 0)
                    return new FlexeraLicense(
                               licenseUsage.FeatureName, 
                               LicenseHelper.GetLicensePath(licenseUsage.FeatureName), 
                               checkOut.ExpirationDays, 
                               false);

                TraceHelper.WriteError(String.Format("GetLicense; License file error: {0}", checkOut.DFlag));
                return null;
            }

            // Reached only when no checkout result is returned, which is the sole path to the
            // trial.
            TraceHelper.WriteWarning("GetLicense; License file not found.");

            // 3. If trial hasn't expired, create and return a Flexera trial
            LicenseHelper.ValidateDemo(licenseUsage.FeatureName, out int trialDays, true);
            // The demo alert is shown before the expiry check, so the user is notified even when
            // the trial has run out.
            LicenseHelper.DemoAlert(licenseUsage.FeatureName, licenseUsage.LicensedProductName, trialDays, ServiceLocator.Current.GetInstance<IDialogService>());
            // Negative days means the trial has expired; zero still grants a trial license.
            if (trialDays < 0)
                return null;

            // The trial license has no license file path and is marked as a trial.
            return new FlexeraLicense(licenseUsage.FeatureName, string.Empty, trialDays, true);
        }

        #endregion Methods
    }
}
