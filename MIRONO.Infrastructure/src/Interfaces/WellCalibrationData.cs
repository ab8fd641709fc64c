namespace MIRONO.Infrastructure.Interfaces
{
    using System;
    using System.Collections.ObjectModel;

    using MIRONO.Infrastructure.Diagnostics;

    /// <summary>
    /// The well calibration data comprised of the individual well information, well properties and calibration data for each analyte.
    /// </summary>
    public class WellCalibrationData : IDisposable
    {
        /// <summary>
        /// Starts with an empty collection, so CalibrationData is non-null until Dispose.
        /// </summary>
        public WellCalibrationData()
        {
            this.CalibrationData = new ObservableCollection<AnalyteCalibrationData>();
        }

        /// <summary>
        /// Implements IDisposable.
        /// </summary>
        public void Dispose()
        {
            // Exceptions from clearing are passed to ExceptionHelper rather than thrown out of
            // Dispose.
            try
            {
                this.CalibrationData.Clear();
                // After Dispose CalibrationData is null; a second Dispose throws
                // NullReferenceException, which is caught and handled.
                this.CalibrationData = null;
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }

        /// <summary>
        /// Gets or sets the detector for the well.
        /// </summary>
        public int Channel { get; set; }

        /// <summary>
        /// RowIndex and ColumnIndex locate the well on the plate.
        /// </summary>
        public int RowIndex { get; set; }

        public int ColumnIndex { get; set; }

        /// <summary>
        /// Group colour stored as raw bytes.
        /// </summary>
        public byte[] WellGroupColor { get; set; }

        public bool IsBackground { get; set; }

        public bool IsPositiveControl { get; set; }

        public bool IsNegativeControl { get; set; }

        public bool IsVehicleControl { get; set; }

        public bool IsRotenoneControl { get; set; }

        /// <summary>
        /// Gets or sets the calibration data for each analyte.
        /// </summary>
        public ObservableCollection<AnalyteCalibrationData> CalibrationData { get; private set; }
    }

    /// <summary>
    /// Fixed view ids; other code can compare stored ids against these, so their values must not
    /// change.
    /// </summary>
    public class PreV2Views
    {
        public PreV2Views()
        {
        }

        /// <summary>
        /// Public static fields that are not readonly, so any code can reassign them.
        /// </summary>
        public static Guid SummaryId = new Guid("{9F9DE21B-6F79-47C5-AE12-43F8876B003A}");
        
        public static Guid OverviewId = new Guid("{06085B43-C616-4F33-AA59-680FEA9C5AF1}");

        public static Guid PlateId = new Guid("{FA2507EE-A9A9-47B5-8DEE-F0E95D4D0092}");

        public static Guid OcrVEcarId = new Guid("{15E80A97-7BA2-43A5-A609-93451B299EC1}");

        public static Guid DataViewTab = new Guid("{93D9401B-6FB3-461B-92D7-9A665DCF1798}");
    }
}
