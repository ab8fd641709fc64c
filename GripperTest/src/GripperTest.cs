/*
 * Defines a MEF-exported gripper test that loads and unloads a cartridge repeatedly to exercise
 * the instrument's grippers. OnImportsSatisfied sets the metadata, InitializeTest builds the
 * cycle-count and cartridge-detection parameters, ResetTest sets the progress counters, and DoTest
 * runs the cycles. DoTest saves the controller's cartridge-detection setting in a local and writes
 * it back before each return statement after that point. DoReport writes the outcome, its
 * description and the cycle count into named ranges of the Excel template named by
 * GetExportTemplate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure;
using Test.TestBase;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using static MIRONO.Infrastructure.OpenXMLUtil;
using MIRONO.Infrastructure.Interfaces.Services;
using System.ComponentModel.Composition.Hosting;

namespace GripperTest
{
    /// <summary>
    /// The export lets a MEF container discover this class as an ITestInterface, and
    /// IPartImportsSatisfiedNotification makes the container call OnImportsSatisfied once imports
    /// are set.
    /// </summary>
    [Export(typeof(ITestInterface))]
    public class GripperTest : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Set to 10 in InitializeTest and used only to compute Duration; the cycle count DoTest
        /// runs comes from TestParameters[0].
        /// </summary>
        private int _NumCycles;
        /// <summary>
        /// One-based count of finished load cycles, reset to 1 by ResetTest and passed with _range
        /// to every load, unload and progress call.
        /// </summary>
        private int _position;
        /// <summary>
        /// Total cycles for progress reporting, copied from the NumberOfCycles parameter in
        /// ResetTest.
        /// </summary>
        private int _range;

        private static readonly string ASSAY_TEMPLATE_FILE = "GripperTestTemplateRedux.xlsx";

        public void OnImportsSatisfied()
        {
            // Fixed identity and descriptive metadata for the test.
            Id = new Guid("{95f70ea4-0025-46fb-8422-f6167d623c64}");
            Version = 1.6;
            Name = "Gripper Test";
            Description = "This test will verify that the grippers ar working correctly. You will need a cartridge and its supporting plate. This test requires user interaction.";
            MandatorySuccess = false;
            Priority = 20;
            Type = "Gripper";

            // Instrument models this test declares support for.
            InstrumentList.Add(InstrumentDescriptor.XFE240);
            InstrumentList.Add(InstrumentDescriptor.XFE60);
            InstrumentList.Add(InstrumentDescriptor.XFE120);
            InstrumentList.Add(InstrumentDescriptor.XFE600);
            InstrumentList.Add(InstrumentDescriptor.XFE480);
            InstrumentList.Add(InstrumentDescriptor.IXM120);
            InstrumentList.Add(InstrumentDescriptor.XFE96);
            InstrumentList.Add(InstrumentDescriptor.XFE240FS);

            FullTestDescription.Add("This test will check if the load cartridge process works correctly by loading");
            FullTestDescription.Add("and unloading a cartridge multiple times.");
            WhatYouNeed.Add("1. A Cartridge.");
            WhatYouNeed.Add("2. An utility plate to support the cartridge.");



            // NeedUser marks that a run prompts the operator, as DoTest and TestAbortTask do.
            Released = true;
            NeedUser = true;
        }
        public override void LoadStyles()
        {
            // Base styles load first; then the two template-specific names are resolved with
            // GetStyleRef and added under the same names as keys.
            base.LoadStyles();

            string[] stylenames =
            {
                "GRID_CENTER_TITLE",
                "SLOPEDATA"
            };

            foreach (string sMember in stylenames)
            {
                StyleMap.Add(sMember, GetStyleRef(sMember));
            }

        }

        public override string GetExportTemplate()
        {
            // Prefixes the namespace to the file name, giving
            // "GripperTest.GripperTestTemplateRedux.xlsx".
            return "GripperTest." + ASSAY_TEMPLATE_FILE;
        }

        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            // Guarded by Initialized so repeated calls do not rebuild the parameters.
            if (!Initialized)
            {
                base.InitializeTest(Controller, FromUtility);
                // Allowed values for the cartridge-detection parameter.
                List<object> parameters = new List<object>();
                parameters.Add(true);
                parameters.Add(false);
                bool useCartDetect = true;

                _NumCycles = 10;
                TestParameters.Clear();
                // NumberOfCycles becomes TestParameters[0] and UseCartridgeDetection
                // TestParameters[1]; DoTest, ResetTest and DoReport read them by these indexes, so
                // the add order matters.
                TestParameter p1 = new TestParameter("NumberOfCycles", _NumCycles, 10, 1, 20, "");
                TestParameters.Add(p1);
                TestParameter p2 = new TestParameter("UseCartridgeDetection", useCartDetect, true, parameters);
                TestParameters.Add(p2);

                // Estimated at 30 seconds per cycle: 10 cycles give 300 seconds.
                Duration = TimeSpan.FromSeconds(_NumCycles * 30);

                // Only XFE600, XFE240 and XFE120 keep the test available from the utility.
                if (Controller.ControllerCommunication.InstrumentDescriptor != InstrumentDescriptor.XFE600
                  && Controller.ControllerCommunication.InstrumentDescriptor != InstrumentDescriptor.XFE240
                  && Controller.ControllerCommunication.InstrumentDescriptor != InstrumentDescriptor.XFE120)

                {
                    AvailableInUtility = false;
                }
            }
        }

        public override void DoReport()
        {

            // FINAL_RESULT locates the status cell; the description goes in column 4 of the same
            // row.
            DefinedNameVal d1 = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");

            // Unknown matches no branch, so no status text is written, though the description and
            // cycle count still are.
            if (Result == TestResult.Passed)
            {
                Xlsxwrapper.SetValue(d1.SheetName, d1.StartColumn, uint.Parse(d1.StartRow.ToString()), "PASSED", StyleMap["GRID_GOOD_STYLE"]);
            }
            else if (Result == TestResult.Failed)
            {

                Xlsxwrapper.SetValue(d1.SheetName, d1.StartColumn, uint.Parse(d1.StartRow.ToString()), "FAILED", StyleMap["GRID_ERROR_STYLE"]);
            }
            else if (Result == TestResult.Aborted)
            {

                Xlsxwrapper.SetValue(d1.SheetName, d1.StartColumn, uint.Parse(d1.StartRow.ToString()), "ABORTED", StyleMap["GRID_ABORT_STYLE"]);
            }
            else if (Result == TestResult.NotTested)
            {

                Xlsxwrapper.SetValue(d1.SheetName, d1.StartColumn, uint.Parse(d1.StartRow.ToString()), "NOT STARTED", StyleMap["GRID_ABORT_STYLE"]);
            }



            Xlsxwrapper.SetValue(d1.SheetName, ColumnNumberToLabel(4), uint.Parse(d1.StartRow.ToString()), ResultDescription, StyleMap["NORMAL_STYLE"]);
            // Unboxes the cycle count as int, so the parameter value must be a boxed int or this
            // throws InvalidCastException.
            Xlsxwrapper.SetValueForNamedRange("PARAM1", (int)TestParameters[0].Value);
        }

        public override void DoTest(Object Data)
        {
            // A true result from BeginTest ends the run before any controller setting is changed.
            if (BeginTest(true))
            {
                return;
            }


            // Saved so the operator's detection setting can be restored; the test parameter
            // replaces it only while the test runs.
            bool useCartridgeDetection = Controller.UseCartridgeDetection;
            try
            {
               // With a cartridge already present, the operator chooses to reuse it or abort.
               if (Controller.CartridgeDetected)
               {
                   TestAnswer ans = AskForUserInput(TestMessageID.CartridgeAlreadyLoaded, "A cartridge is already loaded. Do you want to use this cartridge?", TestAnswerType.YesNo);
                   if (ans == TestAnswer.No)
                   {
                       AbortTest();
                       CheckAbort();
                       Controller.UseCartridgeDetection = useCartridgeDetection;
                       return;
                   }
                   else
                   {
                       if (ans == TestAnswer.Ok)
                       {
                           if (UnloadCartridge(_position, _range, "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.", true, true, ClientAttentionRequest.NoCartridgeDetected, false, true))
                           {
                               Controller.UseCartridgeDetection = useCartridgeDetection;
                               return;
                           }
                       }
                   }
               }

               if (!Controller.CartridgeDetected)
               {
                   // Applies the test's cartridge-detection parameter before the first load.
                   Controller.UseCartridgeDetection = (bool)TestParameters[1].Value;
                   // As with every load and unload call here, a true result ends the test after
                   // the detection setting is restored.
                   if (LoadCartridge(true, false, _position, _range, false, "", ClientAttentionRequest.LoadCartridge, true, true, true, "", true))
                   {
                        Controller.UseCartridgeDetection = useCartridgeDetection;
                        return;
                   }
               }
            } catch (Exception ) {
               CompleteTest(TestResult.Failed, "Exception during Test preparation");
              Controller.UseCartridgeDetection = useCartridgeDetection;
                return;
            }

                // Offset read after the first load and written back before each reload so every
                // cycle loads with the same offset.
                long cartridgeOffset = Controller.ControllerMotor.CurrentCartridgeOffset;
                // Runs NumberOfCycles - 1 unload/load pairs because the cartridge is already
                // loaded: with 10, nine pairs plus the first load give ten loads, and _position
                // climbs from 1 to 10, matching _range.
                for (int i = 0; i < (int)TestParameters[0].Value - 1; ++i)
                {
                    if (UnloadCartridge(_position, _range, "", false, true, ClientAttentionRequest.NoCartridgeDetected, true, true))
                    {
                        Controller.UseCartridgeDetection = useCartridgeDetection;
                        return;
                    }

                    Controller.ControllerMotor.CurrentCartridgeOffset = cartridgeOffset;

                    if (LoadCartridge(false, false, _position, _range, false, "", ClientAttentionRequest.None, false, true, true, "", true))
                    {
                        Controller.UseCartridgeDetection = useCartridgeDetection;
                        return;
                    }

                    _position++;

                    SetTestProgress("Gripper Test", _position, _range, true);

                }

                // The last unload prompts the operator to remove the plate and cartridge.
                if (UnloadCartridge(_position, _range, "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.", true, true, ClientAttentionRequest.NoCartridgeDetected, true, true))
                {
                    Controller.UseCartridgeDetection = useCartridgeDetection;
                    return;
                }

                // Reached only after all cycles; detection is restored after completion.
                this.CompleteTest();

                Controller.UseCartridgeDetection = useCartridgeDetection;
        }

        public override void TestAbortTask()
        {
            base.TestAbortTask();

            // Outside the utility the test unloads and prompts; from the utility it only tells the
            // operator to clear the cartridge by hand.
            if (!RunningFromUtility)
            {
                UnloadCartridge(_position, _range, "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.", true, true, ClientAttentionRequest.NoCartridgeDetected, false, true);
            }
            else
            {
                AskForUserInput(TestMessageID.CartridgeLeftInInstrument, "It is possible that a cartridge was left in the instrument. Please go to the Motor Tab and do the necessary actions to remove it.", TestAnswerType.Ok);
            }
        }

        public override void CompleteTest(TestResult TResult, string RDescription)
        {
            // Adds nothing to the base behaviour.
            base.CompleteTest(TResult, RDescription);
        }

        public override void ResetTest()
        {
            base.ResetTest();

            // Progress starts at 1, counting the initial load as the first cycle.
            _position = 1;

            // Skipped before InitializeTest has built the parameters, which leaves _range
            // unchanged.
            if (TestParameters.Count > 0)
            {
                _range = (int)TestParameters[0].Value;
                Duration = TimeSpan.FromSeconds(_NumCycles * 30);
            }
        }
        public override TestResult AnalyzeTestResults()
        {
            // Returns Passed with no analysis; the Failed outcome in this class comes from the
            // explicit CompleteTest call in DoTest.
            return TestResult.Passed;
        }

        public override string GetResultDescription()
        {
            string sret = string.Empty;

            // Maps the result to fixed text; NotTested and Passed both fall to the final branch.
            if (Result == TestResult.Unknown)
            {
                return string.Empty;
            }
            else if (Result == TestResult.Aborted)
            {
                return "Test aborted";
            }
            else if (Result == TestResult.Failed)
            {
                return "Some channels failed the Autozero Test.";
            }
            else
            {
                return "Gripper Test was successful ";
            }

        }
    }
}
