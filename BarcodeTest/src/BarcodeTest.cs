/*
 * Runs a user-assisted instrument test that reads the cartridge barcode and the plate barcode with
 * the barcode camera, records each decoded string and its capture time, and snaps an image
 * whenever a decode comes back empty. OnImportsSatisfied sets the test metadata and creates the
 * six result lists, InitializeTest registers nine parameters that the rest of the code reads by
 * position, and ResetTest clears the lists and sizes the progress range. DoTest fills the lists
 * one entry per cycle, either looping NumberOfCycles times from the service utility or making one
 * load/read/unload pass otherwise. It overrides the X-axis position Three with the BarcodePosition
 * parameter and restores it on every return path. AnalyzeTestResults and GetResultDescription then
 * scan the lists for empty barcodes, DoReport writes the results and parameters to the Excel
 * template, and TestAbortTask uses the tray flags to guide removal of anything left on the tray.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Forms;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using Test.TestBase;
using MIRONO.Client.Domain;
using DocumentFormat.OpenXml;
using ArgMap = System.Collections.Generic.Dictionary<string, object>;

namespace BarcodeTest
{
    /// <summary>
    /// Exported through MEF as an ITestInterface, so the composition container creates this test
    /// and then calls OnImportsSatisfied on it.
    /// </summary>
    [Export(typeof(ITestInterface)), ExportOrderMap("ConsumableTest0")]
    public class BarcodeTest : XFETestBase, ITestInterface, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Runs once MEF has composed the part and must come before ResetTest or DoTest, because it
        /// creates the lists that those methods clear and append to.
        /// </summary>
        public void OnImportsSatisfied()
        {
            // Initial Test Values
            base.Id = new Guid("{9EC6E630-D272-4711-ADE9-0FE66DF29002}");
            base.Version = 1.11;
            base.Name = "Barcode Test";
            base.Description = "This test will check if Plate and Cartridge barcodes can be decoded. You will need a plate and a cartridge with valid barcodes on them. This test requires user interaction.";
            base.FullTestDescription.Add("The user will be asked to put a plate with a valid barcode and a cartridge with a valid");
            base.FullTestDescription.Add("barcode on the tray. Then the controller will try to read both.If one of them cannot be");
            base.FullTestDescription.Add("decoded, the test fails. When it fails an image is captured.The test will also capture");
            base.FullTestDescription.Add("the time it took to decode the barcodes.");
            base.WhatYouNeed.Add("1. Cartridge with a valid barcode.");
            base.WhatYouNeed.Add("2. Plate with a valid barcode.");
            // The test is not mandatory, and NeedUser (set below) marks it as needing someone at
            // the instrument to place the plate and cartridge.
            base.MandatorySuccess = false;
            base.Priority = 11.0;
            base.Type = "Barcode";
            // Instruments this test is listed for; InitializeTest further limits which of them may
            // run it from the utility.
            base.InstrumentList.Add(InstrumentDescriptor.FOY);
            base.InstrumentList.Add(InstrumentDescriptor.COY);
            base.InstrumentList.Add(InstrumentDescriptor.ARABIA);
            base.InstrumentList.Add(InstrumentDescriptor.BACH);
            base.InstrumentList.Add(InstrumentDescriptor.SHOSTAKOVICH);
            base.InstrumentList.Add(InstrumentDescriptor.TCHAIKOVSKY);
            base.InstrumentList.Add(InstrumentDescriptor.TULTOW);
            base.InstrumentList.Add(InstrumentDescriptor.BRITTEN);
            base.Released = true;
            base.NeedUser = true;
            // A placeholder duration; once parameters exist, ResetTest replaces it with one minute
            // per cycle.
            base.Duration = TimeSpan.FromSeconds(210);
            // Initialize the Class data
            _cartridgeBarcode = new List<string>();
            // These six lists are parallel by cycle: index i of each cartridge list and each plate
            // list describes the same cycle, so every branch in DoTest adds exactly one entry to
            // each list of a kind.
            _plateBarcode = new List<string>();
            _cartridgeCaptureTime = new List<double>();
            _plateCaptureTime = new List<double>();
            _ImageFile2 = new List<string>();
            _ImageFile = new List<string>();
        }

        #region Overriden Test Functions
        /// <summary>
        /// Keeps the base styles, which DoReport looks up by key in StyleMap.
        /// </summary>
        public override void LoadStyles()
        {
            // Need default template with styles
            base.LoadStyles();
        }

        /// <summary>
        /// Yields "BarcodeTest.BarcodeTestTemplateRedux.xlsx", the template whose named ranges
        /// DoReport fills.
        /// </summary>
        public override string GetExportTemplate()
        {
            // Returns each Tests excel template file.
            return "BarcodeTest." + ASSAY_TEMPLATE_FILE;
        }

        /// <summary>
        /// Registers the parameters only on the first call while Initialized is false, so calling
        /// it again does not add duplicate entries to TestParameters.
        /// </summary>
        public override void InitializeTest(IInstrumentController Controller, bool FromUtility)
        {
            if (!Initialized)
            {
                // Core function inits data
                base.InitializeTest(Controller, FromUtility);
                // Initial Test Parameters

                List<object> TriList = new List<object>();
                // Allowed values for the on/off parameters.
                TriList.Add(true);
                TriList.Add(false);

                bool DoCartridgeDefaultVal = true;
                bool DoPlateDefaultVal = true;
                bool NeedUserDefaultVal = true;
                int NumberOfCyclesDefaultVal = 1;
                // The BarcodePosition default is read from the controller's stored X position
                // Three, and its upper end from position One, so the defaults follow the
                // instrument's current motor table.
                long CenterPositionDefaultVal = Controller.ControllerMotor.GetMotorPositionValue(MotorAxis.X, MotorPosition.Three);
                long EndPositionDefaultVal = Controller.ControllerMotor.GetMotorPositionValue(MotorAxis.X, MotorPosition.One);

                bool MoveBetweenReadDefaultVal = true;
                bool UnloadCartridgeDefaultVal = true;
                bool DisplayLoadMessage2DefaultVal = false;
                int LoadMessageOptionDefaultVal = 0;

                // Order matters: DoTest, TestAbortTask, ResetTest and DoReport read TestParameters
                // by index (0 DoCartridge, 1 DoPlate, 2 NeedUser, 3 NumberOfCycles, 4
                // BarcodePosition, 5 MoveBetweenRead, 6 UnloadCartridge, 8 LoadMessageOption), so
                // reordering these Add calls changes what every lookup reads.
                TestParameter parameter1 = new TestParameter("DoCartridge", DoCartridgeDefaultVal, true, TriList);
                TestParameter parameter2 = new TestParameter("DoPlate", DoPlateDefaultVal, true, TriList);
                TestParameter parameter3 = new TestParameter("NeedUser", NeedUserDefaultVal, true, TriList);
                // The numeric parameters pass a default followed by a lower and upper value: 1 and
                // 1500 for cycles, 0 and position One for BarcodePosition, 0 and 3 for
                // LoadMessageOption.
                TestParameter parameter4 = new TestParameter("NumberOfCycles", (int)NumberOfCyclesDefaultVal, 1, 1, 1500);
                TestParameter parameter5 = new TestParameter("BarcodePosition", CenterPositionDefaultVal, CenterPositionDefaultVal, (long)0, EndPositionDefaultVal);

                TestParameter parameter6 = new TestParameter("MoveBetweenRead", MoveBetweenReadDefaultVal, true, TriList);
                TestParameter parameter7 = new TestParameter("UnloadCartridge", UnloadCartridgeDefaultVal, true, TriList);
                TestParameter parameter8 = new TestParameter("DisplayLoadMessage2", DisplayLoadMessage2DefaultVal, false, TriList);
                TestParameter parameter9 = new TestParameter("LoadMessageOption", (int)LoadMessageOptionDefaultVal, 0, 0, 3);
                TestParameters.Add(parameter1);
                TestParameters.Add(parameter2);
                TestParameters.Add(parameter3);
                TestParameters.Add(parameter4);
                TestParameters.Add(parameter5);
                TestParameters.Add(parameter6);
                TestParameters.Add(parameter7);
                TestParameters.Add(parameter8);
                TestParameters.Add(parameter9);


                // Only BACH, FOY and TCHAIKOVSKY keep AvailableInUtility; every other descriptor
                // switches it off.
                switch (Controller.ControllerCommunication.InstrumentDescriptor)
                {
                    case InstrumentDescriptor.BACH:
                    case InstrumentDescriptor.FOY:
                    case InstrumentDescriptor.TCHAIKOVSKY:
                        break;
                    default:
                        AvailableInUtility = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Handles an abort after the base class has done its own abort work, using the tray flags
        /// that DoTest keeps up to date.
        /// </summary>
        public override void TestAbortTask()
        {
            base.TestAbortTask();
            // Outside the utility, the instrument is driven to let the user clear the tray; from
            // the utility, only a message box is shown.
            if (RunningFromUtility == false)
            {
                // If in the middle of a test when this occurs i need to remove the loaded plate/carts
                if ((_cartridgeOnTray || _plateOnTray) && (bool)TestParameters[6].Value == true)
                {
                    // Moves X to position One for unloading, and only when something is on the
                    // tray and UnloadCartridge (index 6) is on; a true return from GoTo is treated
                    // as a stop signal and ends the cleanup.
                    if (GoTo(MotorAxis.X, MotorPosition.One, _position, _range, true) == true)
                    {
                        // Abort
                        return;
                    }
                    // Waits for the user to clear the tray before homing X to position Zero.
                    Controller.WaitForUserAction("Please remove what is on the tray.", false, ClientAttentionRequest.PlateUnloadChangeMessage, "", true);
                    GoTo(MotorAxis.X, MotorPosition.Zero, _position, _range, true);
                    return;
                }
            }
            else
            {
                // From the utility the motors are left where they are and the user is sent to the
                // Motor tab instead.
                string message = "It is possible that a cartridge or a plate was left in the instrument. Please go to the Motor Tab and do the necessary actions to remove them.";
                string caption = "Abort Tests";
                MessageBoxButtons buttons = MessageBoxButtons.OK;
                System.Windows.Forms.DialogResult result;

                result = System.Windows.Forms.MessageBox.Show(message, caption, buttons);
            }

        }



        /// <summary>
        /// Runs the barcode reads; each helper used here (GoTo, LoadPlate, LoadCartridge,
        /// EjectPlate, UnloadCartridge) returning true is treated as a stop, and the method returns
        /// straight away after restoring motor position Three.
        /// </summary>
        public override void DoTest(object Data)
        {
            // A true return from BeginTest means the test should not proceed.
            if (BeginTest(true))
            {
                return;
            }

            // No testing selected... quit
            if ((bool)TestParameters[0].Value == false && (bool)TestParameters[1].Value == false)
            {
                // With both DoCartridge and DoPlate off there is nothing to read, so the test
                // fails before touching the motors.
                CompleteTest(TestResult.Failed, "Nothing to test.");
                return;
            }

            // Cartridge detected... bail
            if (Controller.CartridgeDetected == true)
            {
                // A cartridge already in the instrument stops the test before any motor moves.
                CompleteTest(TestResult.Failed, "A cartridge is loaded.");
                return;
            }

            // Saves stored X position Three, because the next line overwrites it with
            // BarcodePosition so that every move to Three puts the camera over the barcode; each
            // exit after this point writes the saved value back.
            long savedMotorPos = Controller.ControllerMotor.GetMotorPositionValue(MotorAxis.X, MotorPosition.Three);
            Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three, (long)TestParameters[4].Value, true);



            // Any exception fails the test with its message and still restores position Three.
            try
            {
                // Utility mode repeats the full cartridge-then-plate sequence NumberOfCycles
                // times; the other mode does a single pass.
                if (RunningFromUtility == true)
                {



                    // Running from service utility, so we don't care about the _position variable (it can keep going past 100) and we will not use the plate trays

                    for (int i = 0; i < (int)TestParameters[3].Value; i++)
                    {
                        // Three progress steps per cycle (here and after each of the two reads),
                        // matching ResetTest's range of cycles × 3; for example, 2 cycles give a
                        // range of 6.
                        _position++;

                        // When DoCartridge is off, the else branch still adds placeholder entries
                        // so the lists stay aligned by cycle.
                        if ((bool)TestParameters[0].Value == true)
                        {
                            //get cartridge barcode
                            SetTestProgress("Loading cartridge", _position, _range);
                            // With NeedUser on, the tray goes to position One and the user is
                            // asked to place the cartridge; otherwise MoveBetweenRead alone
                            // decides whether the tray visits One.
                            if ((bool)TestParameters[2].Value == true)
                            {
                                if (GoTo(MotorAxis.X, MotorPosition.One, _position, _range, true) == true)
                                {
                                    Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                            savedMotorPos, true);
                                    return;
                                }
                                // Set before LoadPlate so that an abort during the prompt knows a
                                // cartridge may be on the tray.
                                _cartridgeOnTray = true;
                                ClientAttentionRequest LoadChangeMessageOption1 = ClientAttentionRequest.CartridgeLoadChangeMessage;
                                // LoadMessageOption 1, 2 or 3 picks a variant of the cartridge
                                // prompt; 0 and any other value keep the default
                                // CartridgeLoadChangeMessage.
                                switch ((int)(TestParameters[8].Value))
                                {
                                    case 1:
                                        LoadChangeMessageOption1 = ClientAttentionRequest.CartridgeLoadChangeMessageOption1;
                                        break;
                                    case 2:
                                        LoadChangeMessageOption1 = ClientAttentionRequest.CartridgeLoadChangeMessageOption2;
                                        break;
                                    case 3:
                                        LoadChangeMessageOption1 = ClientAttentionRequest.CartridgeLoadChangeMessageOption3;
                                        break;
                                }
                                // If the load step stops, the flag is cleared again, since the
                                // cartridge was never confirmed on the tray.
                                if (LoadPlate(_position, _range, "Please put a cartridge with a valid barcode on the tray. Press OK to Continue.", LoadChangeMessageOption1) == true)
                                {
                                    _cartridgeOnTray = false;
                                    Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                          savedMotorPos, true);
                                    return;
                                }
                            }
                            else
                            {
                                // Without the user, the tray can still be sent to position One
                                // between reads when MoveBetweenRead is on.
                                if ((bool)TestParameters[5].Value == true)
                                {
                                    if (GoTo(MotorAxis.X, MotorPosition.One, _position, _range, true) == true)
                                    {
                                        Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                    savedMotorPos, true);
                                        return;
                                    }
                                }
                            }
                            // Position Three now holds BarcodePosition, so this move puts the
                            // barcode under the camera.
                            if (GoTo(MotorAxis.X, MotorPosition.Three, _position, _range, true) == true)
                            {
                                Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                       savedMotorPos, true);
                                return;
                            }
                            // CaptureTime is a single property read for both cartridge and plate,
                            // so it is taken right after each read call and stored beside that
                            // barcode.
                            Controller.ControllerBarcode.ReadCartridgeBarcode(false);
                            _cartridgeBarcode.Add(Controller.ControllerBarcode.CurrentCartridgeBarcode);
                            _cartridgeCaptureTime.Add(Controller.ControllerBarcode.CaptureTime);
                            // An empty decode counts as a failure; its image is saved to a new
                            // file whose path is recorded, while a successful read records "" so
                            // the image list keeps the same index as the barcode list.
                            if(_cartridgeBarcode.Last().Length ==0)
                            {
                                _ImageFile.Add(CreateImageFileName(true));
                                Controller.ControllerBarcode.SnapBarcodeImage(_ImageFile.Last());
                            }
                            else
                            {
                                _ImageFile.Add("");
                            }
                          
                        }
                        else
                        {
                            // "Not Tested" is not empty, so AnalyzeTestResults does not count a
                            // skipped read as a failure.
                            _cartridgeBarcode.Add("Not Tested");
                            _cartridgeCaptureTime.Add(0);
                            _ImageFile.Add("");
                        }


                        // Second progress step of the cycle.
                        _position = _position + 1;
                        // The plate half mirrors the cartridge half; with NeedUser on, the user
                        // swaps the cartridge for a plate.
                        if ((bool)TestParameters[1].Value == true)
                        {
                            if ((bool)TestParameters[2].Value == true)
                            {
                                if (GoTo(MotorAxis.X, MotorPosition.One, _position, _range, true) == true)
                                {
                                    Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                    savedMotorPos, true);
                                    return;
                                }

                                SetTestProgress("Loading plate", _position, _range);
                                _cartridgeOnTray = false;
                                // The tray flags switch to the plate before the prompt so an abort
                                // during it targets the plate.
                                _plateOnTray = true;
                                //put plate on
                                if (LoadPlate(_position, _range, "Please remove the cartridge and put a plate with a valid barcode on the tray. Press OK to Continue.", ClientAttentionRequest.PlateLoadChangeMessage) == true)
                                {
                                    // If the plate load stops, the flags go back to
                                    // cartridge-on-tray, the state before the prompt.
                                    Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                    savedMotorPos, true);
                                    _cartridgeOnTray = true;
                                    _plateOnTray = false;
                                    return;
                                }

                            }

                            // Moves the plate barcode under the camera at the overridden position
                            // Three.
                            if (GoTo(MotorAxis.X, MotorPosition.Three, _position, _range, true) == true)
                            {
                                Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                       savedMotorPos, true);
                                return;
                            }

                            // Same read, record and image-on-failure pattern as the cartridge
                            // read, filling the plate lists.
                            Controller.ControllerBarcode.ReadPlateBarcode(false);
                            _plateBarcode.Add(Controller.ControllerBarcode.CurrentPlateBarcode);
                            _plateCaptureTime.Add(Controller.ControllerBarcode.CaptureTime);
                            // For example, if this read returns "", a plate image path is added to
                            // _ImageFile2 and the cycle will make AnalyzeTestResults return
                            // Failed.
                            if (_plateBarcode.Last().Length == 0)
                            {
                                _ImageFile2.Add(CreateImageFileName(false));
                                Controller.ControllerBarcode.SnapBarcodeImage(_ImageFile2.Last());
                            }
                            else
                            {
                                _ImageFile2.Add("");
                            }
                        }
                        else
                        {
                            // A skipped plate read still adds one entry to each plate list so
                            // DoReport can pair rows by index.
                            _plateBarcode.Add("Not Tested");
                            _plateCaptureTime.Add(0);
                            _ImageFile2.Add("");
                        }

                        // Third progress step of the cycle.
                        _position = _position + 1;
                        if ((bool)TestParameters[0].Value == true || (bool)TestParameters[1].Value == true)
                        {
                            //remove plate
                            if ((bool)TestParameters[2].Value == true)
                            {
                                // With NeedUser on, the user is asked to clear the tray; a stop
                                // here ends the run.
                                SetTestProgress("Unloading plate", _position, _range);
                                if (EjectPlate(_position, _range, "Please remove what is on the tray.", ClientAttentionRequest.PlateUnloadChangeMessage) == true)
                                {
                                    Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                    savedMotorPos, true);
                                    return;
                                }

                            }
                            // The tray is treated as empty from here, whether or not a user
                            // removed anything.
                            _plateOnTray = false;

                            // With MoveBetweenRead on, the tray is homed to position Zero before
                            // the next cycle.
                            if ((bool)TestParameters[5].Value == true)
                            {
                                if (GoTo(MotorAxis.X, MotorPosition.Zero, _position, _range, true) == true)
                                {
                                    Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                    savedMotorPos, true);
                                    return;
                                }
                            }
                        }
                    } // repeat loop
                }
                else  //not service utility
                {
                    //only done once, at this way because of the load and unloading

                    _position++;
                    //get cartridge barcode
                    SetTestProgress("Loading cartridge", _position, _range);
                    // load cartridge and check barcode if needed, care is taken to ensure that the barcodecamera is not over the cartridge
                    if ((bool)TestParameters[2].Value == true)
                    {
                        // Single-pass mode: with NeedUser on, the tray goes to position One and
                        // the user places the cartridge; this branch does not consult DoCartridge,
                        // DoPlate or NumberOfCycles.
                        if (GoTo(MotorAxis.X, MotorPosition.One, _position, _range, true) == true)
                        {
                            Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                       savedMotorPos, true);
                            return;
                        }

                        // Both flags are set before the prompt, so an abort during it triggers the
                        // tray-removal path in TestAbortTask.
                        _cartridgeOnTray = true;
                        _plateOnTray = true;
                        // Same mapping as in the utility loop: options 1 to 3 pick a prompt
                        // variant, others keep the default.
                        ClientAttentionRequest LoadChangeMessageOption = ClientAttentionRequest.CartridgeLoadChangeMessage;
                        switch ((int)(TestParameters[8].Value))
                        {
                            case 1:
                                LoadChangeMessageOption = ClientAttentionRequest.CartridgeLoadChangeMessageOption1;
                                break;
                            case 2:
                                LoadChangeMessageOption = ClientAttentionRequest.CartridgeLoadChangeMessageOption2;
                                break;
                            case 3:
                                LoadChangeMessageOption = ClientAttentionRequest.CartridgeLoadChangeMessageOption3;
                                break;
                        }
                        // If the load stops, only the cartridge flag is cleared.
                        if (LoadPlate(_position, _range, "Please put a cartridge with a valid barcode on the tray. Press OK to Continue.", LoadChangeMessageOption) == true)
                        {
                            _cartridgeOnTray = false;
                            Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                  savedMotorPos, true);
                            return;
                        }
                    }
                    else
                    {
                        // Without the user, MoveBetweenRead alone decides whether the tray first
                        // visits position One.
                        if ((bool)TestParameters[5].Value == true)
                        {
                            if (GoTo(MotorAxis.X, MotorPosition.One, _position, _range, true) == true)
                            {
                                Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                     savedMotorPos, true);
                                return;

                            }
                        }
                    }

                    // Moves the cartridge barcode under the camera at the overridden position
                    // Three.
                    if (GoTo(MotorAxis.X, MotorPosition.Three, _position, _range, true) == true)
                    {
                        Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                       savedMotorPos, true);
                        return;
                    }

                    // One cartridge entry is added to each cartridge list, with an image saved if
                    // the decode was empty.
                    Controller.ControllerBarcode.ReadCartridgeBarcode(false);
                    _cartridgeBarcode.Add(Controller.ControllerBarcode.CurrentCartridgeBarcode);
                    _cartridgeCaptureTime.Add(Controller.ControllerBarcode.CaptureTime);
                    if (_cartridgeBarcode.Last().Length == 0)
                    {
                        _ImageFile.Add(CreateImageFileName(true));
                        Controller.ControllerBarcode.SnapBarcodeImage(_ImageFile.Last());
                    }
                    else
                    {
                        _ImageFile.Add("");
                    }

                    // After the cartridge read, LoadCartridge runs with fixed arguments; if it
                    // stops, both flags are cleared, position Three is restored and the run ends.
                    if (LoadCartridge(false, true, _position, _range, false, "", ClientAttentionRequest.CartridgeLoadMessage,
                                     false, true, true, "", true) == true)
                    {
                        _cartridgeOnTray = false;
                        _plateOnTray = false;
                        Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                 savedMotorPos, true);
                        return;


                    }

                    //get plate barcode
                    if (GoTo(MotorAxis.X, MotorPosition.Three, _position, _range, true) == true)
                    {
                        // The tray returns to position Three to read the plate barcode; a stop
                        // here restores Three and ends the run.
                        Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                      savedMotorPos, true);
                        return;
                    }

                    // One plate entry is added to each plate list, with an image saved if the
                    // decode was empty.
                    Controller.ControllerBarcode.ReadPlateBarcode(false);
                    _plateBarcode.Add(Controller.ControllerBarcode.CurrentPlateBarcode);
                    _plateCaptureTime.Add(Controller.ControllerBarcode.CaptureTime);
                    if (_plateBarcode.Last().Length == 0)
                    {
                        _ImageFile2.Add(CreateImageFileName(false));
                        Controller.ControllerBarcode.SnapBarcodeImage(_ImageFile2.Last());
                    }
                    else
                    {
                        _ImageFile2.Add("");
                    }

                    

                    // Final unload step; DoTest adds one more progress step after completion.
                    _position++;
                    // remove cartridge
                    if ((bool)TestParameters[2].Value == true && (bool)TestParameters[6].Value == true)
                    {
                        // Unloading needs both NeedUser and UnloadCartridge (index 6) on;
                        // otherwise the flags below are simply cleared.
                        SetTestProgress("Unloading plate", _position, _range);
                        // A stop from UnloadCartridge restores position Three and ends the run.
                        if (UnloadCartridge(_position, _range, "Please remove what is on the tray.", true, true, ClientAttentionRequest.CartridgeUnloadRunningChangeMessage, false, true) == true)
                        {
                            Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                    savedMotorPos, true);
                            return;
                        }
                    }
                    // Both flags are cleared so a later abort does not ask for tray removal.
                    _plateOnTray = false;
                    _cartridgeOnTray = false; // should already be off, just making sure
                }
            }
            catch (Exception exc)
            {
                // The exception message goes into the result description, and position Three is
                // put back before returning.
                CompleteTest(TestResult.Failed, "Exception during Test " + exc.Message);
                Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                       savedMotorPos, true);
                return;

            }
            // Normal completion restores the saved position Three and then sets the X motor
            // position to Zero.
            Controller.ControllerMotor.SetMotorPositionValue(MotorAxis.X, MotorPosition.Three,
                       savedMotorPos, true);
            Controller.ControllerMotor.XMotorPosition = MotorPosition.Zero;
            // CompleteTest is called without a result here, while the early failures pass
            // TestResult.Failed and a message.
            CompleteTest();
            // Progress moves one step past the last cycle step to show completion.
            _position++;
            SetTestProgress("Test Completed", _position, _range);
        }
        #endregion

        #region Overriden functions from TestBase
        /// <summary>
        /// The base reset must run first; the test-specific state is reset after it.
        /// </summary>
        public override void ResetTest()
        {
            // Core function resets result
            // Thus functions must remain 
            // executed
            base.ResetTest();
            // Test specific initial values
            // always do these in the derived funciton, in case of chainging defaults
            _ImageFile.Clear();
            // All six parallel lists are emptied together so index i again means cycle i + 1.
            _ImageFile2.Clear();
            _cartridgeBarcode.Clear();
            _plateBarcode.Clear();
            _cartridgeCaptureTime.Clear();
            _plateCaptureTime.Clear();
            // The tray flags start false so an abort before any load does nothing to the tray.
            _position = 0;
            // A fallback of 4 progress steps applies only while no parameters are registered.
            _range = 4;
            _plateOnTray = false;
            _cartridgeOnTray = false;
            // Before InitializeTest has run, TestParameters is empty and index 3 does not exist,
            // so the parameter-based sizing is skipped.
            if (TestParameters.Count > 0) //good practice
            {
                // Three progress steps per cycle; for example, 5 cycles give _range 15 and a
                // Duration of 5 minutes.
                _range = ((int)TestParameters[3].Value) * 3;
                Duration = TimeSpan.FromMinutes((int)TestParameters[3].Value);
            }
        }

        /// <summary>
        /// Fills the Excel template: the overall result and description in the FINAL_RESULT row,
        /// the parameter values in named ranges, then one row per cycle starting at cyclePos.
        /// </summary>
        public override void DoReport()
        {
            // FINAL_RESULT gives the sheet, column and row of the overall result cell; the
            // description goes in column 4 of the same row.
            DefinedNameVal resultRange = Xlsxwrapper.GetDefinedNameByKey("FINAL_RESULT");
            //save overal result
            if (Result == TestResult.Passed)
            {
                // Passed, Failed, Aborted and NotStarted each get their text and style; any other
                // result leaves the cell untouched.
                Xlsxwrapper.SetValue(resultRange.SheetName, resultRange.StartColumn,
               uint.Parse((resultRange.StartRow).ToString()), "PASSED", StyleMap["GRID_GOOD_STYLE"]);
            }
            else if (Result == TestResult.Failed)
            {
                Xlsxwrapper.SetValue(resultRange.SheetName, resultRange.StartColumn,
                uint.Parse((resultRange.StartRow).ToString()), "FAILED", StyleMap["GRID_ERROR_STYLE"]);
            }
            else if (Result == TestResult.Aborted)
            {
                Xlsxwrapper.SetValue(resultRange.SheetName, resultRange.StartColumn,
               uint.Parse((resultRange.StartRow).ToString()), "ABORTED", StyleMap["GRID_ABORT_STYLE"]);
            }
            else if (Result == TestResult.NotStarted)
            {
                Xlsxwrapper.SetValue(resultRange.SheetName, resultRange.StartColumn,
               uint.Parse((resultRange.StartRow).ToString()), "NOT STARTED", StyleMap["GRID_ABORT_STYLE"]);
            }
            // The description from ResultDescription is written for every result, including
            // NotStarted.
            Xlsxwrapper.SetValue(resultRange.SheetName, OpenXMLUtil.ColumnNumberToLabel(4),
                uint.Parse((resultRange.StartRow).ToString()), ResultDescription, StyleMap["NORMAL_STYLE"]);

            // A test that never started has no parameters or cycle data to report.
            if (Result == TestResult.NotStarted)
            {
                return;
            }
            // Uses the tests excel template file with same file name
            Xlsxwrapper.SetValueForNamedRange("barcodeP1", ((bool)TestParameters[0].Value).ToString()); //cartridge
            // Booleans are written as their string form; the cycle count and position are written
            // as numbers.
            Xlsxwrapper.SetValueForNamedRange("barcodeP2", ((bool)TestParameters[1].Value).ToString()); //plate
            Xlsxwrapper.SetValueForNamedRange("barcodeP3", ((bool)TestParameters[2].Value).ToString()); //needUser
            Xlsxwrapper.SetValueForNamedRange("barcodeP4", (int)TestParameters[3].Value);//numberofrepeats
            Xlsxwrapper.SetValueForNamedRange("barcodeP5", (long)TestParameters[4].Value);//center position
            Xlsxwrapper.SetValueForNamedRange("barcodeP6", ((bool)TestParameters[5].Value).ToString());//move between read

            // cyclePos marks the first data row; each cycle takes the next row down.
            DefinedNameVal cycleResult = Xlsxwrapper.GetDefinedNameByKey("cyclePos");
            string sheetName = cycleResult.SheetName;
            // StartRow is parsed to uint because SetValue takes the row as uint.
            uint row = uint.Parse(cycleResult.StartRow);
            int numResults;
            // A passed run uses the cartridge count directly as the row count.
            numResults = _cartridgeBarcode.Count;
            if(Result != TestResult.Passed)
            {
                // A run that stopped early may have added its cartridge entry before stopping,
                // leaving that last cycle without plate data; limiting the rows to the shortest
                // list keeps the loop from reading past the end of the plate lists.
                numResults = Math.Min(numResults, Math.Min(Math.Min(_cartridgeCaptureTime.Count, _ImageFile.Count),
                    Math.Min(_plateBarcode.Count, Math.Min(_plateCaptureTime.Count, _ImageFile2.Count))));
            }
            // With no complete cycles, no rows are written.
            if (numResults <= 0)
            {
                return;
            }
            // Columns per row: 1 cycle number (1-based), 2 cartridge time, 3 cartridge barcode, 4
            // cartridge image path, 5 plate time, 6 plate barcode, 7 plate image path; for
            // example, with 3 cartridge entries and 2 plate entries in a failed run, 2 rows are
            // written.
            for (int i = 0; i < numResults; i++)
            {
                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(1),
                    row, i + 1, StyleMap["CENTER_GRID_STYLE"]);

                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(3),
                   row, _cartridgeBarcode[i], StyleMap["CENTER_GRID_STYLE"]);

                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(2),
                    row, _cartridgeCaptureTime[i], StyleMap["CENTER_GRID_STYLE"]);

                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(4),
                    row, _ImageFile[i], StyleMap["CENTER_GRID_STYLE"]);

                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(6),
                    row, _plateBarcode[i], StyleMap["CENTER_GRID_STYLE"]);

                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(5),
                    row, _plateCaptureTime[i], StyleMap["CENTER_GRID_STYLE"]);

                Xlsxwrapper.SetValue(sheetName, OpenXMLUtil.ColumnNumberToLabel(7),
                    row, _ImageFile2[i], StyleMap["CENTER_GRID_STYLE"]);
                row++;
            }
        }

        // This function should be overrode by derived class for proper desctiption.
        public override string GetResultDescription()
        {
            // Passed, Undefined and Aborted return fixed text; every other result, including
            // Failed and NotStarted, is described from the barcode lists.
            if (Result == TestResult.Passed)
            {
                return "No failure detected.";
            }
            if (Result == TestResult.Undefined)
            {
                return "Result unknown";
            }
            if(Result ==TestResult.Aborted)
            {
                return "Test aborted";
            }
            // Stays empty when no barcode is empty, as when the test failed with "Nothing to
            // test." or an exception, or never started.
            string description=string.Empty;
            bool cart = false;
            bool plate = false;
            // A single empty string anywhere in a list marks that kind as having failed decodes;
            // "Not Tested" entries do not count.
            for (int i = 0; i < _cartridgeBarcode.Count; i++)
            {
                if(_cartridgeBarcode[i].Length == 0)
                {
                    cart = true;
                }
            }
            for (int i = 0; i < _plateBarcode.Count; i++)
            {
                if(_plateBarcode[i].Length == 0)
                {
                    plate = true;
                }
            }
            // For example, cartridge ["A", ""] and plate [""] set both flags and give the combined
            // message.
            if(cart&plate)
            {
                description = "Some plate and cartridge barcodes were not decoded.";
            }
            else if (cart)
            {
                description = "Some cartridge barcodes were not decoded.";
            }
            else if(plate)
            {
                description = "Some plate barcodes were not decoded.";
            }
            // Returns the empty string when neither flag is set.
            return description;
        }

        /// <summary>
        /// Fails when any recorded cartridge or plate barcode is empty and passes otherwise, so
        /// empty lists or only "Not Tested" entries give Passed.
        /// </summary>
        public override TestResult AnalyzeTestResults()
        {
            bool cart = false;
            bool plate = false;
            // Every entry is checked; one empty decode in any cycle is enough to fail.
            for (int i = 0; i < _cartridgeBarcode.Count; i++)
            {
                if (_cartridgeBarcode[i].Length == 0)
                {
                    cart = true;
                }
            }
            for (int i = 0; i < _plateBarcode.Count; i++)
            {
                if (_plateBarcode[i].Length == 0)
                {
                    plate = true;
                }
            }
            // For example, cartridge ["X1", "X2"] and plate ["P1", ""] return Failed because of
            // the second plate read.
            if(cart|plate)
            {
                return TestResult.Failed;
            }
            else
            {
                return TestResult.Passed;
            }
           
        }
        #endregion

        #region Private
        /// <summary>
        /// Builds the full path of a barcode image file: serial number, kind, short date and short
        /// time, with spaces, slashes and colons turned into underscores.
        /// </summary>
        private string CreateImageFileName(bool IsCartridge=false)
        {
            // Date and time use the current culture's short formats, so the file name's exact form
            // depends on the machine's regional settings.
            DateTime date = System.DateTime.Now;
            // The instrument serial number starts the name so images from different instruments do
            // not share file names.
            string imageFileName = Controller.InstrumentSerialNumber + "_";


            // The kind (cartridge or plate) is part of the name; the default false gives a plate
            // name.
            if (IsCartridge)
            {
                imageFileName = imageFileName + "CartridgeBarcodeImage_" + date.ToShortDateString() + "_" + date.ToShortTimeString() + ".jpg";
            }
            else
            {
                imageFileName = imageFileName + "PlateBarcodeImage_" + date.ToShortDateString() + "_" + date.ToShortTimeString() + ".jpg";
            }

            // These replacements remove the characters that short date and time strings commonly
            // contain; for example, a short time of 9:05 AM becomes 9_05_AM.
            imageFileName = imageFileName.Replace(' ', '_');
            imageFileName = imageFileName.Replace('/', '_');
            imageFileName = imageFileName.Replace(':', '_');
            // The folder is two directory levels above XfeSettings.ApplicationDataFolder, under
            // _sh\Tests.
            string saveDir = new System.IO.DirectoryInfo(XfeSettings.ApplicationDataFolder).Parent.Parent.FullName + "\\_sh\\Tests\\";
            // The folder is created if it is missing, so SnapBarcodeImage receives a path whose
            // directory exists.
            if (!System.IO.Directory.Exists(saveDir))
            {
                System.IO.Directory.CreateDirectory(saveDir);
            }
            // Returns a full path, which DoTest stores in the image lists and passes to
            // SnapBarcodeImage.
            imageFileName = saveDir + imageFileName;

            return imageFileName;
        }
        #endregion

        #region Class Variables
        // Template file name holder                 
        private static readonly string ASSAY_TEMPLATE_FILE = "BarcodeTestTemplateRedux.xlsx";
        
        /// <summary>
        /// Decoded cartridge barcodes per cycle: "" means the decode failed, and "Not Tested" means
        /// the read was skipped.
        /// </summary>
        private List<string> _cartridgeBarcode;
        /// <summary>
        /// Decoded plate barcodes per cycle, with the same "" and "Not Tested" meanings as the
        /// cartridge list.
        /// </summary>
        private List<string> _plateBarcode;
        /// <summary>
        /// Cartridge image path per cycle, or "" when no image was taken.
        /// </summary>
        private List<string> _ImageFile;
        /// <summary>
        /// Plate image path per cycle, or "" when no image was taken.
        /// </summary>
        private List<string> _ImageFile2;
        /// <summary>
        /// Current progress step passed to SetTestProgress and the motion helpers; reset to 0 by
        /// ResetTest.
        /// </summary>
        private int _position;
        /// <summary>
        /// Total progress steps: cycles × 3 once parameters exist.
        /// </summary>
        private int _range;
        /// <summary>
        /// Tray flags kept by DoTest and read by TestAbortTask to decide whether the tray must be
        /// cleared.
        /// </summary>
        private bool _plateOnTray;
        private bool _cartridgeOnTray;
        /// <summary>
        /// Capture times per cycle as reported by the barcode controller, with 0 for a skipped
        /// read.
        /// </summary>
        private List<double> _cartridgeCaptureTime;
        /// <summary>
        /// Plate capture times per cycle, parallel to _plateBarcode.
        /// </summary>
        private List<double> _plateCaptureTime;
        #endregion
    }
}
