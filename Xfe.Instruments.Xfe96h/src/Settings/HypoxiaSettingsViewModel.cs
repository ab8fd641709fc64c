/*
 * Lets an assay's hypoxia target oxygen percentage be edited as one of the assay settings parts.
 * Initialize must run before anything else: it stores the assay that TargetO2 reads and writes
 * through to, and it fills an unset target from the configured default. Each real change to
 * TargetO2 reruns the assay calculation check, then raises change notices for TargetO2 and for
 * ShowWarning, which compares the target with the configured minimum supported oxygen.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq.Expressions;

using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure.Helpers;

namespace Xfe.Instruments.Xfe96h.Settings
{
[Export(typeof(IAssaySettingPart))]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	[ExportOrderMap("0")]
	public class HypoxiaSettingsViewModel : HypoxiaSettingPart, IAssaySettingPart, IDisposable
		{

		XfeAssay _assay;

		#region Properties

		public string Header
		{
			get
			{
				return "Hypoxia";
			}
		}

		#endregion Properties

		#region Methods

		#region Implementation of IDisposable

		public void Dispose()
		{
		}

		#endregion Implementation of IDisposable

		public void Initialize( IXfeAssay assay )
		{
			_assay = assay as XfeAssay;

			// A target of zero or below counts as unset. With the registered default of 5, a new
			// assay starts at 5, while an assay that already has a target keeps it.
			if ( this.TargetO2 <= 0 )
			{
				this.TargetO2 = ConfigurationService.Get<double>(Xfe96hSettings.DefaultO2Percent96h.ToString());
			}
		}

        public bool IsAvailable(Guid instrument, Guid appId)
        {
            // Availability depends only on the instrument id; appId is not consulted.
            return instrument == MIRONO.Infrastructure.AppAndInstrumentLocator.Xfe96HGuid;
        }

		/// <summary>
		/// A value between 1-21%
		/// </summary>
		public double TargetO2
		{
			get
			{
				return _assay.AssayDataSet.O2DataModifiers.TargetO2;
			}
			set
			{
				// An unchanged value returns early, so no calculation check or change notice is
				// triggered.
				if ( Math.Abs(_assay.AssayDataSet.O2DataModifiers.TargetO2 - value) < double.Epsilon )
					return;

				_assay.AssayDataSet.O2DataModifiers.TargetO2 = value;

				AssayHelper.CheckCalculations( AppAndInstrumentLocator, _assay );

				RaisePropertyChanged( () => TargetO2 );
				RaisePropertyChanged( () => ShowWarning );
			}
		}

        public bool ShowWarning
        {
            get
            {		            	
				// With the registered minimum of 3, a target of 2 shows the warning and a target
				// of 3 does not.
				return TargetO2 < ConfigurationService.Get<double>( Xfe96hSettings.MinimumSupportedOxygen96h.ToString() );
            }
        }

		public double MinTargetO2
		{
			get
			{ return 1; }
		}

		public double MaxTargetO2
		{
			get
			{ return 21; }
		}

		#endregion Methods

		#region Constructors

		#region MEF imports

		[Import]
		IConfigurationService ConfigurationService { get; set; }

		[Import]
		IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }

		#endregion MEF imports

		#endregion Constructors
	}
}
