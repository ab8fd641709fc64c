/*
 * Picks a set of compliance providers and hands out their feature interfaces. When imports are
 * satisfied on a device with compliant software turned on, it asks LicenseManager for a license,
 * which runs ComplianceServiceLicenseProvider against this class's feature name. Initialize then
 * chooses the OLSS providers or the Xfe providers from the license and the configuration setting,
 * and keeps the providers exported with that choice. Get<T> initializes on first use and returns
 * the first kept provider that implements T.
 */
namespace Xfe.Services.Compliance
{
    #region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.ComponentModel;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Licensing;

#endregion

    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IXfeComplianceService))]
    [Export(typeof(ILicenseUsage))]
    [LicenseProvider(typeof(ComplianceServiceLicenseProvider))]
    public class XfeComplianceService : IXfeComplianceService, IPartImportsSatisfiedNotification, ILicenseUsage
    {
        /// <summary>
        /// Every exported provider is kept as a Lazy, so only the providers chosen by Initialize
        /// are created.
        /// </summary>
        [ImportMany(typeof(IProvideComplianceFeatures))]
        private IEnumerable<Lazy<IProvideComplianceFeatures, IExportProvider>> ComplianceProviders { get; set; }

        [Import(typeof(IConfigurationService))]
        private IConfigurationService ConfigurationService { get; set; }

        private ICollection<IProvideComplianceFeatures> MyProviders { get; set; }

        public string LicensedProductName => XfeHelper.GetApplicationTitle() + " Networked Workstation";

        private ComplianceProvider ComplianceProvider { get; set; }
        public ILicense License { get; private set; }
        public string FeatureName => "SeahorseXFCompliance";

        public T Get<T>() where T : IProvideComplianceFeatures
        {
            // The first Get call runs Initialize. Initialize sets MyProviders before it calls Get
            // itself, so that inner call does not run Initialize again.
            if (MyProviders == null) Initialize();

            // Returns the default of T (null for interfaces) when no chosen provider implements
            // it.
            return (T)MyProviders?.FirstOrDefault(y => y is T);
        }

        public void Initialize()
        {
            // OLSS needs compliant software turned on and, on a device, a valid license. For
            // example, a device with the setting on but no license gets Xfe, while a machine that
            // is not a device gets OLSS whenever the setting is on. License is set in
            // OnImportsSatisfied, so that call must come first.
            ComplianceProvider = (!XfeSettings.IsRunningOnDevice || License != null && License.IsLicensed) &&
                              ConfigurationService.Get<bool>(ConfigurationSetting.UseCompliantSoftware)
                ? ComplianceProvider.OLSS
                : ComplianceProvider.Xfe;

            MyProviders = ComplianceProviders.Where(y => y.Metadata.Provider == ComplianceProvider).Select(x => x.Value).ToList();

            // For OLSS this can throw ComplianceConfigurationException when the shared services
            // are missing. MyProviders is already set by then, so later Get calls do not retry
            // initialization.
            Get<IProvideInitialization>()?.Initialize();

            TraceHelper.WriteInfo("Initialize; Compliance Service initialized.");
        }

        public void OnImportsSatisfied()
        {
            // A license is only requested on a device with compliant software turned on; elsewhere
            // License stays null.
            if (!ConfigurationService.Get<bool>(ConfigurationSetting.UseCompliantSoftware) ||
                !XfeSettings.IsRunningOnDevice) return;

            try
            {
                // Validate throws LicenseException when GetLicense returns null. It is caught
                // here, which leaves License null, so Initialize then falls back to Xfe on a
                // device.
                License = (FlexeraLicense)LicenseManager.Validate(GetType(), this);
            }
            catch (LicenseException ex)
            {
                TraceHelper.WriteWarning("OnImportsSatisfied; Exception While obtaining license for Compliance Service: " + ex.Message);
            }
        }
    }
}
