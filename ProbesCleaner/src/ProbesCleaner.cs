/*
 * Runs the probe-cleaning maintenance protocol and is exported through MEF as an ITestInterface.
 * OnImportsSatisfied sets the fixed metadata and supported instruments, InitializeTest builds the
 * three minute-valued parameters once, and ResetTest restarts the shared _position counter and
 * recomputes Duration from those parameters. DoTest then guides the user and motors through
 * removing any cartridge, loading a cleaning plate and checking its barcode type, a wait/mix/wait
 * cycle on the Y axis, and ejection. It passes _position and _range to every motion and prompt
 * call. TestAbortTask stops agitation and, when a plate may be on the tray, has it removed.
 */
using System;
using System.ComponentModel.Composition;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using Test.TestBase;

namespace ProbesCleaner
{
    /// <summary>
    /// This Class Represents a probe cleaning Test for the Instrument
    /// </summary>
    [Export(typeof(ITestInterface))]
    [ExportOrderMap("MaintainanceTest0")]
    public class ProbesCleaner : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {
        #region Private Fields

        /// <summary>
        /// Starting values for the three parameters, assigned in InitializeTest; DoTest reads the
        /// durations from TestParameters, not from these fields.
        /// </summary>
        private int _initialWaitTime;
        private int _mixTime;
        private int _finalWaitTime;
        /// <summary>
        /// Cleared at the start of DoTest and set before each plate-loading prompt; TestAbortTask
        /// reads it to decide whether to ask for plate removal.
        /// </summary>
        private bool _plateLoaded;
        /// <summary>
        /// Reset to 1 in ResetTest and incremented before most motion steps in DoTest, always
        /// passed together with _range (6).
        /// </summary>
        private int _position;
        private int _range;

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// Called by MEF once imports are composed; sets the identity and scheduling metadata the
        /// test framework reads.
        /// </summary>
        public void OnImportsSatisfied()
        {
            //-----------------------Mandatory Info------------------------

            Id = new Guid("{8C8F792F-6D1D-4DB6-9F06-208637A05C19}");
            Version = 1.7;
            Name = "Probe Cleaner";
            Description = "This will run the cleaning protocol.";
            MandatorySuccess = false;
            Priority = 25;
            Type = "MAINTENANCE";
            NeedUser = true;
            //-----------------------------------------------------------

            InstrumentList.Add(InstrumentDescriptor.Module0);
            InstrumentList.Add(InstrumentDescriptor.Module1);
            InstrumentList.Add(InstrumentDescriptor.Module2);
            InstrumentList.Add(InstrumentDescriptor.Module3);
            InstrumentList.Add(InstrumentDescriptor.Module4);
            InstrumentList.Add(InstrumentDescriptor.Instrument);
            InstrumentList.Add(InstrumentDescriptor.XF200_Module);
            InstrumentList.Add(InstrumentDescriptor.XF200_Instrument);

            Released = false;

            //Estimated Duration

            this.Duration = TimeSpan.FromMinutes(12);
        }

        /// <summary>
        /// Sets _position and _range before the base reset. If parameters exist, it takes the
        /// duration as their sum: with the defaults 5, 5 and 2 this gives 12 minutes. It assumes at
        /// least three parameters holding boxed int values.
        /// </summary>
        public override void ResetTest()
        {
            _position = 1;
            _range = 6;

            base.ResetTest();
            if (TestParameters.Count > 0)
            {
                this.Duration = TimeSpan.FromMinutes((int)TestParameters[0].Value) + TimeSpan.FromMinutes((int)TestParameters[1].Value) + TimeSpan.FromMinutes((int)TestParameters[2].Value);
            }
        }

        /// <summary>
        /// Link test to instrument controller, and setup necessary parameters.
        /// Will be called once after test is loaded and added to list
        /// </summary>
        /// <param name="Controller">instrument controller</param>
        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            // Guard so the base initialization and parameter list are built only once per test
            // instance.
            if (!Initialized)
            {
                base.InitializeTest(Controller, FromUtility);

                _initialWaitTime = 5;
                _mixTime = 5;
                _finalWaitTime = 2;



                //-- First wait time parameter --

                TestParameters.Clear();
                TestParameter initialWaitTime = new TestParameter("InitialWaitTime", _initialWaitTime, 5, 1, 20, "min", false);

                TestParameter mixTime = new TestParameter("MixTime", _mixTime, 5, 1, 20, "min", false);

                TestParameter finalWaitTime = new TestParameter("FinalWaitTime", _finalWaitTime, 2, 1, 20, "min", false);

                // The order matters: DoTest and ResetTest read index 0 as the initial wait, 1 as
                // the mix time and 2 as the final wait.
                TestParameters.Add(initialWaitTime);
                TestParameters.Add(mixTime);
                TestParameters.Add(finalWaitTime);

                // Equals the sum of the default values 5 + 5 + 2, matching what ResetTest computes
                // for unchanged parameters.
                Duration = TimeSpan.FromMinutes(12);

                AvailableInUtility = false;

            }
        }

        /// <summary>
        /// Main Thread for testimage operation
        /// </summary>
        /// <param name="Data">optional objecct data, passed when call this function</param>
        public override void DoTest(object Data)
        {
            //---------------------------------------Test Preparation-----------------------------------
            if (BeginTest(true))
                return;


            // Cleared first, so an abort before any plate prompt does not ask the user to remove a
            // plate.
            _plateLoaded = false;
            // Any exception in the steps below ends the test with TestResult.Error instead of
            // reaching CompleteTest().
            try
            {
                //discard cartridge (if needed)
                if (Controller.CartridgeDetected)
                {
                    // Like the other helper calls here, a true result makes DoTest return
                    // immediately without calling CompleteTest.
                    if (UnloadCartridge(0, 1, "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.", true, true, ClientAttentionRequest.ConDiscardNow))
                        return;
                }



                //X-Axis on pos 1
                if (GoTo(MotorAxis.XAxis, MotorPosition.Unload, _position, _range, true))
                    return;

                // Repeats plate loading until a barcode is read and its type matches the
                // instrument's well format.
                while (true)
                {
                    // Set before the prompt, so an abort while the user is loading still triggers
                    // the removal prompt.
                    _plateLoaded = true;
                    if (LoadPlate(_position, _range, "Please put the cleaning plate on the tray. Press OK to Continue.", ClientAttentionRequest.ConUnloadTray2))
                        return;
                    // Incremented on every pass, so each retry advances _position further.
                    _position = _position + 1;

                    if (GoTo(MotorAxis.XAxis, MotorPosition.Probing, _position, _range, true)) // index 3-testing
                        return;

                    //get plate type, check that its a clenaing plate, instruct user to change if its not


                    string plateType = Controller.ControllerBarcode.GetPlateType();
                    // No barcode decoded: tell the user, return the X axis to Unload and start the
                    // loop again.
                    if (plateType.Length == 0)
                    {
                        Controller.WaitForUserAction("No plate barcode decoded.", false, ClientAttentionRequest.ConCleanProbeInstruction, "", true);
                        if (GoTo(MotorAxis.XAxis, MotorPosition.Unload, _position, _range, true))
                            return;
                        continue;
                    }

                    bool startOver = false;

                    // Expected plate type by wells per analyte: 8 needs "D", 96 needs "E", 24
                    // needs "G". Any other count leaves startOver false, so any non-empty type is
                    // accepted.
                    switch (Controller.ControllerEO.NumWellsPerAnalyte)
                    {
                        case 8:
                            if (!string.Equals(plateType, "D"))
                                startOver = true;
                            break;

                        case 96:
                            if (!string.Equals(plateType, "E"))
                                startOver = true;
                            break;
                        case 24:
                            if (!string.Equals(plateType, "G"))
                                startOver = true;
                            break;
                    }

                    if (startOver)
                    {
                        // Wrong plate type: prompt the user, move back to Unload and loop to
                        // reload.
                        Controller.WaitForUserAction("This is not a cleaning plate.", false, ClientAttentionRequest.ConCleanProbeInstruction2, "", true);
                        if (GoTo(MotorAxis.XAxis, MotorPosition.Unload, _position, _range, true))
                            return;
                    }
                    else
                        break;
                }



                //X-Axis on pos 2 (mix protocol 1)
                if (GoTo(MotorAxis.XAxis, MotorPosition.P2, _position, _range, true))
                    return;


                //Y-Axist 2 (Mix1)
                _position = _position + 1;
                // Mix1 is held while waiting for the first parameter's minutes.
                if (GoTo(MotorAxis.YAxis, MotorPosition.Mix1, _position, _range, true))
                    return;


                // Wait for first number of minutes
                if (WaitFor(TimeSpan.FromMinutes((int)TestParameters[0].Value), 1000, 1000))
                    return;


                //Y-Axist 3 (Mix2)
                _position = _position + 1;
                // Move to Mix2 and agitate for the second parameter's minutes.
                if (GoTo(MotorAxis.YAxis, MotorPosition.Mix2, _position, _range, true))
                    return;


                //Mix for second number of minutes
                if (MixFor(TimeSpan.FromMinutes((int)TestParameters[1].Value), 1000, 1000))
                    return;



                //Y-Axis back to Mix1 for the final wait
                _position = _position + 1;
                // Back to Mix1 for the final wait using the third parameter.
                if (GoTo(MotorAxis.YAxis, MotorPosition.Mix1, _position, _range, true))
                    return;


                //Wait for third number of minutes
                if (WaitFor(TimeSpan.FromMinutes((int)TestParameters[2].Value), 1000, 1000))
                    return;

                //Y-Axis to eject position
                _position = _position + 1;
                // Y axis goes to Eject before the user is asked to take the plate out.
                if (GoTo(MotorAxis.YAxis, MotorPosition.Eject, _position, _range, true))
                    return;


                //tell user to remove the cleaning plate

                _position = _position + 1;
                


                // Last step; if this returns false, execution leaves the try block and
                // CompleteTest() records completion.
                if (EjectPlate(_position, _range, "Please remove the cleaning plate from the tray.", ClientAttentionRequest.ConCleanProbeInstruction3))
                    return;



            }
            catch (Exception)
            {
                // Ends the run as an error; the exception itself is discarded.
                CompleteTest(TestResult.Error, "Exception during Test preparation");
                return;
            }


            //----------------------Complete Test---------------------

            CompleteTest();
        }

        /// <summary>
        /// Stops agitation first so the motors are idle before the base abort and any plate-removal
        /// moves.
        /// </summary>
        public override void TestAbortTask()
        {
            if (Controller.ControllerMotor.AgitateStatus)
            {
                Controller.ControllerMotor.AgitateStatus = false;
            }
            base.TestAbortTask();

            // Outside the utility, it moves X to Unload, waits for the user to remove the plate,
            // then sets X to Eject. In the utility it only shows a message.
            if (!RunningFromUtility)
            {
                if (_plateLoaded)
                {
                    Controller.ControllerMotor.XMotorPosition = MotorPosition.Unload;
                    Controller.WaitForUserAction("Please remove the cleaning plate from the tray.", false, ClientAttentionRequest.ConCleanProbeInstruction3, "", true);
                    Controller.ControllerMotor.XMotorPosition = MotorPosition.Eject;

                }
            }
            else
                DialogService.ShowMessage("It is possible that a cleaning plate was left in the instrument. Please go to the Motor Tab and do the necessary actions to remove it.", "OK");
        }

        /// <summary>
        /// Always reports Pass; errors are recorded through CompleteTest in DoTest, not here.
        /// </summary>
        public override TestResult AnalyzeTestResults()
        {

            return TestResult.Pass;
        }


        /// <summary>
        /// Fixed text, returned whatever the run outcome.
        /// </summary>
        public override string GetResultDescription()
        {
            return "Cleaning completed";
        }


        #endregion Public Methods
    }
}
