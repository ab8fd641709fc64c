/*
 * Disposable view model for one QC well. Position, channel and group are read-only, while
 * selection, display, error, warning, flag and ignore states are settable. Error and warning
 * counts and calibration and temperature markers are also held here.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    using System;

    public interface IDataQCWellViewModel : IDisposable
    {
        int ColumnIndex { get; }

        int RowIndex { get; }

        int Channel { get; }

        bool IsSelected { get; set; }

        bool IsSelectable { get; set; }

        bool IsDisplay { get; set; }

        bool IsHover { get; set; }

        bool HasErrors { get; set; }

        bool HasWarnings { get; set; }

        bool IsFlagged { get; set; }

        bool IsCurrentWell { get; set; }

        bool IsIgnored { get; set; }

        double CellWidth { get; set; }

        bool IsUnselected { get; set; }

        int GroupID { get; }

        bool IsBackground { get; }

        bool WasBackground { get; set; }

        bool HasBackgroundFailures { get; set; }

        string WellText { get; }

        int NumTestsWithErrors { get; set; }

        int NumTestsWithWarnings { get; set; }

        bool OnlyCalibrationError { get; set; }

        bool IsTemperatureError { get; set; }

        /// <summary>
        /// Both calls take the assay to act on, rather than reading one held by the well.
        /// </summary>
        void UnassignWell(IXfeAssay Assay);

        void ReassignWell(IXfeAssay Assay);

        /// <summary>
        /// Raw byte array, and the interface fixes neither its length nor its channel order.
        /// </summary>
        byte[] WellGroupColor { get; }
    }
}
