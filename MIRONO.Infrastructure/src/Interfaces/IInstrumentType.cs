/*
 * Describes one instrument model. It covers identity and display text, plate geometry, analyte
 * layout, and timing defaults with min and max bounds for the wait, mix and measure steps. It also
 * holds cycle counts, equilibration defaults, volumes, motor positions, offsets and currents,
 * agitator and injection settings, and calibration configuration. Its methods create blank, test
 * and QC assays, supply a template, complete runs, and run single protocol commands. Assays are
 * validated or verified, with problems reported through out strings or through lists the caller
 * supplies.
 */
using MIRONO.Client.Domain;
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IInstrumentType
    {
        InstrumentTypeID Device { get; }

        string Name { get; }
        string DeviceSuffix { get; }
        IXfeAnalyteConfiguration Analytes { get; }
        string Description { get; }
        string Tooltip { get; }
        int NumEOBoards { get; }
        int RowCount { get; }
        int ColumnCount { get; }
        int NumberOfWells { get; }
        string DeviceIcon { get; }
        Guid Id { get; }
        int AssayDurationLimitInHours { get; }
        /// <summary>
        /// Wait time, like mix and measure time below, comes as a default plus a min and max pair.
        /// </summary>
        TimeSpan DefaultWaitTime { get; }
        TimeSpan MinWaitTime { get; }
        TimeSpan MaxWaitTime { get; }

        /************ Mix Details ************/
        TimeSpan RecommendedMinMixTime { get; }
        /// <summary>
        /// The recommended minimums sit beside the hard MinMixTime and MinMeasureTime limits.
        /// </summary>
        TimeSpan RecommendedMinMeasureTime { get; }
        TimeSpan DefaultMixTime { get; }
        TimeSpan MinMixTime { get; }
        TimeSpan MaxMixTime { get; }

        /************ Measurement Details **********/
        TimeSpan DefaultMeasureTime { get; }
        TimeSpan MinMeasureTime { get; }
        TimeSpan MaxMeasureTime { get; }
        Boolean MaxMeasureTimeIgnoredOnController { get; }
        /// <summary>
        /// Cycle counts follow the same default, min and max pattern as the timing ranges.
        /// </summary>
        int DefaultCycleCount { get; }
        int MinCycleCount { get; }
        int MaxCycleCount { get; }
        bool DefaultMeasureAfterInjection { get; }

        /************ Equilibrate Details **********/
        bool DefaultEquilibrate { get; }
        bool HideLEAP { get; }
        bool HideTaberCalc { get; }
        /// <summary>
        /// Each Initial setting has a counterpart without the prefix, except
        /// DefaultInitialEquilibrateMeasureTime.
        /// </summary>
        int DefaultEquilibrateCycleCount { get; }
        int DefaultInitialEquilibrateCycleCount { get; }
        TimeSpan DefaultEquilibrateMixTime { get; }
        TimeSpan DefaultInitialEquilibrateMixTime { get; }
        TimeSpan DefaultEquilibrateWaitTime { get; }
        TimeSpan DefaultInitialEquilibrateWaitTime { get; }
        TimeSpan DefaultInitialEquilibrateMeasureTime { get; }

        /************************ Other **********************/
        double DefaultBufferCapacity { get; }
        double DefaultCalibrationPH { get; }

        /****************** Injection stuff **********************/
        decimal PortVolume { get; }
        /// <summary>
        /// Port and well volumes are decimals, each with a default plus min and max.
        /// </summary>
        decimal MinPortVolume { get; }
        decimal MaxPortVolume { get; }

        decimal WellVolume { get; }
        decimal MinWellVolume { get; }
        decimal MaxWellVolume { get; }

        /********************** Z Currents *********************/
        int ZStallCurrent { get; }
        /// <summary>
        /// Z currents come as an original pair and a New pair of stall and operation values; the
        /// interface leaves the choice of pair to implementers.
        /// </summary>
        int ZOperationCurrent { get; }
        int ZNewOperationCurrent { get; }
        int ZNewStallCurrent { get; }

        /******************* X Positions **********************/
        int XHome { get; }
        int XLoad { get; }
        int XMeasure { get; }
        int XBarcode { get; }
        int XMaximum { get; }


        /// <summary>
        /// Z has ten named positions and X has five, all plain ints.
        /// </summary>
        int ZHome { get; }
        int ZLoad { get; }
        int ZMeasure { get; }
        int ZBarcode { get; }
        int ZMain { get; }
        int ZBottomMix { get; }
        int ZWait { get; }
        int ZStrip { get; }
        int ZInject { get; }
        int ZMaximum { get; }


        /******************** Deviation Offsets ***********************/
        int XHomeOffset { get; }
        int XLoadOffset { get; }
        int XMeasureOffset { get; }
        int XBarcodeOffset { get; }


        /// <summary>
        /// Offsets cover eight Z positions and four X positions; neither axis has one for Maximum,
        /// and Z has none for Main.
        /// </summary>
        int ZHomeOffset { get; }
        int ZLoadOffset { get; }
        int ZMeasureOffset { get; }
        int ZBarcodeOffset { get; }
        int ZBottomMixOffset { get; }
        int ZWaitOffset { get; }
        int ZStripOffset { get; }
        int ZInjectOffset { get; }

        int AgitatorDWell { get; }
        int AgitatorSpeed { get; }
        int AgitatorStrokeLength { get; }

        // Injection settings
        double InjectionTargetPressure { get; }
        /// <summary>
        /// Injection times are ints in milliseconds, while the target pressure is a double.
        /// </summary>
        int InjectionOpenTimeInMilliseconds { get; }
        int InjectionTimeoutInMilliseconds {get;}

        /// <summary>
        /// Should we ask the controller to tell us the motor currents each time we pull the plate.
        /// </summary>
        bool RefreshMotorCurrents { get; }

        // ********************** Calibration Stuff
        IXFECalibrationConfiguration CalibrationConfiguration { get; }
        IXFECalibrationPreSteps PreCalibrationSteps { get; }

        // ********************* Methods
        IXfeAssay CreateAssay();
        /// <summary>
        /// Test and QC assays take an operator name and notes, while CreateAssay takes no
        /// arguments.
        /// </summary>
        IXfeAssay GetTestAssay(string operatorName, string notes);
        IXfeAssay GetQCAssay(string operatorName, string notes);
        IXfeAssayFileInfo GetTemplate();
        /// <summary>
        /// Returns success and passes a message back through the out parameter.
        /// </summary>
        bool CompleteAssayRun(IXfeAssay assay, out string message);
        /// <summary>
        /// The out recalculate flag is set by the implementer and read by the caller after the
        /// command runs.
        /// </summary>
        bool RunProtocolCommand(IXfeAssay assay, IInstrumentCommandBase cmd, out bool recalculate);
        /// <summary>
        /// Returns pass or fail with a single error string, whereas VerifyAssay appends to
        /// caller-owned error and warning lists and returns nothing.
        /// </summary>
        bool ValidateData(IXfeAssay assay, out string errorMessage);
        void VerifyAssay(IXfeAssay assay, List<string> errors, List<string> warnings);
        /// <summary>
        /// Takes no arguments, so it persists whatever calibration state the implementer holds.
        /// </summary>
        void SaveCalibrationSettings();
    }
}
