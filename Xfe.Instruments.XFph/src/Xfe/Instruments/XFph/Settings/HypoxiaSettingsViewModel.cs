/*
 * Exposes an assay's hypoxia target O2 percentage as an editable setting part, offered only for
 * the XfpH instrument. Initialize must run before TargetO2 is used. It stores the assay as an
 * XfeAssay and, when the stored target is zero or negative, seeds it from the configured default.
 * TargetO2 reads and writes straight through to the assay's O2 data modifiers. A real change
 * reruns the assay calculations and notifies ShowWarning, which compares the target with a
 * configured minimum.
 */
using System;
using System.ComponentModel.Composition;
using Xfe.Instruments.XFph.ViewModels;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Instruments.XFph.Settings
{
    [Export(typeof(IAssaySettingPart))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("0")]
    public class HypoxiaSettingsViewModel : HypoxiaSettingPart, IAssaySettingPart, IDisposable
    {
        private XfeAssay _assay;

        public string Header => "Hypoxia";

        public virtual void Dispose(bool dispose)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public void Initialize(IXfeAssay assay)
        {
            _assay = assay as XfeAssay;

            // Check to ensure the O2 was set.
            if (TargetO2 <= 0)
            {
                // Assigning through the setter means seeding also reruns the assay calculations
                // and raises change notifications.
                TargetO2 = ConfigurationService.Get<double>(XfpHSettings.DefaultO2PercentXfpH.ToString());
            }
        }

        public bool IsAvailable(Guid instrument, Guid appId)
        {
            return instrument == MIRONO.Infrastructure.AppAndInstrumentLocator.XfpHGuid;
        }

        public double TargetO2
        {
            get
            {
                return _assay.AssayDataSet.O2DataModifiers.TargetO2;
            }
            set
            {
                // A difference below double.Epsilon counts as equal, so setting 5 when 5 is stored
                // skips recalculation and notifications.
                if (Math.Abs(_assay.AssayDataSet.O2DataModifiers.TargetO2 - value) < double.Epsilon)
                {
                    return;
                }

                _assay.AssayDataSet.O2DataModifiers.TargetO2 = value;
                AssayHelper.CheckCalculations(AppAndInstrumentLocator, _assay);
                RaisePropertyChanged(() => TargetO2);
                // ShowWarning depends on TargetO2, so it must be re-notified as well.
                RaisePropertyChanged(() => ShowWarning);
            }
        }

        public bool ShowWarning => TargetO2 < ConfigurationService.Get<double>(XfpHSettings.MinimumSupportedOxygenXfpH.ToString());

        /// <summary>
        /// MinTargetO2 and MaxTargetO2 are bounds for the view to bind to, and the TargetO2 setter
        /// does not check them.
        /// </summary>
        public double MinTargetO2 => 1d;

        public double MaxTargetO2 => 21d;

        [Import]
        private IConfigurationService ConfigurationService { get; set; }

        [Import]
        private IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }
    }
}
