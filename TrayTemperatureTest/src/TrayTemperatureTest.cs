/*
 * Runs a timed thermal check on supported instruments, comparing the sample tray temperature, a
 * second heater or environment sensor, and an ambient or environment reading against targets
 * derived from the tray heater set point. InitializeTest registers three parameters in a fixed
 * order (tray tolerance, maximum time, second-sensor tolerance), and DoTest, DoReport and
 * AnalyzeTestResults read them by index 0, 1 and 2. DoTest takes one reading at once, then one per
 * minute, appending to parallel lists that DoReport walks row by row. The last reading's three
 * in-range flags decide the result and the failure text. ResetTest must clear the lists between
 * runs.
 */
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using Test.TestBase;

namespace TrayTemperatureTest
{
    /// <summary>
    /// Plain holder pairing an elapsed time with two temperature readings; the fields are public
    /// and set once by the constructor.
    /// </summary>
    public class TemperatureData
    {
        public TimeSpan Time;
        public double Temperature;
        public double Temperature2;

        public TemperatureData(TimeSpan span, double temperature, double temperature2)
        {
            Time = span;
            Temperature = temperature;
            Temperature2 = temperature2;
        }
    }

    /// <summary>
    /// Exported through MEF as an ITestInterface, so the host discovers it and calls
    /// OnImportsSatisfied before InitializeTest and DoTest.
    /// </summary>
    [Export(typeof(ITestInterface))]
    [ExportOrderMap("ThermalPerformanceTest")]
    public class TrayTemperatureTest : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {
        private const int WaitMinutesToStabalize = 20;
        /// <summary>
        /// Workbook template name; GetExportTemplate prefixes it with the namespace to form the
        /// full name.
        /// </summary>
        private static readonly string ASSAY_TEMPLATE_FILE = "TrayTempTestTemplateRedux.xlsx";
        /// <summary>
        /// Tray flag: true when the latest tray reading is within TestParameters[0] of the tray set
        /// point.
        /// </summary>
        private bool _inRange;
        /// <summary>
        /// Second-sensor flag: manifold, strip or environment temperature, depending on the
        /// instrument branch, within TestParameters[2] of its derived target.
        /// </summary>
        private bool _inRange2;
        /// <summary>
        /// Third-sensor flag: true when the environment or ambient reading is below tray target
        /// plus 0.5 C.
        /// </summary>
        private bool _inRange3;
        /// <summary>
        /// Last tray reading; DoReport writes it to TEMPRESULT, so it must hold the final sample
        /// when DoTest ends.
        /// </summary>
        private double temperatureInC;
        private double temperature2InC;
        private EventWaitHandle _waitHandle;

        /// <summary>
        /// Starting value for the tray tolerance parameter; DoTest reads the parameter, not this
        /// field.
        /// </summary>
        private double _TemperatureTolerance;
        private double _MaximumTimeToReachTarget;

        /// <summary>
        /// Parallel sample lists: index i in every list belongs to the same reading, and _time
        /// holds its seconds since test start (0 for the first reading). DoReport loops over
        /// _time.Count and indexes all the others, so every reading must append one entry to each
        /// list.
        /// </summary>
        private List<double> _temperatureData;
        private List<double> _temperatureData2;
        private List<double> _temperatureData3;
        private List<bool> _inRangeList;
        private List<bool> _inRangeList2;
        private List<bool> _inRangeList3;
        private List<double> _time;

        /// <summary>
        /// Starting value for the second-sensor tolerance parameter, which becomes
        /// TestParameters[2].
        /// </summary>
        double _mTemperatureTolerance;

        /// <summary>
        /// Called by MEF once imports are satisfied: sets the test's metadata and the instrument
        /// types it supports, then creates the sample lists that ResetTest later clears and DoTest
        /// fills.
        /// </summary>
        public void OnImportsSatisfied()
        {
            Id = new Guid("{7C32F904-184A-4615-BC67-51303C7F0861}");
            Version = 1.21;
            Name = "Thermal";
            Description = "Test thermal control. Test if the temperature stays in tolerance after wait period. ";
            ShortDescription = "verifies the thermal tray heat control is within specification.";
            MandatorySuccess = false;
            Priority = 10;
            Type = "Temperature";
            NeedUser = false;
            InstrumentList.Add(InstrumentDescriptor.ELUX);
            InstrumentList.Add(InstrumentDescriptor.HATT);
            InstrumentList.Add(InstrumentDescriptor.ELUXE);
            InstrumentList.Add(InstrumentDescriptor.HATTE);
            InstrumentList.Add(InstrumentDescriptor.SEA);
            InstrumentList.Add(InstrumentDescriptor.ELUX_96);
            InstrumentList.Add(InstrumentDescriptor.HATT_96P);
            InstrumentList.Add(InstrumentDescriptor.ELUX_96E);

            // Marked not released; how the host uses this flag is decided outside this class.
            Released = false;
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            _temperatureData = new List<double>();
            _temperatureData2 = new List<double>();
            _temperatureData3 = new List<double>();
            _time = new List<double>();
            _inRangeList = new List<bool>();
            _inRangeList2 = new List<bool>();
            _inRangeList3 = new List<bool>();
            // Initial five-second Duration; InitializeTest replaces it with the maximum-time
            // parameter in minutes.
            Duration = TimeSpan.FromSeconds(5);

            FullTestDescription.Add("Test thermal tray heat control.");
            FullTestDescription.Add("Test would set temp target(s) and track the control of the temp over time.");
            FullTestDescription.Add("Read and record temperature every minute for the Tray and manifold, and verify it's within");
            FullTestDescription.Add("the parameter limits.  At the end of the time limit if the target is not reached,");
            FullTestDescription.Add("start a second wait period and record temperatures every minute.");
            FullTestDescription.Add("At the end of the second wait period if the target are not reached, the test fails.");
        }

        /// <summary>
        /// Returns the flags and lists to their starting state so a rerun does not append to the
        /// previous run's samples, which would misalign DoReport's rows.
        /// </summary>
        public override void ResetTest()
        {
            base.ResetTest();
            _inRange = false;
            _inRange2 = true; // Manifold always assume true when not present.
            _inRange3 = false;
            temperatureInC = 0;
            _temperatureData.Clear();
            _temperatureData2.Clear();
            _temperatureData3.Clear();
            _inRangeList.Clear();
            _inRangeList2.Clear();
            _inRangeList3.Clear();
            _time.Clear();
        }

        /// <summary>
        /// Builds the parameter list once per instance; the Initialized guard keeps a second call
        /// from clearing parameters a user has already edited.
        /// </summary>
        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            if (!Initialized)
            {
                base.InitializeTest(Controller, FromUtility);
                // Starting values: 0.4 C tray tolerance, 4 C second-sensor tolerance, 20 minutes
                // to reach target.
                _TemperatureTolerance = 0.4;
                _mTemperatureTolerance = 4;
                _MaximumTimeToReachTarget = 20;

                // Clearing first and adding in this order fixes the indexes DoTest and DoReport
                // rely on: 0 is tray tolerance, 1 is maximum time in minutes, 2 is the
                // second-sensor tolerance.
                TestParameters.Clear();
                TestParameter TemperatureTolerance = new TestParameter("TrayTemperatureTolerance", _TemperatureTolerance, 0.4, 0.0, 1.0, "C");
                // Maximum time in minutes; DoTest turns it into both the deadline and the progress
                // total.
                TestParameter maxTime = new TestParameter("MaximumTimeToReachTarget", _MaximumTimeToReachTarget, 20.0, 1.0, 40.0, "min");
                TestParameters.Add(TemperatureTolerance);
                TestParameters.Add(maxTime);

                // add a parameter for maniforld heater'
                if (Controller.ControllerEO.NumWellsPerAnalyte == 8 || Controller.Descriptor == InstrumentDescriptor.HATT_96P || Controller.Descriptor == InstrumentDescriptor.ELUX_96E)
                {
                    // Eight-well instruments and the HATT_96P and ELUX_96E types get the manifold
                    // name for index 2; other instruments get the environmental name with the same
                    // value and limits, so only the label differs.
                    TestParameter ManifoldTolerance = new TestParameter("ManifoldTemperatureTolerance", _mTemperatureTolerance, 4, 0.0, 5.0, "C");
                    TestParameters.Add(ManifoldTolerance);
                }
                else
                {
                    TestParameter mTolerance = new TestParameter("EnvironmentalTemperatureTolerance", _mTemperatureTolerance, 4, 0.0, 5.0, "C");
                    TestParameters.Add(mTolerance);
                }

                // Always set the Duration to the parameter value.
                Duration = TimeSpan.FromMinutes((double)maxTime.Value);
            }
        }

        public override void LoadStyles()
        {
            base.LoadStyles();
        }

        /// <summary>
        /// Returns the namespace-qualified template name, for example
        /// "TrayTemperatureTest.TrayTempTestTemplateRedux.xlsx".
        /// </summary>
        public override string GetExportTemplate()
        {
            return "TrayTemperatureTest." + ASSAY_TEMPLATE_FILE;
        }

        /// <summary>
        /// Samples until all three sensors are in range, the deadline passes, the tray reads 14 C
        /// or lower, WaitFor reports true, or an abort is seen. Each pass reads tray, second and
        /// third sensors, updates the three flags and appends one entry to each list. CompleteTest
        /// is called with PASS or FAIL where the code decides; the WaitFor and abort exits return
        /// without calling it.
        /// </summary>
        public override void DoTest(object Data)
        {
            // When BeginTest returns true, nothing is sampled and the lists stay empty.
            if (BeginTest())
                return;

            // Start time for the _time column; waitStart, set later, drives the deadline.
            DateTime testStart = DateTime.Now;
            double differenceInC = 0;
            // Deadline from parameter index 1, for example 20.0 gives 20 minutes.
            TimeSpan MaximumTimeToReachTarget = TimeSpan.FromMinutes((double)TestParameters[1].Value);
            TimeSpan ct = Controller.ControllerCommunication.TimeSinceConnection();
            TimeSpan maxWait = TimeSpan.FromMinutes((double)TestParameters[1].Value);
            bool OutOfTeminalRange = true;

            // Every target in this method derives from this set point read once at the start;
            // later changes to the set point are not picked up here.
            double trayTarget = Controller.ControllerTemperature.TrayHeaterSetTemperature;
            _inRange2 = true; // Manifold always assume true when not present.
            _inRange3 = false;
            int count = 0;
            int total;

            // Progress total is twice the minute count, for example 20 minutes gives 40, while
            // count rises by one per minute, so the bar reaches about half at the deadline.
            long Wait = (long)((double)TestParameters[1].Value * 2);
            total = (int)Wait;

            // First reading, stored at time 0 so DoReport's first row is the starting state.
            temperatureInC = Controller.ControllerTemperature.DirectSampleTrayTemperature;
            _temperatureData.Add(temperatureInC);
            _time.Add(0);
            differenceInC = Math.Abs(temperatureInC - trayTarget);
            // In range when the absolute difference is within the tolerance, inclusive: with
            // target 37 and tolerance 0.4, 37.4 passes and 37.5 fails.
            if (differenceInC <= (double)TestParameters[0].Value)
            {
                _inRange = true;
            }
            else
            {
                _inRange = false;
            }
            _inRangeList.Add(_inRange);

            // A tray reading of 14 C or lower fails at once as a possible disconnection, before
            // any waiting.
            if (temperatureInC <= 14)
            {
                CompleteTest(TestResult.FAIL, "Possible Thermistor disconnection.");
                // Pads the other lists with 0 and false so they match _time's single entry,
                // keeping DoReport's row indexing aligned.
                _temperatureData2.Add(0);
                _temperatureData3.Add(0);
                _inRangeList2.Add(false);
                _inRangeList3.Add(false);
                return;
            }

            // Eight-well instruments compare a manifold reading against tray target plus
            // ManifoldHeaterOffset, and use the environment reading as the third sensor.
            if (Controller.ControllerEO.NumWellsPerAnalyte == 8)
            {
                // For example, target 37 and offset 3 give a manifold target of 40; with tolerance
                // 4, readings from 36 to 44 count as in range.
                double manifoldTarget = trayTarget + (double)Controller.ControllerTemperature.GetSpecialProperty("ManifoldHeaterOffset");
                temperature2InC = (double)Controller.ControllerTemperature.GetSpecialProperty("CurrentManifoldTemperature");
                differenceInC = Math.Abs(temperature2InC - manifoldTarget);
                _temperatureData2.Add(temperature2InC);
                // On firmware below 0.49 the manifold is recorded but not judged, so _inRange2
                // keeps the true it was given above.
                if (Controller.ControllerCommunication.FirmwareRevision >= 0.49)
                {
                    if (differenceInC <= (double)TestParameters[2].Value)
                    {
                        _inRange2 = true;
                    }
                    else
                    {
                        _inRange2 = false;
                    }
                }

                double env = Controller.ControllerTemperature.DirectEnvTemperature;
                _temperatureData3.Add(env);
                // Third sensor fails when it reaches tray target plus 0.5: with target 37, 37.5
                // fails and 37.49 passes.
                if (env >= (trayTarget + .5))
                {
                    _inRange3 = false;
                }
                else
                {
                    _inRange3 = true;
                }
            }
            else if (Controller.Descriptor == InstrumentDescriptor.HATT_96P|| Controller.Descriptor == InstrumentDescriptor.ELUX_96E)
            {
                // HATT_96P and ELUX_96E compare a strip reading against tray target plus the same
                // ManifoldHeaterOffset, and use ambient as the third sensor.
                double envTarget = trayTarget + (double)Controller.ControllerTemperature.GetSpecialProperty("ManifoldHeaterOffset");
                temperature2InC = (double)Controller.ControllerTemperature.GetSpecialProperty("CurrentStripTemperature");
                differenceInC = Math.Abs(temperature2InC - envTarget);
                _temperatureData2.Add(temperature2InC);
                if (differenceInC <= (double)TestParameters[2].Value)
                {
                    _inRange2 = true;
                }
                else
                {
                    _inRange2 = false;
                }

                double ambient = (double)Controller.ControllerTemperature.GetSpecialProperty("CurrentAmbientTemperature");
                _temperatureData3.Add(ambient);
                if (ambient >= (trayTarget + .5))
                {
                    _inRange3 = false;
                }
                else
                {
                    _inRange3 = true;
                }
            }
            else
            {
                // All other instruments compare the environment reading against tray target plus
                // EnvHeaterOffset, and use ambient as the third sensor.
                double envTarget = trayTarget + (double)Controller.ControllerTemperature.GetSpecialProperty("EnvHeaterOffset");
                temperature2InC = Controller.ControllerTemperature.DirectEnvTemperature;
                differenceInC = Math.Abs(temperature2InC - envTarget);
                if (differenceInC <= (double)TestParameters[2].Value)
                {
                    _inRange2 = true;
                }
                else
                {
                    _inRange2 = false;
                }
                _temperatureData2.Add(temperature2InC);
                double ambient = (double)Controller.ControllerTemperature.GetSpecialProperty("CurrentAmbientTemperature");
                _temperatureData3.Add(ambient);
                if (ambient >= (trayTarget + .5))
                {
                    _inRange3 = false;
                }
                else
                {
                    _inRange3 = true;
                }
            }
            // Each branch adds exactly one second- and third-sensor value, so after this every
            // list holds one entry.
            _inRangeList2.Add(_inRange2);
            _inRangeList3.Add(_inRange3);
            // If everything is already in range, the test passes without any waiting.
            if (_inRange && _inRange2 && _inRange3)
            {
                CompleteTest();
                return;
            }

            OutOfTeminalRange = true;
            // Deadline timing starts here, after the first sample, not at testStart.
            DateTime waitStart = DateTime.Now;

            // Exits only through break or return; OutOfTeminalRange is never set false in the
            // loop.
            while (OutOfTeminalRange)
            {
                SetTestProgress("Reading temperature", count, total, true);
                // Waits one minute between readings; when WaitFor returns true the loop stops
                // without calling CompleteTest.
                if (WaitFor(TimeSpan.FromMinutes(1.0), 1000, 1000))
                    break;

                count++;

                // An abort is checked before the new sample is taken, so no partial row is
                // appended.
                if (CheckAbort())
                    return;

                DateTime w = DateTime.Now;
                // stepDeltaTime is measured for the deadline; timeSinceStart, from the first
                // reading, is stored as seconds for the report's time column.
                TimeSpan stepDeltaTime = w - waitStart;
                TimeSpan timeSinceStart = w - testStart;
                temperatureInC = Controller.ControllerTemperature.DirectSampleTrayTemperature;
                _temperatureData.Add(temperatureInC);
                _time.Add(timeSinceStart.TotalSeconds);


                // Same three instrument branches as the first reading, but here each sample is
                // appended before its check; every branch still appends exactly one second- and
                // third-sensor value.
                if (Controller.ControllerEO.NumWellsPerAnalyte == 8)
                {
                    temperature2InC = (double)Controller.ControllerTemperature.GetSpecialProperty("CurrentManifoldTemperature");
                    _temperatureData2.Add(temperature2InC);
                    double env = Controller.ControllerTemperature.DirectEnvTemperature;
                    _temperatureData3.Add(env);
                    double manifoldTarget = trayTarget + (double)Controller.ControllerTemperature.GetSpecialProperty("ManifoldHeaterOffset");
                    differenceInC = Math.Abs(temperature2InC - manifoldTarget);
                    // Below firmware 0.49 the manifold flag keeps its previous value, which starts
                    // as true.
                    if (Controller.ControllerCommunication.FirmwareRevision >= 0.49)
                    {
                        if (differenceInC <= (double)TestParameters[2].Value)
                        {
                            _inRange2 = true;
                        }
                        else
                        {
                            _inRange2 = false;
                        }
                    }

                    if (env >= (trayTarget + .5))
                    {
                        _inRange3 = false;
                    }
                    else
                    {
                        _inRange3 = true;
                    }
                }
                else if (Controller.Descriptor == InstrumentDescriptor.HATT_96P || Controller.Descriptor == InstrumentDescriptor.ELUX_96E)
                {
                    // The strip reading is judged against the manifold offset, as in the first
                    // reading.
                    temperature2InC = (double)Controller.ControllerTemperature.GetSpecialProperty("CurrentStripTemperature");
                    _temperatureData2.Add(temperature2InC);
                    double ambient = (double)Controller.ControllerTemperature.GetSpecialProperty("CurrentAmbientTemperature");
                    _temperatureData3.Add(ambient);
                    double envTarget = trayTarget + (double)Controller.ControllerTemperature.GetSpecialProperty("ManifoldHeaterOffset");
                    differenceInC = Math.Abs(temperature2InC - envTarget);
                    if (differenceInC <= (double)TestParameters[2].Value)
                    {
                        _inRange2 = true;
                    }
                    else
                    {
                        _inRange2 = false;
                    }
                    if (ambient >= (trayTarget + .5))
                    {
                        _inRange3 = false;
                    }
                    else
                    {
                        _inRange3 = true;
                    }
                }
                else
                {
                    // Environment reading judged against EnvHeaterOffset, with ambient as the
                    // third sensor.
                    temperature2InC = Controller.ControllerTemperature.DirectEnvTemperature;
                    _temperatureData2.Add(temperature2InC);
                    double ambient = (double)Controller.ControllerTemperature.GetSpecialProperty("CurrentAmbientTemperature");
                    _temperatureData3.Add(ambient);
                    double envTarget = trayTarget + (double)Controller.ControllerTemperature.GetSpecialProperty("EnvHeaterOffset");
                    differenceInC = Math.Abs(temperature2InC - envTarget);

                    if (differenceInC <= (double)TestParameters[2].Value)
                    {
                        _inRange2 = true;
                    }
                    else
                    {
                        _inRange2 = false;
                    }
                    if (ambient >= (trayTarget + .5))
                    {
                        _inRange3 = false;
                    }
                    else
                    {
                        _inRange3 = true;
                    }
                }

                // Tray is judged after the other sensors; it uses the tray reading taken at the
                // top of this pass.
                differenceInC = Math.Abs(temperatureInC - trayTarget);


                if (differenceInC <= (double)TestParameters[0].Value)
                {
                    _inRange = true;
                }
                else
                {
                    _inRange = false;
                }

                // One flag per list per pass keeps the flag lists the same length as the sample
                // lists.
                _inRangeList.Add(_inRange);
                _inRangeList2.Add(_inRange2);
                _inRangeList3.Add(_inRange3);

                // Being in range wins over the deadline: a pass whose readings are all in range
                // completes as PASS even after the deadline has passed.
                if (_inRange && _inRange2 && _inRange3)
                {
                    CompleteTest();
                    break;
                }

                // Checked after each one-minute sample, so with a 20-minute limit the test fails
                // at the first reading taken once more than 20 minutes have passed since
                // waitStart.
                if (stepDeltaTime > MaximumTimeToReachTarget)
                {
                    CompleteTest(TestResult.FAIL, "Maximum wait is reached.");
                    break;
                }

                // The disconnection check comes last, so a pass already past the deadline reports
                // the timeout message instead.
                if (temperatureInC <= 14)
                {
                    CompleteTest(TestResult.FAIL, "Possible Thermistor disconnection.");
                    break;
                }
            }
        }

        /// <summary>
        /// Fills the template: final result and description, parameters, instrument-specific labels
        /// and targets, then one row per sample. It depends on DoTest having appended equal-length
        /// lists and on the parameter order set in InitializeTest.
        /// </summary>
        public override void DoReport()
        {
            // Write Result to Summary
            // Get the last row in the results spreadsheet
            DefinedNameVal finalResultDefinedName = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");
            // Each result writes its word into the FINAL_RESULT cell with a matching style;
            // results not listed leave the cell unchanged.
            if (Result == TestResult.PASS)
                Xlsxwrapper.SetValue(finalResultDefinedName.SheetName,
                                     finalResultDefinedName.StartColumn,
                                     uint.Parse(finalResultDefinedName.StartRow.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                                     "PASSED",
                                     StyleMap["GRID_GOOD_STYLE"]);
            else if (Result == TestResult.FAIL)
                Xlsxwrapper.SetValue(finalResultDefinedName.SheetName,
                                     finalResultDefinedName.StartColumn,
                                     uint.Parse(finalResultDefinedName.StartRow.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                                     "FAILED",
                                     StyleMap["GRID_ERROR_STYLE"]);
            else if (Result == TestResult.ABORT)
                Xlsxwrapper.SetValue(finalResultDefinedName.SheetName,
                                     finalResultDefinedName.StartColumn,
                                     uint.Parse(finalResultDefinedName.StartRow.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                                     "ABORTED",
                                     StyleMap["GRID_ABORT_STYLE"]);
            else if (Result == TestResult.NOT_STARTED)
                Xlsxwrapper.SetValue(finalResultDefinedName.SheetName,
                                     finalResultDefinedName.StartColumn,
                                     uint.Parse(finalResultDefinedName.StartRow.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                                     "NOT STARTED",
                                     StyleMap["GRID_ABORT_STYLE"]);

            // Set Result description
            Xlsxwrapper.SetValue(finalResultDefinedName.SheetName,
                                 OpenXMLUtil.ColumnNumberToLabel(4),
                                 uint.Parse(finalResultDefinedName.StartRow.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                                 ResultDescription,
                                 StyleMap["NORMAL_STYLE"]);

            // P_1 to P_3 are the set point, tray tolerance and maximum time; the set point is read
            // again now, not taken from the test run.
            Xlsxwrapper.SetValueForNamedRange("P_1", Controller.ControllerTemperature.TrayHeaterSetTemperature);
            Xlsxwrapper.SetValueForNamedRange("P_2", (double)TestParameters[0].Value);
            Xlsxwrapper.SetValueForNamedRange("P_3", (double)TestParameters[1].Value);

            // Labels and the second-sensor target follow the same instrument branches as DoTest;
            // only eight-well instruments also relabel EXTRATEMP2.
            if (Controller.ControllerEO.NumWellsPerAnalyte == 8  )
            {
                Xlsxwrapper.SetValueForNamedRange("PARAM4", (double)TestParameters[2].Value);
                Xlsxwrapper.SetValueForNamedRange("APARAM4", "Manif. Temp. Tolerance:");
                Xlsxwrapper.SetValueForNamedRange("EXTRATEMP", "Manif. Temperature (C)");
                Xlsxwrapper.SetValueForNamedRange("EXTRATEMP2", "Env. Temperature (C)");

                Xlsxwrapper.SetValueForNamedRange("APARAM5", "Manif. Temp. Target:");
                double manifold = Controller.ControllerTemperature.TrayHeaterSetTemperature + (double)Controller.ControllerTemperature.GetSpecialProperty("ManifoldHeaterOffset");
                Xlsxwrapper.SetValueForNamedRange("PARAM5", manifold);
            }
            else if (Controller.Descriptor == InstrumentDescriptor.HATT_96P || Controller.Descriptor == InstrumentDescriptor.ELUX_96E)
            {
                // HATT_96P and ELUX_96E use manifold labels and the manifold offset for their
                // strip reading.
                Xlsxwrapper.SetValueForNamedRange("PARAM4", (double)TestParameters[2].Value);
                Xlsxwrapper.SetValueForNamedRange("APARAM4", "Manif. Temp. Tolerance:");
                Xlsxwrapper.SetValueForNamedRange("EXTRATEMP", "Manif. Temperature (C)");

                Xlsxwrapper.SetValueForNamedRange("APARAM5", "Manif. Temp. Target:");
                double manifold = Controller.ControllerTemperature.TrayHeaterSetTemperature + (double)Controller.ControllerTemperature.GetSpecialProperty("ManifoldHeaterOffset");
                Xlsxwrapper.SetValueForNamedRange("PARAM5", manifold);
            }
            else
            {
                // Other instruments show environment labels and tray set point plus
                // EnvHeaterOffset.
                Xlsxwrapper.SetValueForNamedRange("PARAM4", (double)TestParameters[2].Value);
                Xlsxwrapper.SetValueForNamedRange("APARAM4", "Env. Temp. Tolerance:");
                Xlsxwrapper.SetValueForNamedRange("EXTRATEMP", "Env. Temperature (C)");

                Xlsxwrapper.SetValueForNamedRange("APARAM5", "Env. Temp. Target:");
                double env = Controller.ControllerTemperature.TrayHeaterSetTemperature + (double)Controller.ControllerTemperature.GetSpecialProperty("EnvHeaterOffset");
                Xlsxwrapper.SetValueForNamedRange("PARAM5", env);
            }

            // With the test not started only the header and parameters are written; there are no
            // samples to list.
            if (Result == TestResult.NOT_STARTED)
                return;

            // Last tray reading rounded to two places, for example 37.456 becomes 37.46.
            Xlsxwrapper.SetValueForNamedRange("TEMPRESULT", Math.Round(temperatureInC, 2));

            // time, tray temperature, manifold temperature
            DefinedNameVal TimePos = Xlsxwrapper.GetDefinedNameByKey("TIMEPOS");
            // Named ranges give the columns for tray, second sensor and ambient; all rows use the
            // sheet and start row of TIMEPOS.
            DefinedNameVal TrayTempPos = Xlsxwrapper.GetDefinedNameByKey("TEMPERATUREEPOS");
            DefinedNameVal ManifoldPos = Xlsxwrapper.GetDefinedNameByKey("POST");
            DefinedNameVal Ambient = Xlsxwrapper.GetDefinedNameByKey("AMBIENTPOS");

            string sheetName = TimePos.SheetName;
            // Start row parsed from text; each sample then moves down one row.
            uint row = uint.Parse(TimePos.StartRow);


            double trayTarget = Controller.ControllerTemperature.TrayHeaterSetTemperature;

            if (_time.Count > 0)
            {
                // Row lp writes sample lp from every list, which is why DoTest keeps all lists the
                // same length as _time.
                for (int lp = 0; lp < _time.Count; lp++)
                {
                    Xlsxwrapper.SetValue(sheetName,
                                         TimePos.StartColumn,
                                         row,
                                         _time[lp],
                                         StyleMap["CENTER_GRID_STYLE"]);

                    // Tray value styled good or error from its in-range flag at that same sample.
                    if (_inRangeList[lp])
                    {
                        Xlsxwrapper.SetValue(sheetName,
                                             TrayTempPos.StartColumn,
                                             row,
                                             Math.Round(_temperatureData[lp], 2),
                                             StyleMap["GRID_GOOD_STYLE"]);
                    }
                    else
                    {
                        Xlsxwrapper.SetValue(sheetName,
                                             TrayTempPos.StartColumn,
                                             row,
                                             Math.Round(_temperatureData[lp], 2),
                                             StyleMap["GRID_ERROR_STYLE"]);
                    }

                    // On eight-well instruments with firmware below 0.49 the manifold column is
                    // always styled good, since DoTest did not judge it.
                    if (Controller.ControllerEO.NumWellsPerAnalyte == 8)
                    {
                        if (Controller.ControllerCommunication.FirmwareRevision >= 0.49)
                        {
                            if (_inRangeList2[lp])
                            {
                                Xlsxwrapper.SetValue(sheetName,
                                                     ManifoldPos.StartColumn,
                                                     row,
                                                     Math.Round(_temperatureData2[lp], 2),
                                                     StyleMap["GRID_GOOD_STYLE"]);
                            }
                            else
                            {
                                Xlsxwrapper.SetValue(sheetName,
                                                     ManifoldPos.StartColumn,
                                                     row,
                                                     Math.Round(_temperatureData2[lp], 2),
                                                     StyleMap["GRID_ERROR_STYLE"]);
                            }
                        }
                        else
                        {
                            Xlsxwrapper.SetValue(sheetName,
                                ManifoldPos.StartColumn,
                                row,
                                Math.Round(_temperatureData2[lp], 2),
                                StyleMap["GRID_GOOD_STYLE"]);
                        }
                    }
                    else
                    {
                        // Other instruments style the second sensor from its recorded flag.
                        if (_inRangeList2[lp])
                        {
                            Xlsxwrapper.SetValue(sheetName,
                                                 ManifoldPos.StartColumn,
                                                 row,
                                                 Math.Round(_temperatureData2[lp], 2),
                                                 StyleMap["GRID_GOOD_STYLE"]);
                        }
                        else
                        {
                            Xlsxwrapper.SetValue(sheetName,
                                                 ManifoldPos.StartColumn,
                                                 row,
                                                 Math.Round(_temperatureData2[lp], 2),
                                                 StyleMap["GRID_ERROR_STYLE"]);
                        }
                    }

                    // Third sensor styled from its own flag.
                    if (_inRangeList3[lp])
                    {
                        Xlsxwrapper.SetValue(sheetName,
                                             Ambient.StartColumn,
                                             row,
                                             Math.Round(_temperatureData3[lp], 2),
                                             StyleMap["GRID_GOOD_STYLE"]);
                    }
                    else
                    {
                        Xlsxwrapper.SetValue(sheetName,
                                             Ambient.StartColumn,
                                             row,
                                             Math.Round(_temperatureData3[lp], 2),
                                             StyleMap["GRID_ERROR_STYLE"]);
                    }
                    row ++;
                }

            }
        }
        /// <summary>
        /// Judged only on the flags from the last reading: PASS only when tray, second and third
        /// sensor were all in range then.
        /// </summary>
        public override TestResult AnalyzeTestResults()
        {
            if (_inRange && _inRange2 && _inRange3)
            {
                return TestResult.PASS;
            }
            return TestResult.FAIL;
        }

        /// <summary>
        /// Builds the result text from the last reading's three flags. Sensor names depend only on
        /// whether NumWellsPerAnalyte is 8: then the second flag is Manifold and the third Env.;
        /// otherwise the second is Env. and the third Ambient.
        /// </summary>
        public override string GetResultDescription()
        {
            // No text while running, and a fixed message when aborted, before any flags are read.
            if (Result == TestResult.IN_PROGRESS)
                return string.Empty;
            if (Result == TestResult.ABORT)
                return "Test aborted";
            string resultDescription = "The temperature test passed.";
            // Fail prefix; exactly one of the seven failing cases below appends the sensor names.
            string fail = "These Temperatures are outside the valid range: ";

            // For example, all three out of range on an eight-well instrument gives "These
            // Temperatures are outside the valid range: Tray Temperature, Manifold Temperature and
            // Env. Temperature."
            if (!_inRange && !_inRange2 && !_inRange3)
            {
                if (Controller.ControllerEO.NumWellsPerAnalyte != 8)
                {
                    fail += "Tray Temperature, Env. Temperature and Ambient Temperature.";
                }
                else
                {
                    fail += "Tray Temperature, Manifold Temperature and Env. Temperature.";
                }
            }

            // Tray in range but both other sensors out.
            if (_inRange && !_inRange2 && !_inRange3)
            {
                if (Controller.ControllerEO.NumWellsPerAnalyte != 8)
                {
                    fail += "Env. Temperature and Ambient Temperature.";
                }
                else
                {
                    fail += "Manifold Temperature and Env. Temperature.";
                }
            }

            if (_inRange && _inRange2 && !_inRange3)
            {
                if (Controller.ControllerEO.NumWellsPerAnalyte != 8)
                {
                    fail += "Ambient Temperature.";
                }
                else
                {
                    fail += "Env. Temperature.";
                }

            }

            if (!_inRange && !_inRange2 && _inRange3)
            {
                if (Controller.ControllerEO.NumWellsPerAnalyte != 8)
                {
                    fail += "Tray Temperature and Env. Temperature.";
                }
                else
                {
                    fail += "Tray Temperature and Manifold Temperature.";
                }
            }

            if (!_inRange && _inRange2 && !_inRange3)
            {
                if (Controller.ControllerEO.NumWellsPerAnalyte != 8)
                {
                    fail += "Tray Temperature and Ambient Temperature.";
                }
                else
                {
                    fail += "Tray Temperature and Env. Temperature.";
                }
            }

            // Only the tray is out; the text is the same on every instrument.
            if (!_inRange && _inRange2 && _inRange3)
            {
                fail += "Tray Temperature.";
            }

            if (_inRange && !_inRange2 && _inRange3)
            {
                if (Controller.ControllerEO.NumWellsPerAnalyte != 8)
                {
                    fail += "Env. Temperature.";
                }
                else
                {
                    fail += "Manifold Temperature.";
                }
            }

            // All three in range is the only case returning the pass text; every other case
            // returns the fail text built above.
            if (_inRange && _inRange2 && _inRange3)
            {
                return resultDescription;
            }
            else
            {
                return fail;
            }
        }

    }
}
