/*
 * Exposes one assay's target O2 percentage on a hypoxia settings panel that is offered only for
 * the 24Ph instrument GUID. Initialize must run before TargetO2 is read, because the property
 * reads and writes through _assay. If the assay passed in is not an XfeAssay, _assay stays null
 * and TargetO2 fails. Each change triggers the assay's recalculation and then refreshes the
 * under-minimum oxygen warning.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq.Expressions;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Helpers;

using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Instruments.Xfe24Ph.Settings
{
    [Export(typeof(IAssaySettingPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("0")]
    public class HypoxiaSettingsViewModel : HypoxiaSettingPart, IAssaySettingPart, IDisposable
    {
        private XfeAssay _assay;
        /// <summary>
        /// These are fixed bounds offered to the view for 1 to 21 percent, and the TargetO2 setter
        /// does not clamp to them.
        /// </summary>
        public double MinTargetO2 { get { return 1.0; } }
        public double MaxTargetO2 { get { return 21.0; } }
        [Import]
        private IConfigurationService ConfigurationService { get; set; }

        [Import]
        private IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }

        public string Header { get { return "Hypoxia"; } }

        public void Dispose()
        {
        }

        public void Initialize(IXfeAssay assay)
        {
            _assay = assay as XfeAssay;
            // A target of zero or below counts as unset and is seeded from the
            // DefaultO2Percent24Ph setting through the setter, so recalculation runs too.
            if (TargetO2 <= 0.0)
            {
                TargetO2 = ConfigurationService.Get<double>(Xfe24PhSettings.DefaultO2Percent24Ph.ToString());
            }
        }

        public bool IsAvailable(Guid instrument, Guid appId)
        {
            return instrument == MIRONO.Infrastructure.AppAndInstrumentLocator.Xfe24PHGuid;
        }

        public double TargetO2
        {
            get { return _assay.AssayDataSet.O2DataModifiers.TargetO2; }
            set
            {
                // Because the difference is compared against double.Epsilon, this is effectively
                // an exact-equality test. Writing the same value skips recalculation and
                // notifications.
                if (Math.Abs(_assay.AssayDataSet.O2DataModifiers.TargetO2 - value) < double.Epsilon) return;
                _assay.AssayDataSet.O2DataModifiers.TargetO2 = value;
                // The assay is recalculated before listeners are told, so handlers see updated
                // results.
                AssayHelper.CheckCalculations(AppAndInstrumentLocator, _assay);

                RaisePropertyChanged(() => TargetO2);
                RaisePropertyChanged(() => ShowWarning);
            }
        }

        /// <summary>
        /// The threshold comes from MinimumSupportedOxygen24Ph, which defaults to 3: a target of 2
        /// warns, and 5 does not.
        /// </summary>
        public bool ShowWarning { get { return TargetO2 < ConfigurationService.Get<double>(Xfe24PhSettings.MinimumSupportedOxygen24Ph.ToString()); } }




    }
}
