/*
 * Runs an instrument voltage check. DoTest reads the controller's under-voltage and overload flag
 * arrays and sixteen channel voltages, loads each channel's limits and label from the controller,
 * and marks any channel outside its limits. The three error flags and the per-channel error array
 * are shared state: DoTest sets them, AnalyzeTestResults turns them into Passed or Failed,
 * GetResultDescription turns them into text, and DoReport writes them, with the raw flags and
 * voltages, into named ranges of an xlsx template. InitializeTest must run before ResetTest or
 * DoTest, because it allocates the per-channel error array.
 */
#region fPV

namespace VoltageTest
{
    using System;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Threading;
    using MIRONO.Infrastructure;
    using MIRONO.Infrastructure.Diagnostics;
    using MIRONO.Infrastructure.Helpers;
    using MIRONO.Infrastructure.Instrument.Controller;
    using MIRONO.Infrastructure.Interfaces.Services;
    using Test.TestBase;

    /// <summary>
    /// This class will perform the OverallSystemTest1
    /// </summary>

    [Export(typeof(ITestInterface))]
    [ExportOrderMap("OverallSystemTest1")]
    public class VoltageTest : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {

        #region Variables

        /// <summary>
        /// Template file name; GetExportTemplate prefixes it with "VoltageTest." to form the name
        /// it returns.
        /// </summary>
        static readonly string ASSAY_TEMPLATE_FILE = "VoltageTestTemplateRedux.xlsx";

        /// <summary>
        /// Created in OnImportsSatisfied as an unsignaled manual-reset event.
        /// </summary>
        private EventWaitHandle _waitHandle;
        private bool _hasVoltageErrors;
        /// <summary>
        /// One flag per under-voltage bit as returned by the controller; its length comes from the
        /// controller, not from the 16-channel arrays, and DoReport writes one column per element.
        /// </summary>
        private bool[] _underVoltage;
        /// <summary>
        /// One flag per overload bit from the controller, laid out in the report the same way as
        /// the under-voltage flags.
        /// </summary>
        private bool[] _overloadVoltage;
        private bool _hasUnderVoltageErrors;
        private bool _hasOverloadVoltageErrors;
        /// <summary>
        /// Sixteen measured channel voltages, indexed the same way as _lowLimit, _highLimit,
        /// _description and _VoltageErrorChannel.
        /// </summary>
        private double[] _voltages = new double[16];
        /// <summary>
        /// Per-channel out-of-range marks: allocated in InitializeTest, set by the Check methods
        /// and cleared only by ResetTest, so a repeated DoTest without ResetTest keeps earlier
        /// marks.
        /// </summary>
        private bool[] _VoltageErrorChannel;

        #endregion

        #region Overrides

        /// <summary>
        /// Clears all per-run results; the loop indexes _VoltageErrorChannel, so InitializeTest
        /// must have allocated it first.
        /// </summary>
        public override void ResetTest()
        {
            _hasUnderVoltageErrors = false;
            _hasVoltageErrors = false;
            _hasOverloadVoltageErrors = false;
            base.ResetTest();
            for (int i = 0; i < 16; i++)
            {
                _voltages[i] = 0.0;
                _VoltageErrorChannel[i] = false;
            }
        }

        /// <summary>
        /// The set-up runs only while Initialized is false, so a later call keeps the existing
        /// error array; the base call runs every time.
        /// </summary>
        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            if (Initialized == false)
            {
                _VoltageErrorChannel = new bool[16];
                for (int i = 0; i < 16; i++)
                {
                    _voltages[i] = 0.0;
                }
                // XFp and XFpPCR instruments get AvailableInUtility cleared, although both stay in
                // InstrumentList.
                if (Controller.ControllerCommunication.InstrumentDescriptor == InstrumentDescriptor.XFp || Controller.ControllerCommunication.InstrumentDescriptor == InstrumentDescriptor.XFpPCR)
                {
                    AvailableInUtility = false;
                }
            }
            base.InitializeTest(Controller, FromUtility);
        }

        public override void LoadStyles()
        {
            base.LoadStyles();
        }

        public override void DoTest(Object Data)
        {
            // The flags are cleared here as well as in ResetTest, so a run never reports the
            // previous run's summary results.
            _hasUnderVoltageErrors = false;
            _hasVoltageErrors = false;
            _hasOverloadVoltageErrors = false;

            // When BeginTest returns true, the run ends before any hardware read and without
            // calling CompleteTest.
            if (BeginTest(true))
            {
                return;
            }

            SetTestProgress("Reading under voltages", 1, 5, true);
            _underVoltage = Controller.ControllerMonitoring.CheckUnderVoltageStatus();
            _overloadVoltage = Controller.ControllerMonitoring.CheckOverloadVoltageStatus();
            SetTestProgress("Processing under voltages", 2, 5, true);
            // Any set bit in either status array makes the matching summary flag true; an empty
            // array leaves it false.
            for (int i = 0; i < _underVoltage.Count(); i++)
            {
                if (_underVoltage[i])
                {
                    _hasUnderVoltageErrors = true;
                }
            }
            for (int i = 0; i < _overloadVoltage.Count(); i++)
            {
                if (_overloadVoltage[i])
                {
                    _hasOverloadVoltageErrors = true;
                }
            }
            SetTestProgress("Reading voltages", 3, 5, true);
            // Each read is followed by a 500 ms pause, so this loop alone takes at least 8 seconds
            // for the 16 channels.
            for (int i = 0; i < 16; i++)
            {
                _voltages[i] = Controller.ControllerMonitoring.GetVoltage(i);
                Thread.Sleep(500);
            }
            SetTestProgress("Processing voltages", 4, 5, true);
            // Limits and labels are loaded for all 16 channels before any Check method runs,
            // because those methods compare against _lowLimit and _highLimit.
            LoadResultsLimitsandDescrition();
            // The branch is chosen by well count first and descriptor second: 8 wells use the XFp
            // check, 24 wells the XFe24 check, and any other count the XFe96 check. Among the
            // other counts, the XFe descriptor picks the 24_96 labels and every other descriptor
            // the 24_96P labels.
            if (Controller.ControllerCommunication.NumberOfWells == 8)
            {
                LoadUnloadDescription8();
                CheckVoltagesForXFp8();
            }
            else if (Controller.ControllerCommunication.NumberOfWells == 24)
            {
                LoadUnloadDescription24_96();
                CheckVoltagesForXFe24();
            }
            else if (Controller.Descriptor == InstrumentDescriptor.XFe)
            {
                LoadUnloadDescription24_96();
                CheckVoltagesForXFe96();
            }
            else
            {
                LoadUnloadDescription24_96P();
                CheckVoltagesForXFe96();
            }

            // An abort requested during the run reports cancellation and returns without calling
            // CompleteTest.
            if (CheckAbort())
            {
                SetTestProgress("Test cancelled", 5, 5, false);
                return;
            }
            SetTestProgress("Finished voltage test", 5, 5, true);
            CompleteTest();
        }

        /// <summary>
        /// Check XFe24 Voltage levels
        /// </summary>
        private void CheckVoltagesForXFe24()
        {
            // Marks each channel outside its limits; NotInRange skips channels whose limits are
            // both zero.
            for (int index = 0; index < 16; index++)
            {
                if (NotInRange(_voltages[index], (double)_lowLimit[index], (double)_highLimit[index]))
                {
                    _hasVoltageErrors = true;
                    _VoltageErrorChannel[index] = true;
                }
            }
        }

        /// <summary>
        /// Check XFe96 Voltage levels
        /// </summary>
        private void CheckVoltagesForXFe96()
        {
            // Same per-channel comparison as CheckVoltagesForXFe24; any mark also sets
            // _hasVoltageErrors, which fails the test in AnalyzeTestResults.
            for (int index = 0; index < 16; index++)
            {
                if (NotInRange(_voltages[index], (double)_lowLimit[index], (double)_highLimit[index]))
                {
                    _hasVoltageErrors = true;
                    _VoltageErrorChannel[index] = true;
                }
            }
        }

        /// <summary>
        /// Check XFp Voltage levels
        /// </summary>
        private void CheckVoltagesForXFp8()
        {
            // A channel that read exactly 0 in DoTest is read once more, with the same 500 ms
            // pause, before the limit check; a second zero reading is kept and checked as it is.
            for (int index = 0; index < 16; index++)
            {
                if (_voltages[index] == 0)
                {
                    _voltages[index] = Controller.ControllerMonitoring.GetVoltage(index);
                    Thread.Sleep(500);
                }
            }

            // Example: a re-read value of 11.9 against limits 11.4 and 12.6 stays unmarked, while
            // a kept 0 against those limits is marked.
            for (int index = 0; index < 16; index++)
            {
                if (NotInRange(_voltages[index], (double)_lowLimit[index], (double)_highLimit[index]))
                {
                    _hasVoltageErrors = true;
                    _VoltageErrorChannel[index] = true;
                }
            }
        }

        /// <summary>
        /// Returns true only when value lies strictly outside the closed range from minValue to
        /// maxValue; limits that are both zero mean the channel always passes. Example: with limits
        /// 4.75 and 5.25, 5.25 is in range and 5.3 is not.
        /// </summary>
        private bool NotInRange(double value, double minValue, double maxValue)
        {
            if (minValue == 0 && maxValue == 0)
                return false;

            return value < minValue || value > maxValue;
        }

        /// <summary>
        /// Writes the overall result and its description, then, for results other than Abort and
        /// NotStarted, the three summary cells and the under-voltage, overload and voltage rows.
        /// Each block is placed through a named range that is looked up in the template.
        /// </summary>
        public override void DoReport()
        {
            //Results
            DefinedNameVal d = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");
            // The result text goes in the FINAL_RESULT cell and ResultDescription in column 4 of
            // the same row. A result outside these four cases leaves the result cell unwritten,
            // but the description is still written.
            if (Result == TestResult.Passed)
                Xlsxwrapper.SetValue(d.SheetName, d.StartColumn, uint.Parse(d.StartRow.ToString()), "PASSED", StyleMap["GRID_GOOD_STYLE"]);
            else if (Result == TestResult.Failed)
                Xlsxwrapper.SetValue(d.SheetName, d.StartColumn, uint.Parse(d.StartRow.ToString()), "FAILED", StyleMap["GRID_ERROR_STYLE"]);
            else if (Result == TestResult.Abort)
                Xlsxwrapper.SetValue(d.SheetName, d.StartColumn, uint.Parse(d.StartRow.ToString()), "ABORTED", StyleMap["GRID_ABORT_STYLE"]);
            else if (Result == TestResult.NotStarted)
                Xlsxwrapper.SetValue(d.SheetName, d.StartColumn, uint.Parse(d.StartRow.ToString()), "NOT STARTED", StyleMap["GRID_ABORT_STYLE"]);            Xlsxwrapper.SetValue(d.SheetName, OpenXMLUtil.ColumnNumberToLabel(4), uint.Parse(d.StartRow.ToString()), ResultDescription, StyleMap["NORMAL_STYLE"]);
            // Aborted and not-started runs stop after the overall result, so no flag or voltage
            // cells are written.
            if (Result == TestResult.Abort || Result == TestResult.NotStarted)
            {
                return;
            }

            // Summary cells: RESULT2 holds the overload outcome.
            Xlsxwrapper.SetValueForNamedRange("UNDER_VOLTAGE_RESULT", _hasUnderVoltageErrors ? "FAILED" : "PASSED", _hasUnderVoltageErrors ? StyleMap["GRID_ERROR_STYLE"] : StyleMap["GRID_GOOD_STYLE"]);
            Xlsxwrapper.SetValueForNamedRange("VOLTAGE_RESULT", _hasVoltageErrors ? "FAILED" : "PASSED", _hasVoltageErrors ? StyleMap["GRID_ERROR_STYLE"] : StyleMap["GRID_GOOD_STYLE"]);
            Xlsxwrapper.SetValueForNamedRange("RESULT2", _hasOverloadVoltageErrors ? "FAILED" : "PASSED", _hasOverloadVoltageErrors ? StyleMap["GRID_ERROR_STYLE"] : StyleMap["GRID_GOOD_STYLE"]);

            // Under-voltage bits start one column to the right of the named range's start column
            // and run in reverse order: with 8 flags, bit 7 goes in the first column and bit 0 in
            // the eighth.
            DefinedNameVal underVoltageBits = Xlsxwrapper.GetDefinedNameByKey("UNDER_VOLTAGE_BITS");
            string underVoltageSheet = underVoltageBits.SheetName;
            uint underVoltageRow = uint.Parse(underVoltageBits.StartRow);
            int underVoltageColumn = OpenXMLUtil.ColumnLabelToNumber(underVoltageBits.StartColumn) + 1;
            for (int i = _underVoltage.Count(); i > 0; i--)
            {
                string columnLabel = OpenXMLUtil.ColumnNumberToLabel(underVoltageColumn);
                // The bit description goes in the row above the flag value; the named range marks
                // the value row, so it must not sit in the sheet's first row or underVoltageRow - 1
                // would underflow.
                Xlsxwrapper.SetValue(underVoltageSheet, columnLabel, underVoltageRow - 1, Controller.ControllerMonitoring.GetUnderVoltageDescription(i - 1), StyleMap["CENTER_GRID_STYLE"]);
                // A set bit gets the error style; in both cases the cell text is the Boolean's
                // string form.
                if (_underVoltage[i - 1])
                {
                    Xlsxwrapper.SetValue(underVoltageSheet, columnLabel, underVoltageRow, _underVoltage[i - 1].ToString(), StyleMap["GRID_ERROR_STYLE"]);
                }
                else
                {
                    Xlsxwrapper.SetValue(underVoltageSheet, columnLabel, underVoltageRow, _underVoltage[i - 1].ToString(), StyleMap["CENTER_GRID_STYLE"]);
                }
                underVoltageColumn++;
            }

            // Overload bits use the same reversed column layout and label row as the under-voltage
            // bits, with labels from GetOverloadDescription.
            DefinedNameVal overloadVoltageBits = Xlsxwrapper.GetDefinedNameByKey("OVERLOAD_VOLTAGE_BITS");
            string overloadVoltageSheet = overloadVoltageBits.SheetName;
            uint overloadVoltageRow = uint.Parse(overloadVoltageBits.StartRow);
            int overloadVoltageColumn = OpenXMLUtil.ColumnLabelToNumber(overloadVoltageBits.StartColumn) + 1;
            for (int i = _overloadVoltage.Count(); i > 0; i--)
            {
                string columnLabel = OpenXMLUtil.ColumnNumberToLabel(overloadVoltageColumn);
                Xlsxwrapper.SetValue(overloadVoltageSheet, columnLabel, overloadVoltageRow - 1, Controller.ControllerMonitoring.GetOverloadDescription(i - 1), StyleMap["CENTER_GRID_STYLE"]);
                Xlsxwrapper.SetValue(overloadVoltageSheet, columnLabel, overloadVoltageRow, _overloadVoltage[i - 1].ToString(), StyleMap["CENTER_GRID_STYLE"]);
                // Set bits get the error style, clear bits the centered grid style.
                if (_overloadVoltage[i - 1])
                {
                    Xlsxwrapper.SetValue(overloadVoltageSheet, columnLabel, overloadVoltageRow, _overloadVoltage[i - 1].ToString(), StyleMap["GRID_ERROR_STYLE"]);
                }
                else
                {
                    Xlsxwrapper.SetValue(overloadVoltageSheet, columnLabel, overloadVoltageRow, _overloadVoltage[i - 1].ToString(), StyleMap["CENTER_GRID_STYLE"]);
                }
                overloadVoltageColumn++;
            }

            // Voltage channels run in index order from one column right of the VOLTAGE_BITS start.
            // From the top, each column holds the label three rows above the value row, then the
            // high limit, the low limit and the measured value. The range must therefore not sit
            // in the sheet's first three rows, or the unsigned row arithmetic would underflow.
            DefinedNameVal voltageBits = Xlsxwrapper.GetDefinedNameByKey("VOLTAGE_BITS");
            string voltageSheet = voltageBits.SheetName;
            uint voltageRow = uint.Parse(voltageBits.StartRow);
            int voltageColumn = OpenXMLUtil.ColumnLabelToNumber(voltageBits.StartColumn) + 1;
            for (int i = 0; i < _voltages.Count(); i++)
            {
                string columnLabel = OpenXMLUtil.ColumnNumberToLabel(voltageColumn);
                Xlsxwrapper.SetValue(voltageSheet, columnLabel, voltageRow - 3, _description[i], StyleMap["CENTER_GRID_STYLE"]);
                Xlsxwrapper.SetValue(voltageSheet, columnLabel, voltageRow - 2, _highLimit[i], StyleMap["CENTER_GRID_STYLE"]);
                Xlsxwrapper.SetValue(voltageSheet, columnLabel, voltageRow - 1, _lowLimit[i], StyleMap["CENTER_GRID_STYLE"]);
                // Only channels marked by a Check method are highlighted; a channel with zero
                // limits is never marked and so never highlighted.
                if (_VoltageErrorChannel[i])
                {
                    Xlsxwrapper.SetValue(voltageSheet, columnLabel, voltageRow, _voltages[i], StyleMap["GRID_ERROR_STYLE"]);
                }
                else
                {
                    Xlsxwrapper.SetValue(voltageSheet, columnLabel, voltageRow, _voltages[i], StyleMap["CENTER_GRID_STYLE"]);
                }
                voltageColumn++;
            }
        }

        /// <summary>
        /// Any one of the three flags fails the whole test; when all three are clear the result is
        /// Passed, even if the status arrays were empty.
        /// </summary>
        public override TestResult AnalyzeTestResults()
        {
            if (_hasUnderVoltageErrors ||
                _hasVoltageErrors ||
                _hasOverloadVoltageErrors)
            {
                return TestResult.Failed;
            }

            return TestResult.Passed;
        }

        public override string GetExportTemplate()
        {
            return "VoltageTest." + ASSAY_TEMPLATE_FILE;
        }

        /// <summary>
        /// Only Failed results build a message, with one sentence for each set flag; None,
        /// NotStarted and any other result give an empty string. Example: under-voltage and voltage
        /// errors together give the first and third sentences, with the first followed by "\n\r".
        /// </summary>
        public override string GetResultDescription()
        {
            string resultsDescription = String.Empty;
            if (Result == TestResult.None)
                return String.Empty;
            else if (Result == TestResult.Abort)
                return "Test aborted";
            else if (Result == TestResult.Passed)
                return "Test has no errors";
            else if (Result == TestResult.Failed)
            {
                if (_hasUnderVoltageErrors)
                {
                    resultsDescription += "Board has undervoltage errors.\n\r";
                }
                if (_hasOverloadVoltageErrors)
                {
                    resultsDescription += "Board has overloadvoltage errors.\n\r";
                }
                if (_hasVoltageErrors)
                {
                    resultsDescription += "Board has volatge errors.";
                }
            }
            return resultsDescription;
        }

        #endregion

        #region XFETest Members

        /// <summary>
        /// Called by MEF once the part's imports are satisfied; it fixes the test's identity,
        /// metadata, supported instruments and expected 15-second duration.
        /// </summary>
        public void OnImportsSatisfied()
        {
            Id = new System.Guid("{6D8EC58B-7252-4D31-A616-E57AAA79B499}");
            Version = 1.9;
            Name = "Voltage";
            Description = "This test will verify if the voltage values are in the tolerance range or not";
            ShortDescription = "verifies that system voltage levels are within specified ranges.";
            MandatorySuccess = true;
            Priority = 2;
            Type = "VOLTAGE";
            NeedUser = false;
            // Each supported instrument descriptor is appended here, including XFp and XFpPCR,
            // which InitializeTest hides from the utility.
            InstrumentList.Add(MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.XFe24);
            InstrumentList.Add(MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.XFe24Dev);
            InstrumentList.Add(MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.XFe24PCR);
            InstrumentList.Add(MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.XFe96PCR);
            InstrumentList.Add(MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.XFe96);
            InstrumentList.Add(MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.XFe);
            InstrumentList.Add(MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.XFp);
            InstrumentList.Add(MIRONO.Infrastructure.Interfaces.Services.InstrumentDescriptor.XFpPCR);
            Released = false;

            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            Duration = TimeSpan.FromSeconds(15);
            FullTestDescription.Add("This test will ensure voltage levels are within defined specifications.");
        }

        #endregion

        /// <summary>
        /// Per-channel limits and labels, refilled from the controller on every DoTest run and read
        /// by the Check methods and DoReport.
        /// </summary>
        private double[] _highLimit = new double[16];
        private double[] _lowLimit = new double[16];
        private string[] _description = new string[16];
        /// <summary>
        /// Eight under-voltage labels, filled by the LoadUnloadDescription methods according to
        /// instrument type.
        /// </summary>
        private string[] _descriptionUnderVoltage = new string[8];

        /// <summary>
        /// Load Unload Description for Limits
        /// </summary>
        private void LoadResultsLimitsandDescrition()
        {
            // For each of the 16 channels, reads the label, minimum and maximum from the
            // controller; a channel whose minimum and maximum are both 0 is not range-checked by
            // NotInRange.
            for (int i = 0; i < 16; i++)
            {
                _description[i] = Controller.ControllerMonitoring.GetVoltageDescription(i);
                _lowLimit[i] = Controller.ControllerMonitoring.GetVoltageMinimum(i);
                _highLimit[i] = Controller.ControllerMonitoring.GetVoltageMaximum(i);
            }
        }

        /// <summary>
        /// Load Unload Description for Limits
        /// </summary>
        private void LoadResultsLimitsandDescrition24_96()
        {
            // Loads the same three controller values per channel as
            // LoadResultsLimitsandDescrition.
            for (int i = 0; i < 16; i++)
            {
                _description[i] = Controller.ControllerMonitoring.GetVoltageDescription(i);
                _lowLimit[i] = Controller.ControllerMonitoring.GetVoltageMinimum(i);
                _highLimit[i] = Controller.ControllerMonitoring.GetVoltageMaximum(i);
            }
        }

        /// <summary>
        /// Load Unload Description for Limits
        /// </summary>
        private void LoadResultsLimitsandDescrition24_96P()
        {
            // Loads the same three controller values per channel as
            // LoadResultsLimitsandDescrition.
            for (int i = 0; i < 16; i++)
            {
                _description[i] = Controller.ControllerMonitoring.GetVoltageDescription(i);
                _lowLimit[i] = Controller.ControllerMonitoring.GetVoltageMinimum(i);
                _highLimit[i] = Controller.ControllerMonitoring.GetVoltageMaximum(i);
            }
        }

        /// <summary>
        /// Labels for the 8-well layout fill slots 0 to 5 only; slots 6 and 7 keep any values from
        /// a previous call.
        /// </summary>
        private void LoadUnloadDescription8()
        {
            _descriptionUnderVoltage[0] = "AUX";
            _descriptionUnderVoltage[1] = "PVD";
            _descriptionUnderVoltage[2] = "Tray";
            _descriptionUnderVoltage[3] = "12V";
            _descriptionUnderVoltage[4] = "24V T";
            _descriptionUnderVoltage[5] = "24V";
        }

        /// <summary>
        /// Labels for 24-well units and the XFe descriptor, filling all eight slots.
        /// </summary>
        private void LoadUnloadDescription24_96()
        {
            _descriptionUnderVoltage[0] = "24V E";
            _descriptionUnderVoltage[1] = "24V T";
            _descriptionUnderVoltage[2] = "Tray";
            _descriptionUnderVoltage[3] = "12V BP";
            _descriptionUnderVoltage[4] = "LED";
            _descriptionUnderVoltage[5] = "24V T";
            _descriptionUnderVoltage[6] = "24V D";
            _descriptionUnderVoltage[7] = "Grip";
        }

        /// <summary>
        /// Same labels as the 24_96 set except slot 0; used for the remaining non-8, non-24-well
        /// descriptors.
        /// </summary>
        private void LoadUnloadDescription24_96P()
        {
            _descriptionUnderVoltage[0] = "24V M";
            _descriptionUnderVoltage[1] = "24V T";
            _descriptionUnderVoltage[2] = "Tray";
            _descriptionUnderVoltage[3] = "12V BP";
            _descriptionUnderVoltage[4] = "LED";
            _descriptionUnderVoltage[5] = "24V T";
            _descriptionUnderVoltage[6] = "24V D";
            _descriptionUnderVoltage[7] = "Grip";
        }
    }
}
#endregion
