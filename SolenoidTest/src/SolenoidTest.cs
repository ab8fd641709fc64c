/*
 * Runs a pressure-drop check on four injection ports. For each port it pressurizes the line with
 * the compressor, opens that port's valve and times how long the measured pressure takes to fall
 * to a low threshold. OnImportsSatisfied sets fixed metadata and sizes the three per-port result
 * lists, and InitializeTest builds the three editable parameters. DoTest fills the result lists,
 * and AnalyzeTestResults, GetResultDescription and DoReport read them back. Parameters are read by
 * position 0, 1 and 2, and the injection pressure set point is restored on each return after
 * DoTest changes it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Events;
using Test.TestBase;
using MIRONO.Infrastructure;

namespace SolenoidTest
{
    /// <summary>
    /// Check if the valves are working properly
    /// </summary>
    [Export(typeof(ITestInterface))]
    [ExportOrderMap("OverallSystemTest5")]
    public class SolenoidTest : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Pressure thresholds in psi, used only as the initial values of the parameters built in
        /// InitializeTest; the test itself reads TestParameters, not these fields.
        /// </summary>
        double _highTargetPressure;
        double _lowTargetPressure;
        /// <summary>
        /// Pressure-drop time limit in milliseconds, likewise only copied into the third parameter.
        /// </summary>
        Int32 _duration;
        /// <summary>
        /// Used purely as a timed pause: each use calls Reset and then WaitOne(timeout), and
        /// nothing in this class sets it, so every wait lasts the full timeout.
        /// </summary>
        EventWaitHandle _waitHandle;

        /// <summary>
        /// GetExportTemplate prefixes this with "SolenoidTest.", giving
        /// "SolenoidTest.SolenoidTestTemplateRedux.xlsx".
        /// </summary>
        private static readonly String ASSAY_TEMPLATE_FILE = "SolenoidTestTemplateRedux.xlsx";

        /// <summary>
        /// The three result lists hold one entry per port, with index 0 to 3 matching ports A to D.
        /// </summary>
        List<double> _finalPressure;
        List<TimeSpan> _timeToLowPressure;
        List<double> _startPressure;

        public void OnImportsSatisfied()
        {
            // Fixed Guid that identifies this test independently of its display name.
            Id = new Guid("{8A48A63B-CAAD-41BE-9203-0B3D217CEDD3}");
            Version = 1.1;
            Name = "Injection Solenoid Test";
            Description = "This test will check if the valves are opening correctly.";
            MandatorySuccess = true;
            Priority = 0;
            Type = "INJECTION";
            NeedUser = false;
            // Instrument descriptors this test declares support for.
            InstrumentList.Add(InstrumentDescriptor.Control);
            InstrumentList.Add(InstrumentDescriptor.EyeToElbow);
            InstrumentList.Add(InstrumentDescriptor.EyeToElbowV2Single);
            InstrumentList.Add(InstrumentDescriptor.EyeToElbowV2BiPlex);
            InstrumentList.Add(InstrumentDescriptor.EyeToElbowV2MultiPlex);
            InstrumentList.Add(InstrumentDescriptor.EyeToFish);
            InstrumentList.Add(InstrumentDescriptor.EyeToFishPro);
            InstrumentList.Add(InstrumentDescriptor.EyeToFishProV2);
            Released = false;
            
            // Created unsignaled so the first WaitOne actually blocks for its timeout.
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            
            // Initialize lists
            _finalPressure = new List<double> { 0, 0, 0, 0 };
            // Each list is pre-filled with four entries because ResetTest and DoTest assign by
            // index and never add; an empty list would throw on the first write.
            _startPressure = new List<double> { 0, 0, 0, 0 };
            _timeToLowPressure = new List<TimeSpan> { TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero };

            Duration = TimeSpan.FromSeconds(15);

            // Test Purpose

            FullTestDescription.Add("This test will check if the valves are opening correctly.");
            // Step list shown to the user; HIGHTARGETPRESSURE and LOWTARGETPRESSURE refer to the
            // first two parameters.
            FullTestDescription.Add("1.Close all valves.");
            FullTestDescription.Add("2.For each ports");
            FullTestDescription.Add("- Bring pressure to HIGHTARGETPRESSURE.");
            FullTestDescription.Add("- Open valve for the appropriate port.");
            FullTestDescription.Add("- Record time it takes for the pressure to drop to a LOWTARGETPRESSURE.");
            FullTestDescription.Add("- Open all valves and wait 1 sec to be sure pressure is back to 0.");
        }

        /// <summary>
        /// Reset test
        /// </summary>
        public override void ResetTest()
        {
            // Clears all per-port results so a rerun or report cannot show values left from a
            // previous run.
            base.ResetTest();
            for (int i = 0; i < 4; ++i)
            {
                _finalPressure[i] = 0;
                _startPressure[i] = 0;
                _timeToLowPressure[i] = TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Initialize test : Parameter that could be modified 
        /// </summary>
        /// <param name="Controller">Controller that does the test</param>
        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            // Parameters are built only while Initialized is false, so later calls leave any
            // edited parameter values untouched.
            if (!Initialized)
            {
                base.InitializeTest(Controller, FromUtility);

                _highTargetPressure = 3;    // psi
                _lowTargetPressure = 0.2;   // psi

                // V2 Elbow variants get a 600 ms drop limit and other instruments 2000 ms. A
                // utility run then forces 600 ms regardless of instrument.
                if ((Controller.Descriptor == InstrumentDescriptor.EyeToElbowV2Single) ||
                    (Controller.Descriptor == InstrumentDescriptor.EyeToElbowV2BiPlex) ||
                    (Controller.Descriptor == InstrumentDescriptor.EyeToElbowV2MultiPlex))
                {
                    _duration = 600;   // ms
                }
                else
                {
                    _duration = 2000;   // ms
                }

                if (FromUtility == true)
                {
                    _duration = 600;
                }

                // The order of the Add calls below is the contract: index 0 is the high pressure,
                // 1 the low pressure and 2 the time limit. The order matters because DoTest,
                // AnalyzeTestResults, GetResultDescription and DoReport read the parameters by
                // position and cast them.
                TestParameters.Clear();
                TestParameter param1 = new TestParameter("HighTargetPressure", _highTargetPressure, 3.0, 0.5, 8.0, "PSI", false);
                TestParameter param2 = new TestParameter("LowTargetPressure", _lowTargetPressure, 0.2, 0.0, 1.0, "PSI", false);
                TestParameter param3 = new TestParameter("PressureDropTime", _duration, 2000, 500, 5000, "ms", false);
                TestParameters.Add(param1);
                TestParameters.Add(param2);
                TestParameters.Add(param3);

                Duration = TimeSpan.FromSeconds(15);
                
                // Only a BiPlex instrument stays available in utility mode. This check uses the
                // communication layer's descriptor rather than Controller.Descriptor.
                if (Controller.ControllerCommunication.InstrumentDescriptor != InstrumentDescriptor.EyeToElbowV2BiPlex)
                {
                    AvailableInUtility = false;
                }
            }
        }

        /// <summary>
        /// Load style used for report
        /// </summary>
        public override void LoadStyles()
        {
            base.LoadStyles();
        }

        /// <summary>
        /// Get template file to help create report
        /// </summary>
        public override String GetExportTemplate()
        {
            // Combines the fixed prefix with the template file name.
            return "SolenoidTest." + ASSAY_TEMPLATE_FILE;
        }

        /// <summary>
        /// Task to run if test aborted
        /// </summary>
        public override void TestAbortTask()
        {
            // On abort, all valves are opened for one second to vent residual pressure and then
            // closed again; -1 addresses every valve, as in DoTest.
            base.TestAbortTask();

            base.Controller.ControllerInjection.SetValveStatus(-1, true);

            _waitHandle.Reset();
            _waitHandle.WaitOne(1000);

            base.Controller.ControllerInjection.SetValveStatus(-1, false);
        }

        /// <summary>
        /// Thread that do the test procedure
        /// </summary>
        /// <param name="Data"></param>
        public override void DoTest(Object Data)
        {
            // A true return from BeginTest means the test must not proceed.
            if (BeginTest(true)) return;

            // A cartridge must be removed first; a true return from UnloadCartridge ends the test
            // here.
            if (Controller.CartridgeDetected)
            {
                if (UnloadCartridge(1, 1, "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.",
                    true, true, ClientAttentionRequest.BlockUntilAcknowledged,
                    false, true)) return;
            }

            // Called only when the instrument reports eight wells per analyte.
            if (Controller.ControllerEO.NumWellsPerAnalyte == 8)
                Controller.ControllerInjection.GetSpecialProperty("InjectionZeroTest");

            // Saved so the instrument's own set point can be put back on each return below.
            Double previousInjectionPressure = Controller.ControllerInjection.InjectionPressure;

            // The set point becomes HighTargetPressure, so WaitForInjectionPressure waits for that
            // value.
            Controller.ControllerInjection.InjectionPressure = (double)TestParameters[0].Value;

            // Character label for progress and messages, starting at 'A' and incremented once per
            // iteration, so port 0 to 3 shows as A to D.
            Int32 testPort = 'A';
            for (Int32 port = 0; port < 4; port++)
            {
                SetTestProgress("Port " + ((Char)testPort).ToString(), port, 4, true);
                // All valves are closed so the compressor can build pressure in the line.
                Controller.ControllerInjection.SetValveStatus(-1, false);

                // Aim for the high target pressure
                Controller.ControllerInjection.CompressorStatus = true;
                try
                {
                    // An exception here means the target was not reached. The catch vents for two
                    // seconds, fails the whole test and skips any remaining ports.
                    Controller.ControllerInjection.WaitForInjectionPressure();
                }
                catch (Exception)
                {
                    // Target pressure has not been reached, fail this port
                    Controller.ControllerInjection.CompressorStatus = false;
                    Controller.ControllerInjection.SetValveStatus(-1, true);
                    _waitHandle.Reset();
                    _waitHandle.WaitOne(2000);
                    Controller.ControllerInjection.SetValveStatus(-1, false);

                    CompleteTest(TestResult.FAILED, "Target pressure not reached");
                    Controller.ControllerInjection.InjectionPressure = previousInjectionPressure;
                    return;
                }
                Controller.ControllerInjection.CompressorStatus = false;

                // Start pressure is sampled after the compressor is switched off, just before the
                // valve opens.
                _startPressure[port] = Controller.ControllerInjection.Pressure;

                // Elapsed time is measured with wall-clock DateTime.Now, so its resolution follows
                // the system clock.
                DateTime start = DateTime.Now;

                // MapPort turns the port index into the valve number; DoReport writes the same
                // mapping into its valve column.
                Controller.ControllerInjection.SetValveStatus(Controller.ControllerInjection.MapPort(port), true);

                // Wait for pressure to drop to safety
                do
                {
                    // The loop polls without sleeping and stops on the first of three conditions:
                    // pressure at or below the low threshold, elapsed time at or over the limit,
                    // or an abort. For example, with a 600 ms limit and a 0.2 psi threshold, a
                    // port still at 0.35 psi at 600 ms leaves the loop with both recorded values
                    // counting as failures.
                    _finalPressure[port] = Controller.ControllerInjection.Pressure;
                    _timeToLowPressure[port] = DateTime.Now - start;

                    if (_finalPressure[port] <= (double)TestParameters[1].Value)
                        break;

                    if (_timeToLowPressure[port].TotalMilliseconds >= (Int32)TestParameters[2].Value)
                        break;

                    if (CheckAbort())
                    {
                        Controller.ControllerInjection.InjectionPressure = previousInjectionPressure;
                        return;
                    }
                }
                while (true);

                // Progress is marked complete for this port before venting.
                SetTestProgress("Port " + ((Char)testPort).ToString(), 4, 4, true);

                // All valves are opened for one second so the line is back near zero before the
                // next port. The next iteration's SetValveStatus(-1, false) closes them again.
                Controller.ControllerInjection.SetValveStatus(-1, true);

                _waitHandle.Reset();
                _waitHandle.WaitOne(1000);

                testPort++;
            }

            // Final abort check after the last port, before the test is completed.
            if (CheckAbort())
            {
                Controller.ControllerInjection.InjectionPressure = previousInjectionPressure;
                Controller.ControllerInjection.SetValveStatus(-1, false);
                return;
            }

            Controller.ControllerInjection.InjectionPressure = previousInjectionPressure;
            Controller.ControllerInjection.SetValveStatus(-1, false);

            CompleteTest();
        }

        /// <summary>
        /// Create Xlsx report
        /// </summary>
        public override void DoReport()
        {
            // report result to main template
            DefinedNameVal finalResult = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");
            // The overall result goes into the FINAL_RESULT cell, styled by outcome; an UNKNOWN
            // result writes nothing there.
            if (Result == TestResult.PASSED)
            {
                Xlsxwrapper.SetValue(finalResult.SheetName, finalResult.StartColumn,
                   uint.Parse(finalResult.StartRow.ToString()), "PASSED",
                   StyleMap["GRID_GOOD_STYLE"]);
            }
            else if (Result == TestResult.FAILED)
            {
                Xlsxwrapper.SetValue(finalResult.SheetName, finalResult.StartColumn,
                    uint.Parse(finalResult.StartRow.ToString()), "FAILED",
                    StyleMap["GRID_ERROR_STYLE"]);
            }
            else if (Result == TestResult.ABORTED)
            {
                Xlsxwrapper.SetValue(finalResult.SheetName, finalResult.StartColumn,
                   uint.Parse(finalResult.StartRow.ToString()), "ABORTED",
                   StyleMap["GRID_ABORT_STYLE"]);
            }
            else if (Result == TestResult.NOT_PERFORMED)
            {
                Xlsxwrapper.SetValue(finalResult.SheetName, finalResult.StartColumn,
                   uint.Parse(finalResult.StartRow.ToString()), "NOT STARTED",
                   StyleMap["GRID_ABORT_STYLE"]);
            }

            // The result description goes into column number 4 of the same row.
            Xlsxwrapper.SetValue(finalResult.SheetName, OpenXMLUtil.ColumnNumberToLabel(4),
                uint.Parse(finalResult.StartRow.ToString()), ResultDescription,
                StyleMap["NORMAL_STYLE"]);

            // Parameter values are written for every result, including aborted and not-performed
            // runs.
            Xlsxwrapper.SetValueForNamedRange("MAXIMUM_PRESSURE", (double)TestParameters[0].Value);
            Xlsxwrapper.SetValueForNamedRange("LOW_PRESSURE", (double)TestParameters[1].Value);
            Xlsxwrapper.SetValueForNamedRange("MAXIMUM_TIME", (Int32)TestParameters[2].Value);

            // Per-port rows are skipped when no measurements were completed.
            if ((Result == TestResult.ABORTED) ||
                (Result == TestResult.NOT_PERFORMED))
            {
                return;
            }

            // port column filling
            DefinedNameVal listingPort = Xlsxwrapper.GetDefinedNameByKey("OUTPUT_PORT");
            DefinedNameVal listingTime = Xlsxwrapper.GetDefinedNameByKey("OUTPUT_TIME");
            DefinedNameVal listingStart = Xlsxwrapper.GetDefinedNameByKey("OUTPUT_START");
            DefinedNameVal listingFinal = Xlsxwrapper.GetDefinedNameByKey("OUTPUT_FINALPRESSURE");
            DefinedNameVal listingResult = Xlsxwrapper.GetDefinedNameByKey("OUTPUT_PORTRESULT");
            DefinedNameVal listingValve = Xlsxwrapper.GetDefinedNameByKey("OUTPUT_VALVEID");

            String sheetName = listingPort.SheetName;
            // All columns share the OUTPUT_PORT sheet and start row, and each named range supplies
            // only its column.
            UInt32 rowNumber = UInt32.Parse(listingPort.StartRow);

            Int32 startPort = 'A';
            for (Int32 port = 0; port < 4; port++)
            {
                // startPort + port gives the letters A to D.
                String portName = ((Char)(startPort + port)).ToString();

                // Port
                Xlsxwrapper.SetValue(sheetName, listingPort.StartColumn, rowNumber, portName, StyleMap["CENTER_GRID_STYLE"]);
                // Valve
                Xlsxwrapper.SetValue(sheetName, listingValve.StartColumn, rowNumber, Controller.ControllerInjection.MapPort(port), StyleMap["CENTER_GRID_STYLE"]);
                // Time
                Xlsxwrapper.SetValue(sheetName, listingTime.StartColumn, rowNumber, _timeToLowPressure[port], StyleMap["CENTER_GRID_STYLE"]);
                // Start Pressure
                Xlsxwrapper.SetValue(sheetName, listingStart.StartColumn, rowNumber, _startPressure[port], StyleMap["REVISION_STYLE"]);
                // Final Pressure
                Xlsxwrapper.SetValue(sheetName, listingFinal.StartColumn, rowNumber, _finalPressure[port], StyleMap["REVISION_STYLE"]);
                // Result
                if (_timeToLowPressure[port].TotalMilliseconds <= (int)TestParameters[2].Value)
                {
                    Xlsxwrapper.SetValue(sheetName, listingResult.StartColumn, rowNumber, "PASSED", StyleMap["GRID_GOOD_STYLE"]);
                }
                else
                {
                    Xlsxwrapper.SetValue(sheetName, listingResult.StartColumn, rowNumber, "FAILED", StyleMap["GRID_ERROR_STYLE"]);
                }

                rowNumber++;
            }
        }

        /// <summary>
        /// Analyze result of test to determine if passed or failed
        /// </summary>
        /// <returns>Result of the test</returns>
        public override TestResult AnalyzeTestResults()
        {
            // The test fails on the first port whose final pressure is above the low threshold or
            // whose time reached the limit. For example, 0.18 psi reached in 450 ms against 0.2
            // psi and 600 ms passes for that port.
            for (Int32 port = 0; port < 4; port++)
            {
                if (_finalPressure[port] > (Double)TestParameters[1].Value) return TestResult.FAILED;
                if (_timeToLowPressure[port].TotalMilliseconds >= (Int32)TestParameters[2].Value) return TestResult.FAILED;
            }

            return TestResult.PASSED;
        }

        /// <summary>
        /// Get test result description
        /// </summary>
        public override String GetResultDescription()
        {
            String description = String.Empty;

            // UNKNOWN gives an empty description and ABORTED a fixed message.
            if (Result == TestResult.UNKNOWN) return "";
            if (Result == TestResult.ABORTED) return "Test aborted";

            Int32 testPort = 'A';
            if (Result == TestResult.FAILED)
            {
                // Only ports that hit the time limit are listed, joined by ';', for example "Port
                // A Failed;Port C Failed". A port failing only on final pressure is not named, and
                // the string is empty if no port reached the limit.
                for (Int32 port = 0; port < 4; port++)
                {
                    if (_timeToLowPressure[port].TotalMilliseconds >= (Int32)TestParameters[2].Value)
                    {
                        if (description.Length > 0) description += ";";
                        description += "Port " + ((Char)testPort).ToString() + " Failed";
                    }

                    testPort++;
                }

                return description;
            }

            // Returned for any result other than UNKNOWN, ABORTED or FAILED, including
            // NOT_PERFORMED.
            return "All 4 ports passed the test";
        }
    }
}
