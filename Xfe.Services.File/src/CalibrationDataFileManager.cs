// Implementation of the CalibrationDataFileManager.cs class

using System;

using Microsoft.Practices.Prism.Events;

using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Services.File
{
    using System.ComponentModel.Composition;
    using MIRONO.Infrastructure.Interfaces;

    /// <summary>
    ///   The calibration data file manager.
    /// </summary>
    [Export(typeof(ICalibrationDataFileManager))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class CalibrationDataFileManager : ICalibrationDataFileManager
    {
        #region Constants and Fields

        /// <summary>
        /// A common lock available to all instances of <see cref="CalibrationDataFileManager"/>
        /// </summary>
        public static object SettingsLock = new object();

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CalibrationDataFileManager"/> class.
        /// </summary>
        /// <param name="eventAggregator">
        /// The event aggregator.
        /// </param>
        /// <param name="configurationService">
        /// The configuration service.
        /// </param>
        [ImportingConstructor]
        public CalibrationDataFileManager(IEventAggregator eventAggregator, IConfigurationService configurationService)
        {
            this.EventAggregator = eventAggregator;
            this.ConfigurationService = configurationService;

            // set the data file
            this.DataFile = configurationService.Get<bool>(ConfigurationSetting.DemoMode)
                                ? configurationService.Get<string>(ConfigurationSetting.CalibrationDataFileDemoMode)
                                : configurationService.Get<string>(ConfigurationSetting.CalibrationDataFile);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the data file location.
        /// </summary>
        /// <value>The data file.</value>
        protected string DataFile { get; private set; }

        /// <summary>
        ///   Gets or sets the EventAggregator property.
        /// </summary>
        protected IEventAggregator EventAggregator { get; set; }

        /// <summary>
        ///   Gets or sets the ConfigurationService property.
        /// </summary>
        protected IConfigurationService ConfigurationService { get; set; }

        /// <summary>
        ///   Gets or sets the ComplianceService property.
        /// </summary>
        [Import(typeof(IXfeComplianceService))]
        protected IXfeComplianceService ComplianceService { get; set; }
        #endregion

        #region Public Members

        /// <summary>
        /// Writes one calibration snapshot to a new timestamped file and announces it for commit;
        /// every failure is written to the trace log, as the calibration that calls this must still
        /// complete.
        /// </summary>
        public void AddCalibrationDataEntry(ICalibrationData calibrationData)
        {
            try
            {
                // create file name
                var fileName = this.DataFile + "CalibrationData_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + ".dat";
                var buffer = CalibrationDataSerializer.Serialize(calibrationData);

                // Storage goes through the compliance service rather than direct file calls, so
                // the configured provider decides how the bytes are written.
                ComplianceService.Get<IProvideStorage>().WriteAllBytes(fileName, buffer);

                // publish commit ready event
                this.EventAggregator.GetEvent<CommitReadyEvent>().Publish(new CommitReadyEventArgs(fileName, "Published automatically"));
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion
    }
}
