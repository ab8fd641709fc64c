using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Instrument.Controller;
using Test.TestBase;
using MIRONO.Infrastructure.Exceptions;
using ElvaVio.Util;

namespace InjectionTest
{
    [Export(typeof(ITestInterface))]
    [ExportOrderMap("ConsumableTest3")]
    public class InjectionTest : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {
        private bool _LoadCartridge;
        private List<bool> _PortSelection;
        private double _Pressure;
        private int _Time;

        //Name of the Assay Template file used to generate the report for this test
        private static readonly string ASSAY_TEMPLATE_FILE = "InjectionTestTemplateRedux.xlsx";

        public void OnImportsSatisfied()
        {
            //The combination of ID and Version forms a unique identifier for this test
            //you must generate a unique Guid for each test using the Tools/Create Guid menu item
            //DO NOT copy and past from other tests.

            //the ID should only change when the test is completly modified and no longer compatible with previous tests. otherwise, ID should stay the same.
            //and this test will reuse the result of previous test (the most recent test that yield a positive results will be reused)
            Id = new Guid("{1E9A0163-480D-4D30-9771-386481248123}");

            //The version should be incremented whenever the test is modified.
            Version = 1.9d;

            //This description will show in ReadyToSleep Tab and Reports
            Name = "Injection Test";
            Description = "This test will check if the injections are done correctly. You will need a cartridge with all 4 ports filled liquid and its supporting plate. This test requires user interaction.";

            //if MandatorySuccess is set to true, the utility will not let user to disable this test
            MandatorySuccess = false;

            // This property sets the relative position on the list of tests from the utility
            Priority = 12;

            // test type will be grouped by test type when displaying tests to the user
            // MAIN, MOTOR, OPTICS, INJECTION, SYSTEM, THERMAL 
            Type = "INJECTION";

            // instruments this test is applicable to
            InstrumentList.Add(InstrumentDescriptor.Mini7000);
            InstrumentList.Add(InstrumentDescriptor.Mini7000Extended);
            InstrumentList.Add(InstrumentDescriptor.Mini16000WB);
            InstrumentList.Add(InstrumentDescriptor.Mini16000);
            InstrumentList.Add(InstrumentDescriptor.Mini16000Extended);
            InstrumentList.Add(InstrumentDescriptor.Mini28000);
            InstrumentList.Add(InstrumentDescriptor.Mini28000Extended);
            InstrumentList.Add(InstrumentDescriptor.Mini7000WB);

            // tis needs user interaction
            NeedUser = true;

            FullTestDescription.Add("This test will check if the injections are done correctly.");
            FullTestDescription.Add("1.Send the tray out and ask user to put a full cartridge on the tray.");
            FullTestDescription.Add("2.Load the cartridge.");
            FullTestDescription.Add("3.Go to inject height.");
            FullTestDescription.Add("4.Inject all 4 ports.");
            FullTestDescription.Add("5.Unload cartridge and send tray out.");
            FullTestDescription.Add("6.Ask the user to verify all 4 ports injected.");

            WhatYouNeed.Add("1. Cartridge with all 4 ports filled with colored liquid.");
            WhatYouNeed.Add("2. Utility plate to support the cartridge.");

            Released = false;

            // Both lists are fixed at four entries, one per port A to D. All loops index 0 to 3
            // into them.
            _GoodInjection = new List<bool> { false, false, false, false };
            _portSelected = new List<bool> { false, false, false, false };

            
        }

        public override void Dispose()
        {
            base.Dispose();
            _PortSelection.Clear();
        }

        public override void LoadStyles()
        {
            base.LoadStyles();
        }

        public override string GetExportTemplate()
        {
            // The template is looked up under the "InjectionTest." prefix plus the file name.
            return "InjectionTest." + ASSAY_TEMPLATE_FILE;
        }

        public override void ResetTest()
        {
            // call base to reset common values
            base.ResetTest();

            //Test Specific variables

            //position variables used for SetProgress update
            _position = 0;
            // Eight progress steps: load, inject, unload, one per port (four), and completion.
            // DoTest lowers this for a skipped load and for each unselected port, so that
            // _position ends equal to _range.
            _range = 8;

            //code to reset good good injection flags
            for (int i = 0; i < 4; ++i)
            {
                _GoodInjection[i] = false;
            }
        }

        public override void TestAbortTask()
        {
            base.TestAbortTask();

            // Outside the utility, an abort unloads and sends the tray out. Inside the utility,
            // the user is asked to clear the cartridge from the Motor Tab instead.
            if (!RunningFromUtility) // normal sequence,  send tray out
            {
                //Uunload Cartridge and send tray out
                UnloadCartridge(0, 1, "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.");
            }
            else // ask for unload cartridge
            {
                //ask user to make sure cartridge is unloaded
                AskForUserInput(TestMessageID.UnloadCartridge, "It is possible that a cartridge was left in the instrument. Please go to the Motor Tab and do the necessary actions to remove it.",
                                TestAnswerType.OkOnly);

            }
        }

        #region Report
        /// <summary>
        /// Use this function to generate the report the user will see at the end of the test
        /// </summary>
        public override void DoReport()
        {
            // Add Result Row on top of the report\
            // FINAL_RESULT
            var finalResultKey = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");

            if (Result == TestResult.Passed)
            {
                Xlsxwrapper.SetValue(finalResultKey.SheetName, finalResultKey.StartColumn,
                              UInt32.Parse(finalResultKey.StartRow.ToString()),
                              "PASSED", StyleMap["GRID_GOOD_STYLE"]);
            }
            else if (Result == TestResult.Failed)
            {
                Xlsxwrapper.SetValue(finalResultKey.SheetName, finalResultKey.StartColumn,
                              UInt32.Parse(finalResultKey.StartRow.ToString()),
                              "FAILED", StyleMap["GRID_ERROR_STYLE"]);
            }
            else if (Result == TestResult.Aborted)
            {
                Xlsxwrapper.SetValue(finalResultKey.SheetName, finalResultKey.StartColumn,
                              UInt32.Parse(finalResultKey.StartRow.ToString()),
                              "ABORTED", StyleMap["GRID_ABORT_STYLE"]);
            }
            else if (Result == TestResult.NotStarted)
            {
                Xlsxwrapper.SetValue(finalResultKey.SheetName, finalResultKey.StartColumn,
                              UInt32.Parse(finalResultKey.StartRow.ToString()),
                              "NOT STARTED", StyleMap["GRID_ABORT_STYLE"]);
            }
            // The result description always goes in column 4 of the FINAL_RESULT row, whatever the
            // result.
            Xlsxwrapper.SetValue(finalResultKey.SheetName, OpenXMLUtil.ColumnNumberToLabel(4),
                UInt32.Parse(finalResultKey.StartRow.ToString()),
                ResultDescription, StyleMap["NORMAL_STYLE"]);
            // TEST DESCRIPTION

            Xlsxwrapper.SetValueForNamedRange("LOADCARTRIDGE",
                                      ((bool)TestParameters[0].Value).ToString());

            // Index 5 is Pressure and index 6 is Time, following the Add order in InitializeTest.
            Xlsxwrapper.SetValueForNamedRange("TARGETPRESSURE", (double)TestParameters[5].Value);

            Xlsxwrapper.SetValueForNamedRange("DURATION", (int)TestParameters[6].Value);

            // jump to z output if not completed
            if (Result == TestResult.Aborted || Result == TestResult.NotStarted) return;

            // RESULTS

            var Port = Xlsxwrapper.GetDefinedNameByKey("PORT");
            var PortResult = Xlsxwrapper.GetDefinedNameByKey("PORTRESULT");
            var valveId = Xlsxwrapper.GetDefinedNameByKey("VALVEID");

            var sheetName = Port.SheetName;
            UInt32 row = Convert.ToUInt32(Port.StartRow);
            // Port letters come from 65 + index, so index 0 gives 'A' and index 2 gives 'C'.
            int portNum = 65; //ASCII code for A
            String Ports = "";
            bool first = true;
            for (int i = 0; i < 4; i++)
            {
                if (_portSelected[i] == true)
                {
                    // The letter is written to the report row and also joined into the PORTS
                    // summary, for example "A ; C".
                    string portName = ((char)(portNum + i)).ToString();

                    Xlsxwrapper.SetValue(sheetName, Port.StartColumn, row, portName,
                           StyleMap["CENTER_GRID_STYLE"]);
                    // The valve id comes from the controller's port mapping for this index.
                    Xlsxwrapper.SetValue(sheetName, valveId.StartColumn, row, Controller.ControllerInjection.MapPort(i),
                                 StyleMap["CENTER_GRID_STYLE"]);

                    if (_GoodInjection[i])
                    {
                        Xlsxwrapper.SetValue(sheetName, PortResult.StartColumn, row, "PASSED",
                           StyleMap["GRID_GOOD_STYLE"]);
                    }
                    else
                    {
                        Xlsxwrapper.SetValue(sheetName, PortResult.StartColumn, row, "FAILED",
                                   StyleMap["GRID_ERROR_STYLE"]);
                    }

                    // Only selected ports take a row, so rows stay contiguous even when ports are
                    // skipped.
                    row++;
                    // The separator goes before every port except the first one written, so there
                    // is no leading " ; ".
                    if (!first)
                    {
                        Ports += " ; " + portName;
                    }
                    else
                    {
                        Ports += portName;
                    }

                    first = false;
                }
            }

            Xlsxwrapper.SetValueForNamedRange("PORTS", Ports);
        }

        #endregion

        public override void InitializeTest(IInstrumentController Controller, Boolean FromUtility)
        {
            // The Initialized guard stops a second call from adding the parameters again, which
            // would change the index layout.
            if (!Initialized)
            {
                // call the base class to initialize common elements
                base.InitializeTest(Controller, FromUtility);

                _LoadCartridge = true;
                _PortSelection = new List<bool>();
                for (int i = 0; i < 4; i++)
                {
                    _PortSelection.Add(true);
                }
                _Pressure = Controller.ControllerInjection.InjectionPressure;
                _Time = Controller.ControllerInjection.InjectionDuration;

                // test specific variables

                //TestParameters is the list of user editable variables this test uses
                //first create the variable, and give it a default value
                //the create a TestParameter Object to hold that variable
                //finally add the TestParameter to the list

                //In the Test, be sure to read the user defined paramters

                bool doPreloadCartridge = true;
                var allowedValues = new List<object>();
                allowedValues.Add(true);
                allowedValues.Add(false);

                var parm1 = new TestParameter("LoadCartridge", _LoadCartridge, true,
                                              allowedValues, false);

                var parmSelectedPorts = new TestParameter("PortA", _PortSelection[0], true,
                    allowedValues, false);

                var parmSelectedPorts2 = new TestParameter("PortB", _PortSelection[0], true,
                    allowedValues, false);

                var parmSelectedPorts3 = new TestParameter("PortC", _PortSelection[0], true,
                    allowedValues, false);

                var parmSelectedPorts4 = new TestParameter("PortD", _PortSelection[0], true,
                    allowedValues, false);

                // Pressure defaults to the controller's current value and is limited to 0.1
                // through 6.0 PSI.
                var parmPressure = new TestParameter("Pressure", _Pressure, _Pressure, 
                                                     0.1, 6.0, "PSI", false);
                // Time defaults to the controller's current duration and is limited to 50 through
                // 2000 ms.
                var parmTime = new TestParameter("Time", _Time, _Time,
                                                     50, 2000, "ms", false);

                var parmDoPreloadCartridge = new TestParameter("DoPreloadCartridge", doPreloadCartridge, true,
                                              allowedValues, false);

                // The order of these Add calls fixes the indexes that DoTest and DoReport read.
                // Reordering them would change which value each cast reads.
                TestParameters.Add(parm1);
                TestParameters.Add(parmSelectedPorts);
                TestParameters.Add(parmSelectedPorts2);
                TestParameters.Add(parmSelectedPorts3);
                TestParameters.Add(parmSelectedPorts4);
                TestParameters.Add(parmPressure);
                TestParameters.Add(parmTime);
                TestParameters.Add(parmDoPreloadCartridge);

                //The estimated time, in seconds, this test will take to complete
                //You may update this value using the Set Progress method
                //to display how much time is left for test completion
                Duration = TimeSpan.FromMinutes(3.0);

                //some tests cannot run in Utility tab, set to false when needed
                if (Controller.ControllerCommunication.InstrumentDescriptor != InstrumentDescriptor.Mini16000
                    && Controller.ControllerCommunication.InstrumentDescriptor != InstrumentDescriptor.Mini7000
                    && Controller.ControllerCommunication.InstrumentDescriptor != InstrumentDescriptor.Mini28000)
                {
                    AvailableInUtility = false;
                }
            }
        }

        //this flag is care above the test for good/bad injection (GoodTest) it breaks down each port injection
        private List<bool> _GoodInjection;

        //this flag is the ports selected by the user for this test
        private List<bool> _portSelected;

        //ths variable is used to give progress update during test.  It corresponds to the number of distinct test steps
        private int _position;
        private int _range;

        /// <summary>
        /// TThis is the main test function, it is called when use clicks start
        /// </summary>
        /// <param name="Data"></param>
        public override void DoTest(object Data)
        {

            // call base to check test state and update some counters
            ResetTest();
            // A true return from BeginTest means the test must not run, so nothing below it
            // executes.
            if (BeginTest(true)) return;

            // The parameter indexes follow the Add order in InitializeTest: 0 is load, 1 to 4 are
            // ports A to D, 5 is pressure, 6 is time, and 7 is preload.
            _LoadCartridge = (bool)TestParameters[0].Value;
            List<int> Ports = new List<int>();
            if ((bool)TestParameters[1].Value)
            {
                Ports.Add(0);
                _portSelected[0] = true;
            }
            else
            {
                _portSelected[0] = false;
            }
            if ((bool)TestParameters[2].Value)
            {
                Ports.Add(1);
                _portSelected[1] = true;
            }
            else
            {
                _portSelected[1] = false;
            }
            if ((bool)TestParameters[3].Value)
            {
                Ports.Add(2);
                _portSelected[2] = true;
            }
            else
            {
                _portSelected[2] = false;
            }
            if ((bool)TestParameters[4].Value)
            {
                Ports.Add(3);
                _portSelected[3] = true;
            }
            else
            {
                _portSelected[3] = false;
            }

            if (!_LoadCartridge)
            {
                // Without the load step the total drops by one. For example, no load and only
                // ports A and C selected gives 8 - 1 - 2 = 5.
                _range--;
            }
            // Each unselected port gets no confirmation step later, so it is taken off the total
            // here. This must stay in step with the per-port increments after unloading.
            for (int i = 0; i < 4; ++i)
            {
                if (!_portSelected[i])
                {
                    _range--;
                }
            }

            //load cartridge
            try
            {
                if (_LoadCartridge)
                {
                    _position++;
                    SetTestProgress("Loading Cartridge", _position, _range);

                    if (Controller.CartridgeDetected)
                    {
                        var ans = AskForUserInput(TestMessageID.CartridgeYNRequav, "A cartridge is already loaded. Do you want to use this cartridge?",
                            TestAnswerType.YesNo);
                        // Cancel aborts and completes the test at once, before any cartridge
                        // movement.
                        if (ans == TestAnswer.Cancel)
                        {
                            AbortTest();
                            CompleteTest();
                            return;
                        }
                        if (ans == TestAnswer.No)
                        {
                            // A true return from UnloadCartridge ends the test here. The same rule
                            // applies to LoadCartridge below.
                            if (UnloadCartridge(0, 1, "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.")) return;
                        }
                    }

                    // This check runs again after the prompt, so loading only happens when no
                    // cartridge is present by now.
                    if (!Controller.CartridgeDetected)
                    {
                        // Index 7 is DoPreloadCartridge, which is passed through to LoadCartridge.
                        if (LoadCartridge(false, false, 0, 1, false, "Please place the cartridge and a supporting plate on the thermal tray. Make sure that all the injection ports were filled with the appropriate injection test liquid. Press OK when it is done.",
                            ClientAttentionRequest.PlaceCartridge, (bool)TestParameters[7].Value
                            )) return;
                    }
                }
            }
            catch (Exception)
            {
                // Exceptions during loading end the test as failed. No injection parameters have
                // been overridden yet, so nothing needs restoring here.
                CompleteTest(TestResult.Failed, "Exception during Test preparation");
                return;
            }

            // save parameters before override, 
            var injectionDuration = Controller.ControllerInjection.InjectionDuration;
            var injectionPressure = Controller.ControllerInjection.InjectionPressure;
            // set test parameters
            Controller.ControllerInjection.InjectionPressure = (double)TestParameters[5].Value;
            Controller.ControllerInjection.InjectionDuration = (int)TestParameters[6].Value;
            //do the injection
            try
            {
                _position++;
                SetTestProgress("Injecting cartridge", _position, _range);

                // A true return from DoInject is treated as a failed injection. The cartridge is
                // unloaded before the test is completed as failed.
                if (Controller.DoInject(Ports))
                {
                    UnloadCartridge(0, 1, "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.");

                    CompleteTest(TestResult.Failed, "Error during injection.");

                    // restore parameters in case they were overriden
                    Controller.ControllerInjection.InjectionPressure = injectionPressure;
                    Controller.ControllerInjection.InjectionDuration = injectionDuration;

                    return;
                }
            }
            catch (Exception)
            {
                UnloadCartridge(0, 1, "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.");
                CompleteTest(TestResult.Failed, "Exception during injection.");

                // restore parameters in case they were overriden
                Controller.ControllerInjection.InjectionPressure = injectionPressure;
                Controller.ControllerInjection.InjectionDuration = injectionDuration;

                return;
            }

            // restore parameters in case they were overriden
            Controller.ControllerInjection.InjectionPressure = injectionPressure;
            // The values are restored before CheckAbort, so an abort at this point never leaves
            // the test's pressure and duration on the controller.
            Controller.ControllerInjection.InjectionDuration = injectionDuration;

            // check to see if we aborted
            if (CheckAbort()) return;

            _position++;
            SetTestProgress("UnLoading Cartridge", _position, _range);

            //Unload test cartridge and send tray in
            if (UnloadCartridge(0, 1, "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.")) return;

            if (RunningFromUtility)
            {
                //show image dlg for ports selected
                for (int i = 0; i < 4; i++)
                {
                    // The position advances once for each selected port, matching the per-port
                    // steps counted into _range.
                    if (_portSelected[i] == true)
                    {
                        _position++;
                    }
                }
                SetTestProgress("Injection Check", _position, _range);
                // The dialog only shows the selected ports. Its Result is read per index once it
                // closes.
                ConfirmationDlg d = new ConfirmationDlg(_portSelected[0], _portSelected[1], _portSelected[2], _portSelected[3]);
                d.ShowDialog();
                for (int i = 0; i < 4; i++)
                {
                    if (_portSelected[i])
                    {
                        _GoodInjection[i] = d.Result[i];
                    }
                    else
                    {
                        // Unselected ports are marked good. AnalyzeTestResults also checks
                        // _portSelected, so they cannot cause a failure either way.
                        _GoodInjection[i] = true;
                    }
                }
                
            }
            else
            {
                AskForUserInput(TestMessageID.ConsumableError, "Please confirm all ports were injected properly.",
                    TestAnswerType.Ok);

                // set all bits to bad value. Good injection is registered using the option button being chosen by the user
                _GoodInjection[0] = _GoodInjection[1] = _GoodInjection[2] = _GoodInjection[3] = false;
                if (AnswerValue != null)
                {
                    // The answer is read as a bit mask: bits 1 to 4 mark ports A to D as good, and
                    // bit 0 is not read. For example, a value of 0x0A sets bits 1 and 3, which
                    // marks A and C good.
                    byte asAnsweredByUser = (byte)AnswerValue;

                    if (BitHelper.IsBitSet(asAnsweredByUser, 1))
                    {
                        _GoodInjection[0] = true;
                    }
                    if (BitHelper.IsBitSet(asAnsweredByUser, 2))
                    {
                        _GoodInjection[1] = true;
                    }
                    if (BitHelper.IsBitSet(asAnsweredByUser, 3))
                    {
                        _GoodInjection[2] = true;
                    }
                    if (BitHelper.IsBitSet(asAnsweredByUser, 4))
                    {
                        _GoodInjection[3] = true;
                    }
                }
            }

            // complete test successfully, the test result  AnalyzeTestResults() method will be called
            CompleteTest();
            _position++;
            SetTestProgress("Test Completed", _position, _range);
        }

        /// <summary>
        /// Override this function if you wish to analyze results to decide on test outcome.
        /// Use this function to set the Result and ResultDescription variables
        /// </summary>
        public override TestResult AnalyzeTestResults()
        {
            for (int i = 0; i < 4; i++)
            {
                // The test fails if any selected port lacks a good injection. With no ports
                // selected, the result is Passed.
                if (_GoodInjection[i] == false && _portSelected[i])
                {
                    return TestResult.Failed;
                }
            }
            return TestResult.Passed;
        }
    }
}
