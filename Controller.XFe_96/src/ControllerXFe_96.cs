/*
 * Drives a 96-well analyzer through a set of sub-controllers for motors, optics, monitoring,
 * barcode, temperature, injection, LCD and loader. InitInterfaces builds all of them around one
 * shared monitoring object. Connect, or the lighter ConnectBaseBoard, prepares calibration
 * storage, settings, motor defaults and homing; AfterConnect then clears the tray and publishes
 * motor status. LoadCartridge and StripCartridge run fixed motor and gripper sequences and report
 * through result properties. Measure and Measure2 read dark and lit values row by row, append
 * ticks to CurrentData and, when calibrating, tune the LED values kept in Calibration. MonitorDoor
 * and MonitorCover share the last door and cover readings and a saved LED colour.
 */
namespace Controller.XFe_96 {
  using Microsoft.Practices.Prism.Events;
  using CommonServiceLocator;
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.ComponentModel.Composition;
  using System.Linq;
  using System.Threading;
  using MIRONO.Client.Domain;
  using MIRONO.Client.Domain.Assay;
  using MIRONO.Client.Domain.Assay.Data;
  using MIRONO.Infrastructure;
  using MIRONO.Infrastructure.Diagnostics;
  using MIRONO.Infrastructure.Events;
  using MIRONO.Infrastructure.Instrument.Controller;
  using MIRONO.Infrastructure.Interfaces;
  using MIRONO.Infrastructure.Interfaces.Services;
  using XFECore;
  using ControllerBase;

  #region Class ControllerXFe_96
  /// Controller Object for XFe-96 instruments
  [Export(typeof(IInstrumentController))]
  [PartCreationPolicy(CreationPolicy.NonShared)]
  public class ControllerXFe_96 : XFeControllerBase, IInstrumentController, IPartImportsSatisfiedNotification {
    #region Member variables to hold current state
    /// <summary>
    /// Cover-open state as last recorded by MonitorCover. MonitorDoor reads it to pick its prompt,
    /// and MonitorCover compares each new reading against it so that it reacts only when the state
    /// changes. InitDefaults starts it at false (closed).
    /// </summary>
    private bool _lastCoverStatus;
    /// <summary>
    /// Door-open state as last recorded by MonitorDoor, which updates it only when a reading
    /// differs. MonitorCover reads it to decide whether to ask for the door, the cover or both to
    /// be closed. InitDefaults starts it at false.
    /// </summary>
    private bool _lastDoorStatus;
    /// <summary>
    /// InitDefaults starts this at true. Measure and Measure2 clear it after delivering the first
    /// data tick of a non-calibration measurement; nothing in this class sets it back to true.
    /// </summary>
    public bool _LastMeasureIsValid;
    /// <summary>
    /// Colour that was showing before MonitorDoor or MonitorCover switched the status LED to amber
    /// for an open door or cover. The same methods put this colour back once both are closed again.
    /// </summary>
    private LEDColor _previousStatusLED;
    #endregion

    #region Miscellaneous private member variables
    /// <summary>
    /// Manual-reset event used only as a timed pause. Nothing in this class sets it, so Reset
    /// followed by WaitOne(n) always waits the full n milliseconds.
    /// </summary>
    private EventWaitHandle _waitHandle;
    #endregion

    #region Backing fields for public properties
    /// <summary>
    /// Colour most recently requested through StatusLEDOn. The next call returns it as the previous
    /// colour, which lets callers restore it later.
    /// </summary>
    private LEDColor _currentLED;
    #endregion
    
    // Do not delete; after parts are imported this method is called.
    public void OnImportsSatisfied() {
    }

    #region Construction and Initialization
    /// <summary>
    /// InitDefaults runs first so that the door, cover and measure-validity flags have known values
    /// before any monitoring call can read them.
    /// </summary>
    public ControllerXFe_96() {
      InitDefaults();
      this.Name = "ControllerXFe_96";

      // Raw-data store sized for 96 wells. Measure and Measure2 append one plate tick to it per
      // pass, and the calibration paths read earlier ticks back from RawData.
      this.CurrentData = new CXFERawData(96);

      // Start without calibration engines. They are created when the instrument connects.
      this.AutoZeroCalibrationEngine = null;
      this.AutoLEDCalibrationEngine = null;

      // Starts non-signalled and is never set, so each WaitOne on it in AfterConnect runs for its
      // full timeout.
      _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
    }

    /// <summary>
    /// Runs after the connection is made. It first clears the tray. If Connect found a cartridge,
    /// it moves the tray out, asks for the utility plate, strips the cartridge, asks the user to
    /// remove everything and homes X. If no cartridge was found, it homes the tray, and if any
    /// cartridge or plate barcode can be read it asks the user to remove the plate. Any exception
    /// becomes a homing error prompt and returns false. After that it publishes X and Z motor
    /// status, shows Ready, lights the blue LED and checks the serial number.
    /// </summary>
    public override bool AfterConnect(bool CheckSerialNumber = true)
    {
      base.AfterConnect(CheckSerialNumber);
      // This class requests tray moves by assigning XMotorPosition and reads the getter back to
      // see where the tray ended up.
      this.ControllerMotor.XMotorPosition = MotorPosition.Home;

      this.ControllerMonitoring.Busy = false;

      try
      {
        // Protect the method against unmanaged exceptions.
        this.RunningProtocol = true;  // Used to supress reporting of motor errors.
        // The handle is never set, so these two calls pause for three seconds before the tray is
        // driven.
        _waitHandle.Reset();
        _waitHandle.WaitOne(3000);

        // CartridgeDetected comes from the DetectCartridge call that Connect makes after homing.
        if (this.CartridgeDetected)
        {
          this.ControllerMonitoring.Busy = true;
          this.StartAction("Strip Cartridge");
          MoveInfo MoveInfo;

          MotorStatus motorStatus;
          // Repeats the move to position One and the utility-plate prompt while the X motor
          // reports an unknown position or a stop caused by a door event. Reaching One leaves the
          // loop through the break, so the while test only runs after the else branch has read
          // motorStatus. Any other motor status ends the loop as well.
          do
          {
            MoveInfo = new MoveInfo(MotorAxis.X, MotorPosition.One, false, false, true);
            ExecuteMoveTray(MoveInfo);
            // A move that ends the current action is turned into a home-failure exception, which
            // the catch below reports as a homing error.
            if (this.EndCurrentAction)
              throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Home Failure", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CouldNotHomeTray);

            this.ControllerMonitoring.Busy = true;
            // Blocks until the user acknowledges, or until EndCurrentAction becomes true, which
            // the next check then treats as an abort.
            WaitForUserAction("Please put Utility plate on the tray.", false, ClientAttentionRequest.UtilityPlateRequired);
            // A user abort takes this path instead of the catch. It disconnects, reports the
            // connection as down, ends the action with failure, clears RunningProtocol and returns
            // false without showing a homing error.
            if (this.EndCurrentAction)
            {
              this.ControllerCommunication.PublishError("ControllerXFe_96.Connect; Unload Cartridge Aborted");
              this.ControllerMonitoring.Busy = false;
              // Half-second pause between publishing the error and disconnecting.
              Thread.Sleep(500);
              base.Disconnect();
              doConnectionStatus(ConnectionDescriptor.Connection, false);
              base.EndAction(false);
              base.RunningProtocol = false;
              return false;
            }
            // The tray is at position One, so the loop is done and the strip can start.
            if (this.ControllerMotor.XMotorPosition == MotorPosition.One)
              break;
            else
              motorStatus = this.ControllerMotor.GetMotorStatus(MotorAxis.X);
          } while (motorStatus == MotorStatus.MotorErrorPositionUnknown || motorStatus == MotorStatus.MotorErrorNotAtPositionInDoorEvent);

          //Move to strip
          if (this.StripCartridge() != XFEStripCartridgeResultType.Success)
          {
            // Any strip result other than Success is raised as a home failure, so it reaches the
            // homing-error path in the catch.
            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Home Failure", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CouldNotHomeTray);            
          }
          // Called with Wait defaulted to true, so this blocks until the user confirms the tray is
          // empty or the action is ended.
          this.WaitForUserAction("Please Remove the used plate and cartridge from the tray.", false, ClientAttentionRequest.UtilityPlateUnloadRequired);

          // Throughout this class a true result from HomeAxis is treated as a failure.
          if (this.ControllerMotor.HomeAxis(MotorAxis.X))
            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Home Failure", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CouldNotHomeTray);

          this.ControllerMonitoring.Busy = false;
          // Closes the "Strip Cartridge" action opened by StartAction before the loop.
          this.EndAction(true);

        }
        else
        {

          // No cartridge was detected. The tray is still homed, and the barcodes are read to find
          // a plate or cartridge that was left behind.
          this.ControllerMonitoring.Busy = true;

          MoveInfo MoveInfo;

          // The flags passed here match the first branch; only the target position differs.
          MoveInfo = new MoveInfo(MotorAxis.X, MotorPosition.Home, false, false, true);
          ExecuteMoveTray(MoveInfo);

          if (this.EndCurrentAction)
            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Home Failure", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CouldNotHomeTray);


          // A non-empty result from either read means something is on the tray. For example, a
          // plate barcode with no cartridge barcode still triggers the removal prompt.
          string Barcode = this.ControllerBarcode.ReadCartridgeBarcode(false, false);
          string PlateBarcode = this.ControllerBarcode.ReadPlateBarcode(false);
          if (Barcode.Length > 0 || PlateBarcode.Length > 0)
          {
            // SimulationMode always returns false in this class, so this test depends only on
            // RunningFromUtility.
            if (!RunningFromUtility && !this.SimulationMode)
            {
              MotorStatus motorStatus;
              do
              {
                MoveInfo = new MoveInfo(MotorAxis.X, MotorPosition.One, false, false, true);
                ExecuteMoveTray(MoveInfo);

                this.ControllerMonitoring.Busy = true;
                WaitForUserAction("Please Remove the used plate and cartridge from the tray.", false, ClientAttentionRequest.UtilityPlateUnloadRequired);
                if (this.ControllerMotor.XMotorPosition == MotorPosition.One)
                  break;
                else
                  motorStatus = this.ControllerMotor.GetMotorStatus(MotorAxis.X);
              } while (motorStatus == MotorStatus.MotorErrorPositionUnknown || motorStatus == MotorStatus.MotorErrorNotAtPositionInDoorEvent);
            }
          }

          // Returns the tray home after the removal prompt, or after homing when nothing was found
          // on the tray.
          this.ControllerMotor.HomeAxis(MotorAxis.X);

          //  Banking on the fact that user was quick to close the door before the tray does HomeAxis(XAxis);
          this.ControllerMonitoring.Busy = false;
        }
      }
      catch (Exception)
      {
        // Motor error reporting.
        this.EndCurrentAction = false;

        // An exception was caught.
        XFEMoveResultType result = this.GetMotorError();
        // Maps the motor error to the matching attention request. XMotorError, ZMotorError,
        // TrayObstructed and ZRequiredForXHoming each have their own request; every other value,
        // Success included, falls to the generic MotorError. EndCurrentAction was cleared at the
        // top of this catch because RequestDisplayError returns at once while it is true, and the
        // user would then never see the error.
        ClientAttentionRequest request = ClientAttentionRequest.None;
        switch (result)
        {
          default:
            request = ClientAttentionRequest.MotorError;
            break;

          case XFEMoveResultType.XMotorError:
            request = ClientAttentionRequest.XMotorError;
            break;

          case XFEMoveResultType.ZMotorError:
            request = ClientAttentionRequest.ZMotorError;
            break;

          case XFEMoveResultType.TrayObstructed:
            request = ClientAttentionRequest.TrayObstructedError;
            break;

          case XFEMoveResultType.ZRequiredForXHoming:
            request = ClientAttentionRequest.ZRequiredForXHomingError;
            break;
        }

        // Blocks until the user dismisses the error, polling the instrument every 100 ms while it
        // waits.
        this.RequestDisplayError("Homing Error", XFEMoveResult.XFEMoveResultDescription(result), request, LEDColor.Red);

        // RunningProtocol, set at the start of the try to hold back motor-error reports, has to be
        // cleared on this early exit as well.
        base.RunningProtocol = false;

        doConnectionStatus(ConnectionDescriptor.Connection, false);
        this.StatusLEDOn(LEDColor.Amber);

        return false;
      }

      // From here to the Z block, the X motor state is turned into one tray-monitor event. A
      // stopped motor is classified by its status; a moving motor is reported as in-move or
      // at-position.
      bool isRunning = this.ControllerMotor.IsMotorMoving(MotorAxis.X);
      MotorPosition position = MotorPosition.Unknown;
      MotorStatus status = MotorStatus.None;
      bool errorControllerInMove = false;
      bool trayIsOpen = false;
      // Stays the value sent when nothing below picks a more specific event, for example a
      // door-event stop at a position that has no case.
      DeviceStatusChangeEventType eventId = DeviceStatusChangeEventType.XfeMotorEvent_MotorStatusUnknow;

      status = this.ControllerMotor.GetMotorStatus(MotorAxis.X);
      if (isRunning == false)
      {
        // A stop caused by the door is reported per position. Home, One and Two have their own
        // events; any other position keeps the default event.
        if (status == MotorStatus.MotorErrorNotAtPositionInDoorEvent)
        {
          position = this.ControllerMotor.XMotorPosition;
          switch (position)
          {
            case MotorPosition.Home:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_MotorStatusNotAtPositionZeroInDoorEvent;
              break;

            case MotorPosition.One:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_MotorStatusNotAtPositionOneInDoorEvent;
              break;

            case MotorPosition.Two:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_MotorStatusNotAtPositionTwoInDoorEvent;
              break;

          }
        }
        else if (status == MotorStatus.MotorErrorPositionUnknown)
        {
          // The position is unknown and no motor fault is reported, so errorControllerInMove stays
          // false for this case.
          eventId = DeviceStatusChangeEventType.XfeMotorEvent_MotorStatusUnknown;
        }
        else
        {
          // Every other stopped status counts as a controller error, and the flag is passed to the
          // tray monitor. Statuses without a case map to the generic unknown-status event.
          errorControllerInMove = true;
          switch (status)
          {
            case MotorStatus.MotorErrorDid_Not_Find_Hard_Stop:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_MotorStatusDidNotFindHardStop;
              break;

            case MotorStatus.MotorErrorInvalidParameter:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_MotorStatusInvalidParameter;
              break;

            case MotorStatus.MotorErrorNotInitialized:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_MotorStatusNotInitialized;
              break;

            case MotorStatus.MotorConfigurationError:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_MotorDeviceStatusConfigurationError;
              break;

            default:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_MotorStatusUnknow;
              break;
          }
        }

        // Door monitoring
        trayIsOpen = this.ControllerMonitoring.DoorStatus;

      }
      else
      {
        // RunningProtocol is still true here, set at the start of the try, so a moving X motor is
        // reported as in-move.
        if (this.RunningProtocol)
          eventId = DeviceStatusChangeEventType.XfeMotorEvent_MotorInMove;
        else
          eventId = DeviceStatusChangeEventType.XfeMotorEvent_MotorAtPosition;
      }

      // Raise the event to tell the whole world the status of the motor
      this.XFETrayMonitor.SetStatus(eventId, errorControllerInMove, trayIsOpen, XFEMotorErrorDescription.MotorErrorDescription(status));

      // Repeat communication monitoring for the Z stall motor.
      isRunning = this.ControllerMotor.IsMotorMoving(MotorAxis.Z);
      // The locals are reset so that no X-axis result carries over into the Z (probe) report.
      position = MotorPosition.Unknown;
      status = MotorStatus.None;
      errorControllerInMove = false;
      eventId = DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorStatusUnknow;

      // The Z status is read even while the motor moves, because the error description sent to the
      // probe monitor is built from it.
      status = this.ControllerMotor.GetMotorStatus(MotorAxis.Z);
      if (isRunning == false)
      {
        // Classified the same way as X, using probe event ids. Door-event positions without a case
        // keep the default probe event.
        if (status == MotorStatus.MotorErrorNotAtPositionInDoorEvent)
        {
          position = this.ControllerMotor.XMotorPosition;
          switch (position)
          {
            case MotorPosition.Five:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorStatusNotAtPositionZeroInDoorEvent;
              break;

            case MotorPosition.One:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorStatusNotAtPositionOneInDoorEvent;
              break;

            case MotorPosition.Two:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorStatusNotAtPositionFourInDoorEvent;
              break;

            case MotorPosition.Four:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorStatusNotAtPositionFourInDoorEvent;
              break;

            case MotorPosition.Six:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorStatusNotAtPositionPrimeInDoorEvent;
              break;

            case MotorPosition.BottomMix:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorStatusNotAtPositionBottomMixInDoorEvent;
              break;

          }
        }
        else if (status == MotorStatus.MotorErrorPositionUnknown)
        {
          eventId = DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorStatusUnknown;
        }
        else
        {
          errorControllerInMove = true;
          switch (status)
          {
            case MotorStatus.MotorErrorDid_Not_Find_Hard_Stop:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorStatusDidNotFindHardStop;
              break;

            case MotorStatus.MotorErrorInvalidParameter:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorStatusInvalidParameter;
              break;

            case MotorStatus.MotorErrorNotInitialized:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorStatusNotInitialized;
              break;

            case MotorStatus.MotorConfigurationError:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorDeviceStatusConfigurationError;
              break;

            default:
              eventId = DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorStatusUnknow;
              break;
          }
        }
      }
      else
      {
        // The same in-move / at-position choice as for X.
        if (this.RunningProtocol)
          eventId = DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorInMove;
        else
          eventId = DeviceStatusChangeEventType.XfeMotorEvent_Probes_MotorAtPosition;
      }

      // Raise event to tell whole world what the state of the tray is
      this.XFEProbesMonitor.SetStatus(eventId, errorControllerInMove, this.CartridgeDetected, XFEMotorErrorDescription.MotorErrorDescription(status));

      this.ControllerLCD.LCDWrite(0, "Ready", true);
      this.ControllerLCD.LCDTemperatureDisplayStatus = true;

      // Ends the suppression window opened at the start of the try; later monitoring may report
      // communication errors again.
      this.RunningProtocol = false; // Used to supress 'Lost communication' message.

      // The connection is published as up, with a blue LED, before the serial check; a failed
      // check below reverses both.
      doConnectionStatus(ConnectionDescriptor.Connection, true);
      this.StatusLEDOn(LEDColor.Blue);

      // When CheckSerialNumber is false, the method returns true without validating the serial.
      if (CheckSerialNumber) {
        if (!this.IsSerialNumberValid()) {
          // Shows an error dialog resolved through the service locator, then reports the
          // connection as down with a red LED.
          ServiceLocator.Current.GetInstance<IDialogService>().ShowError("Invalid Serial Number", "The serial number assigned to this analyzer is not a valid serial number. Please contact Agilent Cell Analysis Technical Support.");
          doConnectionStatus(ConnectionDescriptor.Connection, false);
          this.StatusLEDOn(LEDColor.Red);
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Connects the base board, rebuilds all sub-controllers and prepares the instrument for use.
    /// The steps are: motor-type check on newer firmware, calibration storage, calibration and
    /// power settings, both calibration engines, barcode reader, per-channel offsets, an O2
    /// autozero check, motor, agitator and injection defaults, homing, cartridge detection and
    /// temperature setup. Any step that changed stored values sets changed, and the configuration
    /// is saved once. It returns true only when every stage passes; homing errors are prompted and
    /// return false.
    /// </summary>
    public override bool Connect(IInstrumentType Instrument, bool CheckSerialNumber = true) {
      // First connect the base board
      if (base.Connect(Instrument)) {
        // Local, non-signalled handle used only for the 500 ms pause before the offsets are read.
        EventWaitHandle WaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        // Must run before anything below, since every later step goes through the sub-controllers
        // this creates.
        this.InitInterfaces();

        //[Bug 29121] Collapse the Tray Prompt includes Stall Motor orientation prompt
        if (this.ControllerMonitoring.XFECommunication.FirmwareRevision > 0.72) {
          //  Check that the stall motor was properly set before HOME
          if (this.ControllerMotor.MotorType == MotorType.Undefined) {
            // Asks the user to choose the stall-motor type; the check right after decides whether
            // connecting can go on.
            WaitForUserAction("The Motor Type is not set. Please select it.", false, ClientAttentionRequest.MotorTypeNotSet);
          }

          // The type is still undefined after the prompt, so the connection is dropped and false
          // is returned so the caller can try again.
          if (this.ControllerMotor.MotorType == MotorType.Undefined) {
            base.Disconnect();
            doConnectionStatus(ConnectionDescriptor.Connection, false);
            return false; // Try again.
          }
        }

        // Monitoring is paused while settings are loaded and the axes are homed. Connect does not
        // clear this flag itself.
        this.ControllerMonitoring.Busy = true;

        // Enables every LED on every acquisition row before calibration data is built.
        this.PrepareAcqArrays();

        // Initialize calibration info
        List<string> AnalytesNames = new List<string>();
        AnalytesNames.AddRange(this.ControllerEO.GetAvailableAnalytes());
        // Calibration storage for the analytes the optics report, with 96 sensors and 12 channels.
        this.Calibration = new CXFECalibration(AnalytesNames, 96, 12);

        // When this setting is true, both loaders are asked to force an EEPROM update.
        bool Loaded = this.ConfigurationService.Get<bool>(ConfigurationSetting.ForceEEPROMUpdate);
        // Collects whether any loader or default initializer changed stored values, so the
        // instrument configuration is written once instead of after each step.
        bool changed = false;

        // Initialize settings service
        if (this.LoadCalibrationSettings(forceEEPROMUpdate: Loaded)) {
          changed = true;
        }

        if (this.LoadPowerSettings(forceEEPROMUpdate: Loaded)) {
          changed = true;
        }


        // The autozero limits and dark target come from CalibrationConfig and are cast to int.
        // This engine and the one below stay null until Connect reaches this point, as the
        // constructor leaves them.
        this.AutoZeroCalibrationEngine = new ControllerBase.AutoZeroCalibrationEngine(this.ControllerEO,
                                                                                             this.ControllerMonitoring,
                                                                                             this.ControllerLCD,
                                                                                             this.Calibration as IXFE_Calibration,
                                                                                             (int)this.CalibrationConfig.AutozeroMin,
                                                                                             (int)this.CalibrationConfig.AutozeroMax,
                                                                                             (int)this.CalibrationConfig.AutozeroDefault,
                                                                                             (int)this.CalibrationConfig.DarkTarget,
                                                                                               this.EventAggregator);

        // Measure and Measure2 read each analyte's LED target from this engine, so they depend on
        // Connect having created it.
        this.AutoLEDCalibrationEngine = new ControllerBase.AutoLEDCalibrationEngine(this.ControllerEO,
                                                                                           this.ControllerMonitoring,
                                                                                           this.ControllerLCD,
                                                                                           this.Calibration as IXFE_Calibration,
                                                                                           true, // AskForUtility
                                                                                           8,
                                                                                           this.CalibrationConfig,
                                                                                           this.EventAggregator);


        // Shut down LED
        this.ControllerEO.AllLEDOff();

        // Now connect the barcode reader. Set status to connecting
        this.ControllerBarcode.Init();
        // Publishes whether the barcode reader connected; a reader failure does not stop the
        // connection.
        doConnectionStatus(ConnectionDescriptor.Barcode, this.ControllerBarcode.Connected);

        WaitHandle.Reset();
        // Fixed 500 ms pause, because the local handle is never set.
        WaitHandle.WaitOne(500);

        // Read offsets
        foreach (var AnalyteName in this.ControllerEO.GetAvailableAnalytes()) {
          // For each analyte, reads the high-gain offset of each of its channels from the board
          // and stores it at that channel's index in the analyte's calibration offsets. The board
          // channel comes from the analyte-to-board mapping, so index i and the hardware channel
          // can differ.
          BoardAddress current = this.ControllerEO.MapBoard(AnalyteName);

          // Iterate through all channels
          for (int i = 0; i < this.ControllerEO.NumChannelsPerAnalyte; i++) {
            int channel = this.ControllerEO.MapChannelOnBoard(AnalyteName, i);

            // The offset is cast to int here and again when stored, so any value outside the int
            // range is truncated twice the same way.
            long offset = (int)this.ControllerEO.GetHighGainOffset(current, channel);
            this.Calibration.GetCalibrationData(AnalyteName).Offsets[i] = (int)offset;
          }
        }

        //Force zero back ground anyway not just when FW is clean for 20.05
        List<string> analytesNamesToCheck = new List<string>() { "O2" };
        // Only O2 acquisition 0 is passed to the autozero check.
        List<int> analytesAcqToCheck = new List<int>() { 0 };
        CheckCurrentAutozero(false, analytesNamesToCheck, analytesAcqToCheck);

        // Handle default motor parameters.
        if (this.ControllerMotor.MotorType == MotorType.StallNew) {
          // Try with new default first, then old.

          if (this.ControllerMotor.InitDefaultsForInstrument(this.InstrumentType.ZNewStallCurrent, this.InstrumentType.ZNewOperationCurrent) == true) {
            // The newer current pair is tried first. The older pair is tried only if the first
            // call returns false, and either success marks the configuration as changed.
            changed = true;
          }
          else if (this.ControllerMotor.InitDefaultsForInstrument(this.InstrumentType.ZStallCurrent, this.InstrumentType.ZOperationCurrent) == true) {
            // A false result from both calls leaves changed as it was.
            changed = true;
          }
        }

        // Pass instrument type info to controller.
        this.ControllerMotor.InstrumentType = this.InstrumentType;

        // Each Init call below returns true when it changed stored values, and that marks the
        // configuration for saving.
        if (this.ControllerMotor.InitXDefaultPositions(this.InstrumentType.XHome, this.InstrumentType.XLoad, this.InstrumentType.XMeasure, this.InstrumentType.XBarcode, this.InstrumentType.XMaximum) == true) {
          changed = true;
        }

        if (this.ControllerMotor.InitZDefaultPositions(this.InstrumentType.ZHome, this.InstrumentType.ZLoad, this.InstrumentType.ZMeasure, this.InstrumentType.ZBarcode, this.InstrumentType.ZStrip, this.InstrumentType.ZInject, this.InstrumentType.ZWait, this.InstrumentType.ZBottomMix, this.InstrumentType.ZMain, this.InstrumentType.ZMaximum)) {
          changed = true;
        }

        if (this.ControllerMotor.InitXDefaultPositionsOffsets(this.InstrumentType.XHomeOffset, this.InstrumentType.XLoadOffset, this.InstrumentType.XMeasureOffset, this.InstrumentType.XBarcodeOffset) == true) {
          changed = true;
        }

        if (this.ControllerMotor.InitZDefaultPositionsOffsets(this.InstrumentType.ZHomeOffset, this.InstrumentType.ZLoadOffset, this.InstrumentType.ZMeasureOffset, this.InstrumentType.ZBarcodeOffset, this.InstrumentType.ZStripOffset, this.InstrumentType.ZInjectOffset, this.InstrumentType.ZWaitOffset, this.InstrumentType.ZBottomMixOffset) == true) {
          changed = true;
        }

        if (this.ControllerMotor.InitAgitatorDefaultsForInstrument(this.InstrumentType.AgitatorDWell, this.InstrumentType.AgitatorSpeed, this.InstrumentType.AgitatorStrokeLength) == true) {
          changed = true;
        }


        // Injection defaults come from the instrument type, as the motor defaults do.
        if (this.ControllerInjection.InitDefaultsForInstrument(this.InstrumentType.InjectionTargetPressure,
                                                               this.InstrumentType.InjectionOpenTimeInMilliseconds,
                                                               this.InstrumentType.InjectionTimeoutInMilliseconds) == true) {
          changed = true;
        }
        // In factory-test mode, a non-empty configured default overrides the injection open time
        // once and clears the flag, so later connects skip this block.
        if (this.ConfigurationService.Get<bool>(ConfigurationSetting.FactoryTest) == true) {
          var DefInjectionOpenTime = this.ConfigurationService.GetDefault("InjectionOpenTimeInMilliseconds96");
          if (DefInjectionOpenTime.Length != 0) {
            // Convert.ToInt32 throws on a non-numeric value. This block is outside the try below,
            // so such an exception leaves Connect.
            this.ControllerInjection.InjectionDuration = Convert.ToInt32(DefInjectionOpenTime);
            this.ConfigurationService.Set(ConfigurationSetting.FactoryTest, "False", "");
            changed = true;
          }


        }
        // Homing order. If the door is open, X is homed first without homing Z beforehand, and the
        // Z-before-X setting is then restored. Next Z, then X, then a cartridge check at home,
        // then a final X home. Any HomeAxis failure throws into the catch.
        try {
          if (this.ControllerMonitoring.DoorStatus == true) {
            // Turns off homing Z before moving X for this one X home while the door is open; the
            // next line after the home restores it.
            this.ControllerMotor.HomZBeforeMovingX = false;
            if (this.ControllerMotor.HomeAxis(MotorAxis.X) == true)
              throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Home Failure", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CouldNotHomeTray);
            this.ControllerMotor.HomZBeforeMovingX = true;
          }

          if (this.ControllerMotor.HomeAxis(MotorAxis.Z) == true)
            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Home Failure", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CouldNotHomeTray);

          if (this.ControllerMotor.HomeAxis(MotorAxis.X) == true)
            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Home Failure", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CouldNotHomeTray);

          // Sets the tray position to Home so that the cartridge check below reads the sensors at
          // that position.
          this.ControllerMotor.XMotorPosition = MotorPosition.Home;

          // [Bug 28355] Cartridge detection signal is less reliable
          this.CartridgeDetected = this.DetectCartridge("O2", 0, 0, true, 5000, 120.0);

          // Homes X once more after the cartridge check.
          if (this.ControllerMotor.HomeAxis(MotorAxis.X) == true)
            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Home Failure", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CouldNotHomeTray);
        } catch (Exception) {
          // Motor error reporting.

          // An exception was caught.
          XFEMoveResultType result = this.GetMotorError();
          // Same error-to-request mapping as in AfterConnect. EndCurrentAction is not cleared here
          // first, so if it is already true, RequestDisplayError returns without prompting.
          ClientAttentionRequest request = ClientAttentionRequest.None;
          switch (result) {
            default:
              request = ClientAttentionRequest.MotorError;
              break;

            case XFEMoveResultType.XMotorError:
              request = ClientAttentionRequest.XMotorError;
              break;

            case XFEMoveResultType.ZMotorError:
              request = ClientAttentionRequest.ZMotorError;
              break;

            case XFEMoveResultType.TrayObstructed:
              request = ClientAttentionRequest.TrayObstructedError;
              break;

            case XFEMoveResultType.ZRequiredForXHoming:
              request = ClientAttentionRequest.ZRequiredForXHomingError;
              break;
          }

          this.RequestDisplayError("Homing Error", XFEMoveResult.XFEMoveResultDescription(result), request, LEDColor.Red);

          // Settings changed earlier in Connect are still saved when homing fails.
          if (changed == true) {
            this.ConfigurationService.SaveInstrumentConfigurationData();
          }


          // Reports the connection as down with an amber LED before returning false.
          doConnectionStatus(ConnectionDescriptor.Connection, false);
          this.StatusLEDOn(LEDColor.Amber);

          return false;
        }
        // Connect temperature. If tray heater is plugged in, enable reading of temperature
        if (this.ControllerTemperature.InitTemperatures() == true) {
          changed = true;
        }

        // Single save point for the successful path, covering every change flagged above including
        // temperature initialization.
        if (changed == true) {
          this.ConfigurationService.SaveInstrumentConfigurationData();
        }


        // Setup user temperature milestone range values.
        if (this._TemperatureMonitoringInfo == null) {
          // Created only once per controller instance, so after a reconnect the heater, drift and
          // target values set by RunTemperature or SetTemperatureMonitoringInfo are kept.
          this._TemperatureMonitoringInfo = new TemperatureMonitoringInfo(this.ConfigurationService.Get<bool>(ConfigurationSetting.HeaterOn), this.ConfigurationService.Get<bool>(ConfigurationSetting.TrayTargetTemperatureDriftOn), this.ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperatureDrift), this.ConfigurationService.Get<double>(ConfigurationSetting.TrayTargetTemperature));
        }


        return true;
      }

      // Reached only when base.Connect fails.
      doConnectionStatus(ConnectionDescriptor.Connection, false);
      this.StatusLEDOn(LEDColor.Amber);

      return false;
    }

    /// <summary>
    /// Lighter connection path. It creates only the monitoring and optics controllers, prepares
    /// acquisition LEDs and calibration storage, loads calibration and power settings, saves them
    /// if changed and reads channel offsets. Unlike Connect it does no homing, motor setup or
    /// barcode setup, clears Busy itself and reports the connection as up.
    /// </summary>
    public override bool ConnectBaseBoard(IInstrumentType Instrument)
    {
      if (base.ConnectBaseBoard(Instrument))
      {
        EventWaitHandle WaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);        

        // The monitoring controller must exist before the optics controller, which is built on it.
        // The three 112 arguments are the same ones InitInterfaces passes.
        this.ControllerMonitoring = new ControllerMonitoringXFe_96(this.ControllerCommunication, this.EventAggregator, 112, 112, 112);
        this.ControllerEO = new ControllerEOXFe_96(this.ControllerMonitoring, this.ConfigurationService);

        this.ControllerMonitoring.Busy = true; // Pause monitoring during this critical operation.

        this.PrepareAcqArrays();

        // Initialize calibration info
        List<string> AnalytesNames = new List<string>();
        AnalytesNames.AddRange(this.ControllerEO.GetAvailableAnalytes());
        // Same calibration layout as in Connect.
        this.Calibration = new CXFECalibration(AnalytesNames, 96, 12);

        bool Loaded = this.ConfigurationService.Get<bool>(ConfigurationSetting.ForceEEPROMUpdate);
        bool changed = false;

        // Initialize settings service
        if (this.LoadCalibrationSettings(forceEEPROMUpdate: Loaded)) {
          changed = true;
        }

        if (this.LoadPowerSettings(forceEEPROMUpdate: Loaded)) {
          changed = true;
        }

        this.ControllerEO.AllLEDOff();

        // This path saves straight away instead of collecting further changes.
        if (changed == true) {
          this.ConfigurationService.SaveInstrumentConfigurationData();
        }

        WaitHandle.Reset();
        WaitHandle.WaitOne(500);

        // Read offsets
        foreach (var AnalyteName in this.ControllerEO.GetAvailableAnalytes()) {
          BoardAddress current = this.ControllerEO.MapBoard(AnalyteName);

          // Iterate through all channels
          for (int i = 0; i < this.ControllerEO.NumChannelsPerAnalyte; i++) {
            int channel = this.ControllerEO.MapChannelOnBoard(AnalyteName, i);
            long offset = (int)this.ControllerEO.GetHighGainOffset(current, channel);
            this.Calibration.GetCalibrationData(AnalyteName).Offsets[i] = (int)offset;
          }
        }
        // Monitoring resumes once offsets are read; Connect leaves Busy set instead.
        this.ControllerMonitoring.Busy = false;
        doConnectionStatus(ConnectionDescriptor.Connection, true);
        return true;
      }
      doConnectionStatus(ConnectionDescriptor.Connection, false);
      return false;
    }

    /// <summary>
    /// Gives the fields shared by MonitorDoor, MonitorCover and the measure methods their starting
    /// values. Only the constructor calls it.
    /// </summary>
    private void InitDefaults() {
      this._lastDoorStatus = false;
      this._lastCoverStatus = false;
      this._LastMeasureIsValid = true;
    }

    /// <summary>
    /// Replaces every sub-controller. Monitoring is built first because each of the others takes it
    /// as a constructor argument; building them in another order would hand them the previous
    /// monitoring instance.
    /// </summary>
    public override void InitInterfaces() {
      this.ControllerMonitoring = new ControllerMonitoringXFe_96(this.ControllerCommunication, this.EventAggregator, 112, 112, 112);
      this.ControllerLCD = new ControllerLCDXFe_96(this.ControllerMonitoring);
      this.ControllerInjection = new ControllerInjectionXFe_96(this.ControllerMonitoring, this.ConfigurationService);
      // The barcode controller depends on whether the operating system is 32-bit or 64-bit; only
      // the 64-bit variant receives the plate service and the fixed string argument.
      if (!System.Environment.Is64BitOperatingSystem)
      {
        this.ControllerBarcode = new ControllerBarcodeXFe_96(this.ControllerMonitoring, this.ConfigurationService, this.EventAggregator);
      }
      else
      {
        this.ControllerBarcode = new ControllerBarcodeXFeWin10_96(this.ControllerMonitoring, this.ConfigurationService, this.EventAggregator, this.PlateService, "PL-3307-B100R");
      }
      this.ControllerMotor = new ControllerMotorXFe_96(this.ControllerMonitoring, this.ConfigurationService);
      this.ControllerTemperature = new ControllerTemperatureXFe_96(this.ControllerMonitoring, this.ConfigurationService, this.EventAggregator);
      this.ControllerLoader = new ControllerLoaderXFe_96(this.ControllerMonitoring, this.EventAggregator);
      this.ControllerEO = new ControllerEOXFe_96(this.ControllerMonitoring, this.ConfigurationService);

      // Communication recording follows the Firmware configuration setting, read through the
      // backing field.
      this.ControllerCommunication.RecordToFile = this._configurationService.Get<bool>(ConfigurationSetting.Firmware);
    }

    #endregion

    #region Performing Actions

    /// <summary>
    /// Loads a cartridge. Steps: home the tray, stop early if a cartridge is already detected,
    /// check the tray, optionally read barcodes, move in, lower the probes, engage the grippers,
    /// lift, verify detection, place the probes at measure height and optionally eject the tray.
    /// There is no return value: every exit sets LastLoadCartridgeResult and ends the action, with
    /// success only at the end.
    /// </summary>
    public override void LoadCartridge(bool EjectSupportPlate = true, bool ReadBarcode = true, bool HomeAtEnd = true, bool ReadCalibrationTargets = true, string BarcodeImage = "", bool FailOnBarcode = true) {
      TraceHelper.WriteInfo("LoadCartridge; Load Cartridge was called {0} {1} {2} {3}", EjectSupportPlate, ReadBarcode, HomeAtEnd, ReadCalibrationTargets);
      // Cleared at the start of every load.
      this.AskForBarcode = false;

      EventWaitHandle WaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

      // Without a connection, only the result is set; no action is started or ended.
      if (this.ControllerCommunication.Connected == false) {
        this.LastLoadCartridgeResult = XFELoadCartridgeResultType.NotConnected;
        return;
      }
      try {
        // Reset so that LastMoveResult reflects only moves made during this load.
        this.LastMoveResult = XFEMoveResultType.Success;

        // Provides the progress display started after the early-exit checks.
        ActionEngine actionEngine = new ActionEngine("LoadCartridge", this.ControllerMonitoring, this.ControllerLCD);

        MoveInfo MoveInfo;
        XFEMoveResultType MoveResult;

        MoveInfo = new MoveInfo(MotorAxis.X, MotorPosition.Home, false, false, false);

        MoveResult = this.PerformeMove(MoveInfo);
        this.LastMoveResult = MoveResult;

        if (MoveResult != XFEMoveResultType.Success) {
          // EndAction, the error prompt and the result are all set before returning when homing
          // fails.
          this.EndAction(false, 197);
          RequestDisplayError("Load Plate Failure", XFEMoveResult.XFEMoveResultDescription(MoveResult), ClientAttentionRequest.TrayFailedToHome, LEDColor.Red);
          this.LastLoadCartridgeResult = XFELoadCartridgeResultType.FailedToHomeTray;
          return;

        }

        //-------------------------------------------------------------
        // If there is a cartridge on the tray there is no need to make sure there's no other plates on top of it
        // Lay the plate then read the cartridge
        //-------------------------------------------------------------
        if (this.DetectCartridge("O2", 0, 0, true, 5000, 120.0)) {
          // A cartridge is already present at home, so it is marked as loaded and the load ends
          // with CartridgeAlreadyLoaded instead of stacking a second one.
          this.CartridgeWasLoaded = true;
          this.EndAction(false, 311);
          this.LastLoadCartridgeResult = XFELoadCartridgeResultType.CartridgeAlreadyLoaded;
          return;
        }

        (this.ControllerMonitoring as ControllerMonitoringXFe_96).GripperStatus = false;

        // The action starts only after the home and existing-cartridge checks have passed.
        this.StartAction("LoadCartridge");
        actionEngine.StartActionProgressMode("Load Cartridge", -1);

        // Any tray-content result other than Success is reported as FailedToHomeTray.
        XFEMoveResultType BSDR = this.CheckTrayContent(false);
        this.LastMoveResult = BSDR;
        if (BSDR != XFEMoveResultType.Success) {
          this.EndAction(false, 27);
          this.LastLoadCartridgeResult = XFELoadCartridgeResultType.FailedToHomeTray;
          return;
        }

        if (ReadBarcode == true) {
          // Reads the cartridge barcode, with calibration targets when requested, for the protocol
          // list in progress.
          XFELoadCartridgeResultType r = ReadCartridgeBarcode(ReadCalibrationTargets, this.RunningProtocolList);

          // If no cartridge barcode was captured and a non-empty image path was given, a snapshot
          // of the barcode area is saved to that path for later inspection.
          if (this.ControllerBarcode.CurrentCartridgeBarcode.Length == 0) {
            if (BarcodeImage.Length > 0) {
              this.ControllerBarcode.SnapBarcodeImage(BarcodeImage);
            }
          }
          // A missing barcode fails the load only when FailOnBarcode is set. With FailOnBarcode
          // false, NoBarcodeDetected falls through to the plate read, while
          // NoAnalyteLevelsDetected and any other non-success result still stop the load.
          if (r == XFELoadCartridgeResultType.NoBarcodeDetected & FailOnBarcode) {
            this.EndAction(false, 27);
            this.LastLoadCartridgeResult = r;
            return;

          }
          else
            if (r == XFELoadCartridgeResultType.NoAnalyteLevelsDetected) {
              // Missing analyte levels stop the load even when FailOnBarcode is false.
              this.EndAction(false, 276);
              this.LastLoadCartridgeResult = r;
              return;
            }
            else if (r != XFELoadCartridgeResultType.Success && r != XFELoadCartridgeResultType.NoBarcodeDetected) {
              // Every other non-success result ends the load and is reported as given.
              this.EndAction(false, 27);
              this.LastLoadCartridgeResult = r;
              return;
            }

          // The plate barcode is read only after the cartridge barcode was accepted.
          this.ReadPlateBarcode(true, false);
        }

        // The tray is moved in two steps, Zero and then Two. A true result from MonitorInstrument
        // after either step aborts the load as NotConnected.
        this.ControllerMotor.XMotorPosition = MotorPosition.Zero;
        if (this.MonitorInstrument(false)) {
          this.EndAction(false, 40);
          this.LastLoadCartridgeResult = XFELoadCartridgeResultType.NotConnected;
          return;
        }

        // Second step of the move into the instrument.
        this.ControllerMotor.XMotorPosition = MotorPosition.Two;

        if (this.MonitorInstrument(false)) {
          this.ControllerCommunication.PublishError("ControllerXFe_96.LoadCartridge; MonitorInstrument returned TRUE.");
          this.EndAction(false, 45);
          this.LastLoadCartridgeResult = XFELoadCartridgeResultType.NotConnected;
          return;
        }


        // Lay plate. This is a critical step that is needed to seperate a possible cartridge stuck in the bottom plate from the tray.
        // User-is acknowledgement would be needed if this step failed.
        if (this.CartridgeWasLoaded == true) {
          // When a cartridge was already marked as loaded, the probes are lowered first.
          this.ControllerMotor.ZMotorPosition = MotorPosition.Probes;
        }

        (this.ControllerMonitoring as ControllerMonitoringXFe_96).GripperStatus = false;
        // The grippers were just told to release; a sensor that still reads engaged fails the load
        // with GrippersDidNotRelease.
        if ((this.ControllerMonitoring as ControllerMonitoringXFe_96).GripperSensors == true) {
          this.ControllerCommunication.PublishError("ControllerXFe_96.LoadCartridge; The grippers did not release.");
          this.EndAction(false, 46);
          this.LastLoadCartridgeResult = XFELoadCartridgeResultType.GrippersDidNotRelease;
          return;

        }

        // Drop to strip - which is where probes will be at measure time.
        this.ControllerMotor.ZMotorPosition = MotorPosition.Probes;


        // Set before the grippers engage, so any exit from here on leaves the cartridge flagged as
        // loaded.
        this.CartridgeWasLoaded = true; // In case we abort after this point. No need to search for cartridge again.
        if (this.MonitorInstrument(false)) {
          this.ControllerCommunication.PublishError("ControllerXFe_96.LoadCartridge; MonitorInstrument returned TRUE.");
          this.EndAction(false, 47);
          this.LastLoadCartridgeResult = XFELoadCartridgeResultType.NotConnected;
          return;

        }
        (this.ControllerMonitoring as ControllerMonitoringXFe_96).GripperStatus = true;

        // Wait a little
        WaitHandle.Reset();
        // One second for the grippers to engage before the sensors are checked.
        WaitHandle.WaitOne(1000);


        // Ensure that grippers are engaged.
        if ((this.ControllerMonitoring as ControllerMonitoringXFe_96).GripperSensors == false) {
          // The sensors must read engaged after the wait, otherwise lifting would leave the
          // cartridge behind.
          this.ControllerCommunication.PublishError("ControllerXFe_96.LoadCartridge; The grippers did not engage.");
          this.EndAction(false, 48);
          this.LastLoadCartridgeResult = XFELoadCartridgeResultType.GrippersDidNotEngage;
          return;
        }

        // Wait a little
        WaitHandle.Reset();
        // One more second before Z lifts the cartridge.
        WaitHandle.WaitOne(1000);

        // Rise to home
        if (this.ControllerMotor.HomeAxis(MotorAxis.Z) == true) {
          // A true result from HomeAxis is a failure, reported as FailedToHomeTray.
          this.ControllerCommunication.PublishError("ControllerXFe_96.LoadCartridge; Home Z Error.");
          this.EndAction(false, 49);
          this.LastLoadCartridgeResult = XFELoadCartridgeResultType.FailedToHomeTray;
          return;
        }

        if (this.MonitorInstrument(false)) {
          this.ControllerCommunication.PublishError("ControllerXFe_96.LoadCartridge; MonitorInstrument returned TRUE.");
          this.EndAction(false, 40);
          this.LastLoadCartridgeResult = XFELoadCartridgeResultType.NotConnected;
          return;
        }

        // The tray goes home so that the cartridge check below reads at the same position Connect
        // uses.
        this.ControllerMotor.XMotorPosition = MotorPosition.Home;

        // [Bug 28355] Cartridge detection signal is less reliable
        this.CartridgeDetected = this.DetectCartridge("O2", 0, 0, false, 5000, 120.0);

        (this.ControllerMotor as ControllerMotorXFe_96).CartridgeLoaded = this.CartridgeDetected;

        this.ControllerMotor.XMotorPosition = MotorPosition.Zero;      // Here we are not even on tray yet
        // Moves the tray back in, first to Zero and then to Two, after the check at home.
        this.ControllerMotor.XMotorPosition = MotorPosition.Two;

        // Leaves the probes at measure height.
        this.ControllerMotor.ZMotorPosition = MotorPosition.Measure;

        this.CartridgeOnTray = false; // Until otherwise stated.
        if (this.UseCartridgeDetection == true && this.CartridgeDetected == false) {
          // Without detection, the load fails only when cartridge detection is enabled; with
          // UseCartridgeDetection false it continues.
          this.ControllerCommunication.PublishError("ControllerXFe_96.LoadCartridge; No Cartridge Detected.");
          this.EndAction(false, 50);
          this.LastLoadCartridgeResult = XFELoadCartridgeResultType.CartridgeNotDetected;
          return;
        }

        if (this.MonitorInstrument(false)) {
          this.ControllerCommunication.PublishError("ControllerXFe_96.LoadCartridge; MonitorInstrument returned TRUE.");
          this.EndAction(false, 51);
          this.LastLoadCartridgeResult = XFELoadCartridgeResultType.NotConnected;
          return;
        }


        // Optional eject to position One. An ended action or a failed move reports NotConnected.
        if (EjectSupportPlate == true) {
          // Eject plate
          MoveInfo MoveInfo2;
          XFEMoveResultType MoveResult2;
          MoveInfo2 = new MoveInfo(MotorAxis.X, MotorPosition.One, false, false, false);

          MoveResult2 = this.PerformeMove(MoveInfo2);

          // Either condition is enough to stop: the user ended the action, or the move did not
          // return Success.
          if ((this.EndCurrentAction == true) || (MoveResult2 != XFEMoveResultType.Success)) {
            this.EndAction(false, 64);   // Should be carefull in puting the plate on the X-Y mount!
            this.ControllerCommunication.PublishError("ControllerXFe_96.LoadCartridge; MonitorInstrument returned true.");
            this.LastLoadCartridgeResult = XFELoadCartridgeResultType.NotConnected;
            return;
          }
        }

        // A last monitoring failure at this point is reported as PlateIncorrectlyLoaded rather
        // than NotConnected.
        if (this.MonitorInstrument(false)) {
          this.ControllerCommunication.PublishError("ControllerXFe_96.LoadCartridge; MonitorInstrument returned TRUE.");
          this.EndAction(false, 52);
          this.LastLoadCartridgeResult = XFELoadCartridgeResultType.PlateIncorrectlyLoaded;
          return;
        }
      } catch (Exception Er) {
        // An exception anywhere in the sequence ends the action with failure and publishes the
        // message and inner exception.
        this.ControllerCommunication.PublishError("ControllerXFe_96.LoadCartridge; Exception Caught. Ending Assay  {0} {1}", Er.Message, Er.InnerException);

        this.EndAction(false, 53);

        Xfe.Instrument.Controller.Exceptions.XFEApplicationException applicationException = Er as Xfe.Instrument.Controller.Exceptions.XFEApplicationException;
        // Only a home-failure application exception maps to FailedToHomeTray; every other
        // exception becomes Aborted.
        if (applicationException != null && applicationException.XFEApplicationExceptionType == Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.CouldNotHomeTray)
          this.LastLoadCartridgeResult = XFELoadCartridgeResultType.FailedToHomeTray;
        else
          this.LastLoadCartridgeResult = XFELoadCartridgeResultType.Aborted;

        return;
      }

      // Reached only when no step returned early and nothing threw.
      this.EndAction(true);
      this.LastLoadCartridgeResult = XFELoadCartridgeResultType.Success;
    }


    /// <summary>
    /// Strips the cartridge. Steps: move the tray in, drive Z to Zero and then to the probe
    /// position, pulse the grippers and confirm they are released, hold the stripper while Z homes,
    /// release it, return the tray home and confirm that no cartridge remains. The tray is then
    /// optionally ejected. The result is returned and also stored in LastStripCartridgeResult;
    /// CallEndAction false leaves closing the action to the caller.
    /// </summary>
    public override XFEStripCartridgeResultType StripCartridge(bool EjectCartridge = true, bool CallEndAction = true)
    {
      TraceHelper.WriteInfo("StripCartridge; StripCartridge was called");

      // Not connected: the action is ended and NotConnected is returned without any motion.
      if (this.ControllerCommunication.Connected == false)
      {
        this.EndAction(false, 1);
        this.LastStripCartridgeResult = XFEStripCartridgeResultType.NotConnected;
        return XFEStripCartridgeResultType.NotConnected;
      }

      try
      {
        EventWaitHandle WaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        // Everything after this point runs inside the action, which ends through EndAction on each
        // exit.
        this.StartAction("StripCartridge");

        ActionEngine actionEngine = new ActionEngine("StripCartridge", this.ControllerMonitoring, this.ControllerLCD);
        actionEngine.StartActionProgressMode("Unload Cartridge", -1);
        // Moves the tray in to Two; monitoring failures on the way abort with Aborted.
        this.ControllerMotor.XMotorPosition = MotorPosition.Two;

        if (this.MonitorInstrument(false))
        {
          this.ControllerCommunication.PublishError("ControllerXFe_96.StripCartridge; MonitorInstrument returned true.");
          this.EndAction(false, 60);
          this.LastStripCartridgeResult = XFEStripCartridgeResultType.Aborted;
          return XFEStripCartridgeResultType.Aborted;
        }        

        // this should free N cartridges but can only do 1 now
        this.ControllerMotor.ZMotorPosition = MotorPosition.Zero;

        if (this.MonitorInstrument(false))
        {
          this.ControllerCommunication.PublishError("ControllerXFe_96.StripCartridge; MonitorInstrument returned true.");
          this.EndAction(false, 61);
          this.LastStripCartridgeResult = XFEStripCartridgeResultType.Aborted;
          return XFEStripCartridgeResultType.Aborted;
        }

        // Lowers the probes to the same probe position that LoadCartridge uses.
        this.ControllerMotor.ZMotorPosition = MotorPosition.Probes;

        if (this.MonitorInstrument(false))
        {
          this.ControllerCommunication.PublishError("ControllerXFe_96.StripCartridge; MonitorInstrument returned true.");
          this.EndAction(false, 61);
          this.LastStripCartridgeResult = XFEStripCartridgeResultType.Aborted;
          return XFEStripCartridgeResultType.Aborted;
        }

        (this.ControllerMonitoring as ControllerMonitoringXFe_96).GripperStatus = true;
        // Grippers engage for 100 ms and are then released.
        WaitHandle.Reset();
        WaitHandle.WaitOne(100);

        (this.ControllerMonitoring as ControllerMonitoringXFe_96).GripperStatus = false;

        WaitHandle.Reset();
        // One second after release before the gripper sensors are checked.
        WaitHandle.WaitOne(1000);

        // Ensure that grippers are released.
        if ((this.ControllerMonitoring as ControllerMonitoringXFe_96).GripperSensors == true)
        {
          // A gripper still reading engaged would hold the cartridge, so the strip stops with
          // MotorError.
          this.ControllerCommunication.PublishError("ControllerXFe_96.StripCartridge; Grippers did not release.");
          this.EndAction(false, 2);
          this.LastStripCartridgeResult = XFEStripCartridgeResultType.MotorError;
          return XFEStripCartridgeResultType.MotorError;
        }


        (this.ControllerMonitoring as ControllerMonitoringXFe_96).StripperStatus = true;

        WaitHandle.Reset();
        WaitHandle.WaitOne(1000);

        // Homes Z while the stripper is on. A true HomeAxis result is a failure and returns
        // ZHomeFailed, with the stripper still on.
        if (this.ControllerMotor.HomeAxis(MotorAxis.Z) == true)
        {
          this.ControllerCommunication.PublishError("ControllerXFe_96.StripCartridge; Home error.");
          this.EndAction(false, 3);
          this.LastStripCartridgeResult = XFEStripCartridgeResultType.ZHomeFailed;
          return XFEStripCartridgeResultType.ZHomeFailed;
        }

        (this.ControllerMonitoring as ControllerMonitoringXFe_96).StripperStatus = false;

        // The tray returns home so the check below reads at the detection position.
        this.ControllerMotor.XMotorPosition = MotorPosition.Home;

        if (this.MonitorInstrument(false))
        {
          this.ControllerCommunication.PublishError("ControllerXFe_96.StripCartridge; MonitorInstrument returned true.");
          this.EndAction(false, 3);
          this.LastStripCartridgeResult = XFEStripCartridgeResultType.Aborted;
          return XFEStripCartridgeResultType.Aborted;
        }

        // Detection is repeated after the strip, and the result is passed to the motor
        // controller's CartridgeLoaded.
        this.CartridgeDetected = this.DetectCartridge("O2", 0, 0, false, 5000, 120.0);

        (this.ControllerMotor as ControllerMotorXFe_96).CartridgeLoaded = this.CartridgeDetected;

        // A cartridge still detected means the strip did not separate it; the method fails with
        // CartridgeStillDetected.
        if (this.CartridgeDetected == true)
        {
          this.ControllerCommunication.PublishError("ControllerXFe_96.StripCartridge; a cartridge is still detected.");
          this.EndAction(false, 99);
          this.LastStripCartridgeResult = XFEStripCartridgeResultType.CartridgeStillDetected;
          return XFEStripCartridgeResultType.CartridgeStillDetected;
        }

        // After a successful strip, CartridgeOnTray is set true and the motor controller's current
        // cartridge offset is reset to 0.
        this.CartridgeOnTray = true;
        this.ControllerMotor.CurrentCartridgeOffset = 0;

        // With EjectCartridge false, the tray stays at home.
        if (EjectCartridge == true)
        {
          // this should move the tray out so no tips hit the cartridge anymore
          MoveInfo MoveInfo;
          XFEMoveResultType MoveResult;
          MoveInfo = new MoveInfo(MotorAxis.X, MotorPosition.One, false, false, false);

          // Same eject move to position One as in LoadCartridge; here an ended action or failed
          // move returns Aborted.
          MoveResult = this.PerformeMove(MoveInfo);

          if ((this.EndCurrentAction == true) || (MoveResult != XFEMoveResultType.Success))
          {
            this.EndAction(false, 64);   // Should be carefull in puting the plate on the X-Y mount!
            this.ControllerCommunication.PublishError("ControllerXFe_96.StripCartridge; MonitorInstrument returned true.");
            this.LastStripCartridgeResult = XFEStripCartridgeResultType.Aborted;
            return XFEStripCartridgeResultType.Aborted;
          }
        }
        
        if (this.MonitorInstrument(false))
        {
          this.EndAction(false, 64);   // Should be carefull in puting the plate on the X-Y mount!
          this.ControllerCommunication.PublishError("ControllerXFe_96.StripCartridge; MonitorInstrument returned true.");
          this.LastStripCartridgeResult = XFEStripCartridgeResultType.Aborted;
          return XFEStripCartridgeResultType.Aborted;
        }


      }
      catch (Exception Er)
      {
        this.ControllerCommunication.PublishError("ControllerXFe_96.StripCartridge; Exception Caught. Ending Assay  {0} {1}", Er.Message, Er.InnerException);

        this.EndAction(false, 4);

        // After an exception, the Z motor status decides the result: a missed hard stop becomes
        // MotorHardStopError, and everything else is RobotFailure.
        MotorStatus motorStatus = this.ControllerMotor.GetMotorStatus(MotorAxis.Z);
        XFEStripCartridgeResultType result = XFEStripCartridgeResultType.RobotFailure;
        if (motorStatus == MotorStatus.MotorErrorDid_Not_Find_Hard_Stop)
          result = XFEStripCartridgeResultType.MotorHardStopError;
        this.LastStripCartridgeResult = result;
        return result;
      }
      // With CallEndAction false, a successful strip leaves the action open for the caller to
      // close.
      if(CallEndAction)
        this.EndAction(true);
      this.LastStripCartridgeResult = XFEStripCartridgeResultType.Success;
      return XFEStripCartridgeResultType.Success;
    }

    /// <summary>
    /// Called with each temperature reading. It first forces the heater target and heater status
    /// back to the values in the temperature monitoring info, so hardware changes made elsewhere
    /// are undone. Then, only when monitoring is active and FireAlararm is true, a reading outside
    /// the allowed range publishes an attention request and adds an audit-log entry. It returns
    /// silently when there is no temperature controller or no connection.
    /// </summary>
    public override void MonitorTemperatureRange(double currentTemperature, bool FireAlararm = true)
    {
      // Before a temperature controller exists, the whole check is skipped.
      if (this.ControllerTemperature == null)
        return;

      if (this.ControllerCommunication.Connected == false)
        return;
      // The set-point is written only when it differs, which avoids a hardware write on every
      // reading.
      if (this.ControllerTemperature.CurrentTrayTargetTemperature != this._TemperatureMonitoringInfo.TemperatureTarget)
      {
        this.ControllerTemperature.TrayHeaterSetTemperature = this._TemperatureMonitoringInfo.TemperatureTarget;        
      }

      // The tray and environment heaters are both switched to the stored status together.
      if ((this.ControllerTemperature as ControllerTemperatureXFe_96).TrayHeaterStatus != this._TemperatureMonitoringInfo.HeaterStatus)
      {
        
        TraceHelper.WriteInfo("MonitorTemperatureRange; Changing heater status in MonitorTemperatureRange {0}", this._TemperatureMonitoringInfo.HeaterStatus.ToString());
        this.ControllerTemperature.TrayHeaterStatus = this._TemperatureMonitoringInfo.HeaterStatus;
        (this.ControllerTemperature as ControllerTemperatureXFe_96).EnvHeaterStatus = this._TemperatureMonitoringInfo.HeaterStatus;
        
      }

      // When monitoring is inactive, the heater values above are still applied but no alarm is
      // raised.
      if (this._TemperatureMonitoringInfo.Active == false)
        return;

      // See if current temperature is out of range
      if (this._TemperatureMonitoringInfo.CheckTemperature(currentTemperature) == TemperatureStatus.OutOfRange && FireAlararm == true)
      {
        // Published on the background attention event together with a fixed message; the event
        // carries no temperature value.
        ClientAttentionRequestedEventArgs e = null;
        e = new ClientAttentionRequestedEventArgs(ClientAttentionRequest.TemperatureOutOfRange, "Temperature is out of acceptable range.", false, false);
        this.EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(e);

        // The audit-log entry records the actual reading that was out of range.
        this.ControllerMonitoring.XFECommunication.AddEntryToAuditLog(AuditLogEntryType.InstrumentError, "Temperature: " + currentTemperature.ToString() + " is out of range.");
      }
    }

    /// <summary>
    /// Watches the door and prompts the user. It returns true only on a poll where the door state
    /// changed. Nothing is checked while monitoring is busy, a protocol is running, either motor is
    /// starting or the tray is at position One. Changes are found against _lastDoorStatus, and the
    /// prompt depends on the cover state last seen by MonitorCover.
    /// </summary>
    public override bool MonitorDoor()
    {
      // Under tests the door is never watched, and no change is reported.
      if (TestServiceProvider.RunningTests)
        return false;

      if (this.ControllerCommunication.Connected == false)
        throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (MonitorDoor)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.ExceptionInMethodMonitorDoor);

      bool EventRaised = false;
      bool openTrayStatus = false;

      // During busy periods or protocols the door is not read, so _lastDoorStatus stays as it was.
      // A change that happened meanwhile is found on the first poll after.
      if (this.ControllerMonitoring.Busy == false && this.RunningProtocol == false)
      {

        // When the motor controller has automatic closing enabled, the door-close request is
        // issued on each monitoring pass.
        if (this.ControllerMotor.AutomaticClosing == true)
        {
          this.ControllerMotor.AutomaticCloseDoor();
        }

        // The motor status is read separately for each axis; if either is starting, this poll is
        // skipped.
        if (this.ControllerMotor.GetMotorStatus(MotorAxis.X) != MotorStatus.MotorStarting &&
            this.ControllerMotor.GetMotorStatus(MotorAxis.Z) != MotorStatus.MotorStarting)
        {

          MotorPosition currentPosition = this.ControllerMotor.XMotorPosition;

          // At position One the door is not read, so a change made there is reported only after
          // the tray leaves One.
          if (currentPosition != MotorPosition.One)
          {
            openTrayStatus = this.ControllerMonitoring.DoorStatus;

            // Only a change is acted on. For example, two polls in a row with the door open
            // produce one prompt.
            if (_lastDoorStatus != openTrayStatus)
            {
              EventRaised = true;
              _lastDoorStatus = openTrayStatus;

              // Door just opened. A prompt is shown only when the tray position is known, and
              // whether the cover is open decides which prompt appears.
              if (openTrayStatus == true)
              {
                // With an unknown tray position the change is still recorded and returned, but no
                // prompt or LED change is made.
                if (currentPosition != MotorPosition.Unknown)
                {
                  if (this._lastCoverStatus == true)
                  {
                    this.doWaitForUserAction(string.Empty, false, ClientAttentionRequest.ClosedCover);
                    this.doWaitForUserAction("Please Close the door and the cover to prevent temperature loss.", false, ClientAttentionRequest.CloseCoverAndDoor);
                  }
                  else
                  {
                    // The current colour is saved so that closing the door can restore it; the LED
                    // then goes amber.
                    this._previousStatusLED = this.StatusLEDOn(LEDColor.Amber);
                    this.doWaitForUserAction("Please Close the door to prevent temperature loss.", false, ClientAttentionRequest.CloseDoor);
                  }
                }
              }
              else
              {
                {
                  // motor not at position
                  if (this._lastCoverStatus == true)
                  {
                    // Door closed while the cover is still open, so the user is asked to close the
                    // cover.
                    this.doWaitForUserAction(string.Empty, false, ClientAttentionRequest.CloseCoverAndCloseDoorRequired);
                    this.doWaitForUserAction("Please Close the cover to prevent temperature loss.", false, ClientAttentionRequest.CloseCover);
                  }
                  else
                  {
                    // Door and cover are both closed. The LED saved when the door opened is
                    // restored, and any earlier pending wait prompt is sent again.
                    this.doWaitForUserAction(string.Empty, false, ClientAttentionRequest.CloseCoverAndCloseDoorRequired2);

                    // close door and cover does not go here
                    this.StatusLEDOn(this._previousStatusLED);

                    // Sends again the user prompt that was pending before the door prompt replaced
                    // it.
                    this.doResendWaitForUserAction();
                  }
                }
              }

            }
          }
        }
      }
      // True only on a poll where a change was acted on.
      return EventRaised;
    }

    /// <summary>
    /// Watches the cover and prompts the user. Unlike MonitorDoor it returns the last known cover
    /// state, not whether it changed. The guards are the same, plus automatic closing must be off.
    /// Opening the cover stops the open-door timer. Closing it with the door closed restores the
    /// saved LED, sends again any pending prompt and restarts the timer if the door sensor reads
    /// open.
    /// </summary>
    public override bool MonitorCover()
    {
      if (TestServiceProvider.RunningTests)
        return false;

      if (this.ControllerCommunication.Connected == false)
        throw new Xfe.Instrument.Controller.Exceptions.XFEInstrumentControllerException("Lost communication (MonitorCover)", Xfe.Instrument.Controller.Enums.XFEInstrumentControllerExceptionType.ExceptionInMethodMonitorDoor);

      bool CoverIsOpen = false;

      // While any guard fails, the cover is not read and the last known state is returned.
      if (this.ControllerMonitoring.Busy == false &&
          this.ControllerMotor.AutomaticClosing == false &&
          this.RunningProtocol == false &&
          this.ControllerMotor.GetMotorStatus(MotorAxis.X) != MotorStatus.MotorStarting &&
          this.ControllerMotor.GetMotorStatus(MotorAxis.Z) != MotorStatus.MotorStarting)
      {
        // The cover sensor is available only on the 96-well monitoring type, hence the cast.
        CoverIsOpen = (this.ControllerMonitoring as ControllerMonitoringXFe_96).CoverStatus;

        // Acts only on a change; _lastCoverStatus is updated before the prompts are chosen.
        if (this._lastCoverStatus != CoverIsOpen)
        {
          this._lastCoverStatus = CoverIsOpen;

          MotorPosition currentPosition = this.ControllerMotor.XMotorPosition;

          if (CoverIsOpen == true)
          {

            // The open-door timer stops while the cover is open.
            this.ControllerMotor.EndOpenDoorTimer();

            // Cover opened while the door was already open: the prompt asks for both when the tray
            // position is known, and for the cover only when it is not.
            if (this._lastDoorStatus == true)
            {
              if (currentPosition != MotorPosition.Unknown)
              {
                // The first call clears the previous prompt state, and the second asks for both to
                // be closed.
                this.doWaitForUserAction(string.Empty, false, ClientAttentionRequest.CloseCoverAndCloseDoorRequired2);
                this.doWaitForUserAction("Please Close the cover and door to prevent temperature loss.", false, ClientAttentionRequest.CloseCoverAndDoor);
              }
              else
              {
                // With an unknown position, only the cover is asked for.
                this.doWaitForUserAction(string.Empty, false, ClientAttentionRequest.ClosedDoor);
                this.doWaitForUserAction("Please Close the cover to prevent temperature loss.", false, ClientAttentionRequest.CloseCover);
              }
            }
            else
            {
              // Cover opened with the door closed. The LED colour is saved for restoring and set
              // to amber.
              this._previousStatusLED = this.StatusLEDOn(LEDColor.Amber);
              this.doWaitForUserAction("Please Close the cover to prevent temperature loss.", false, ClientAttentionRequest.CloseCover);
            }
          }
          else
          {
            // Cover closed while the door is still open, so the user is asked for the door, or,
            // with an unknown position, to confirm that the tray may home.
            if (this._lastDoorStatus == true)
            {
              if (currentPosition != MotorPosition.Unknown)
              {
                this.doWaitForUserAction(string.Empty, false, ClientAttentionRequest.CloseCoverAndCloseDoorRequired);
                this.doWaitForUserAction("Please Close the door to prevent temperature loss.", false, ClientAttentionRequest.CloseDoor);
              }
              else
              {
                // The tray position is unknown, so the user must confirm before the tray can
                // safely home.
                this.doWaitForUserAction(string.Empty, false, ClientAttentionRequest.ClosedCover);
                this.doWaitForUserAction("Please click OK when it is safe to home the tray.", false, ClientAttentionRequest.ClickOKToHomeTray);
              }
            }
            else
            {
              // Both closed. The previous LED and any pending prompt are restored.
              this.doWaitForUserAction(string.Empty, false, ClientAttentionRequest.ClosedCover);
              this.StatusLEDOn(this._previousStatusLED);
              this.doResendWaitForUserAction();

              // A live door reading is used here, not _lastDoorStatus, so the timer restarts
              // whenever the sensor currently reads open.
              if (this.ControllerMonitoring.DoorStatus)
                this.ControllerMotor.StartOpenDoorTimer();
            }
          }
        }
      }
      // Returns the stored state, which is also the value on polls that were skipped.
      return this._lastCoverStatus;
    }

    /// <summary>
    /// Runs a plate measurement of 8 rows × 12 channels per analyte. Dark values are read once per
    /// analyte, and in calibration mode the LEDs come from the assay and reference gains are set.
    /// Each pass of the main loop then lights each row, waits the dwell time, reads reference and
    /// emission, stores one plate tick and publishes it. In calibration, each sensor's LED is
    /// nudged by a percentage step towards the target, and at the end the best tick per sensor is
    /// chosen. The method returns false on completion; exceptions are rethrown.
    /// </summary>
    public override bool Measure(MeasureInfo MeasureData)
    {
      try
      {
        ActionEngine actionEngine = new ActionEngine("Measure", this.ControllerMonitoring, this.ControllerLCD);

        EventWaitHandle WaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        TraceHelper.WriteInfo("Measure; MeasureMultiboard was called");

        // Start time for the elapsed-seconds count that drives long measurements and the
        // remaining-time display.
        DateTime measureStartTime = DateTime.Now;

        // One ADC read fills 12 values; each channel's value is taken from the column that the
        // analyte mapping gives.
        long[] Buffer = new long[12];


        // Sensor index = row × 12 + channel; for example row 2, channel 5 is sensor 29 of 0–95.
        int NumOfAcq = 8;
        int NumChannelsPerAcq = 12;
        // Equal to the row count, so loops over NumWells run over the 8 acquisition rows.
        int NumWells = NumOfAcq;
        int Acq;

        bool visibleMeasure = MeasureData.VisibleMeasure;

        List<string> InstrumentAnalyteList = new List<string>();
        // Analytes that map to no board are dropped without an error; later loops use only the
        // filtered list.
        foreach (string AnalyteName in MeasureData.AnalytesToMeasure)
        {
          if (this.ControllerEO.MapBoard(AnalyteName) != MIRONO.Client.Domain.BoardAddress.None)
          {
            InstrumentAnalyteList.Add(AnalyteName);
          }
        }

        // Holds the dark readings per analyte; every tick reuses them as its OFF values.
        CXFE_PlateTickData DataCollectionTick = new CXFE_PlateTickData(96, InstrumentAnalyteList);

        // Number of analytes that passed the filter.
        int NumAnalytes = InstrumentAnalyteList.Count;

        // Create Action instance
        if (MeasureData.Calibration == true)
          actionEngine.StartActionProgressMode("Calib. Meas.", NumAnalytes * (int)MeasureData.Duration);
        else if (MeasureData.Duration < 30)
          actionEngine.StartActionProgressMode("Measuring", NumAnalytes * (int)MeasureData.Duration);
        else
          actionEngine.StartActionProgressMode("Measuring", 0);

        //
        // Get Dark Data
        //
        BoardAddress BoardAddress;
        // Dark pass. For each analyte, the door and cover must be closed, then ambient and analyte
        // ADC reads are taken before any row is lit.
        foreach (string AnalyteName in InstrumentAnalyteList)
        {
          if (this.ControllerMonitoring.DoorStatus == true)
          {
            this.ControllerCommunication.PublishError("ControllerXFe_96.MeasureMultiBoard; Door was open");
            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Door is open.", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ExceptionInMethodMeasureMultiBoard);
          }

          if ((this.ControllerMonitoring as ControllerMonitoringXFe_96).CoverStatus == true)
          {
            this.ControllerCommunication.PublishError("ControllerXFe_96.MeasureMultiBoard; Cover was open");
            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Cover is open.", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ExceptionInMethodMeasureMultiBoard);
          }

          // Board for this analyte, used by all the ADC and LED calls in the pass.
          BoardAddress = this.ControllerEO.MapBoard(AnalyteName);

          TraceHelper.WriteDebug("Measure; Measure : " + AnalyteName);
          var DataCollectionTickAnalyte = new CXFENewTickData(AnalyteName, 96);
          DataCollectionTick.SetTickData(DataCollectionTickAnalyte);

          (this.ControllerEO as ControllerEOXFe_96).DoArgusADC(BoardAddress, ADCType.ADCAmbient);
          (this.ControllerEO as ControllerEOXFe_96).WaitWhileBoardBusy(BoardAddress);
          (this.ControllerEO as ControllerEOXFe_96).GetADC(BoardAddress, Buffer);

          // A single 12-value read fills all 8 rows. Each row takes the value at its mapped
          // column, so rows share readings wherever their mapping points to the same column.
          for (int x = 0; x < NumOfAcq; x++)
          {
            for (int y = 0; y < NumChannelsPerAcq; y++)
            {
              var Pos = this.ControllerEO.MapAnalyteOnBoard(AnalyteName, x, y);
              DataCollectionTick.GetTickData(AnalyteName).Reference_OFF[(x * NumChannelsPerAcq) + y] = (int)Buffer[(int)Pos.Column];
            }
          }


          (this.ControllerEO as ControllerEOXFe_96).DoArgusADC(BoardAddress, ADCType.ADCAnalyte);
          (this.ControllerEO as ControllerEOXFe_96).WaitWhileBoardBusy(BoardAddress);
          (this.ControllerEO as ControllerEOXFe_96).GetADC(BoardAddress, Buffer);

          // Same layout for the dark emission values.
          for (int x = 0; x < NumOfAcq; x++)
          {
            for (int y = 0; y < NumChannelsPerAcq; y++)
            {
              var Pos = this.ControllerEO.MapAnalyteOnBoard(AnalyteName, x, y);
              DataCollectionTick.GetTickData(AnalyteName).Emission_OFF[(x * NumChannelsPerAcq) + y] = (int)Buffer[(int)Pos.Column];
            }
          }


          //
          // In ® Uninformed mode, set gains based on assay gain values 
          //
          if (MeasureData.Calibration == false)
          {
            // In calibration mode each LED is set from the assay's per-row, per-channel LED
            // values, through the analyte mapping.
            for (Acq = 0; Acq < NumOfAcq; Acq++)
            {
              for (int Channel = 0; Channel < NumChannelsPerAcq; Channel++)
              {
                long LED = (this.CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[AnalyteName].LedValues[Acq][Channel];

                var Pos = this.ControllerEO.MapAnalyteOnBoard(AnalyteName, Acq, Channel);
                this.ControllerEO.SetLEDValue(BoardAddress, Pos.Row, Pos.Column, LED);
              }
            }
          }
        }

        // The counters drive how many ticks are taken in calibration and in short measurements.
        long calibrationCount = 0;
        long elapsedMeasureTime = 0;
        long measureCount = 0;
        bool WaitMeasureTime = true;
        // True for the first tick only; it is cleared after each AddTick, so only the first tick
        // is flagged and only the first delivered tick clears _LastMeasureIsValid.
        bool MoreData = true;

        // In ® Informed mode, set gains according assay gain values or available reference target values.
        //
        Dictionary<string, List<int>> AnalytesGainDictionary = new Dictionary<string, List<int>>();
        // For each channel, the gain is first set to the smallest of the assay's gains across the
        // 8 rows. The value written is remembered, so the row loop below only writes when a row
        // needs something different. For example, row gains 4, 4, 2, … start the channel at 2.
        if (MeasureData.Calibration == false)
        {
          foreach (string AnalyteName in InstrumentAnalyteList)
          {
            BoardAddress = this.ControllerEO.MapBoard(AnalyteName);
            List<int> CurrentChannelGains = new List<int>();
            AnalytesGainDictionary.Add(AnalyteName, CurrentChannelGains);
            for (int Channel = 0; Channel < this.ControllerEO.NumChannelsPerAnalyte; Channel++)
            {
              AnalytesGainDictionary[AnalyteName].Add(this.ControllerEO.GetReferenceGain(BoardAddress, this.ControllerEO.MapChannelOnBoard(AnalyteName, Channel)));

              List<int> ChannelGainValues = new List<int>();
              for (Acq = 0; Acq < NumWells; Acq++)
              {
                long gain = (this.CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[AnalyteName].GainValues[Acq][Channel];
                ChannelGainValues.Add((int)gain);
              }
              // Min works here because the list always holds NumWells (8) values.
              int minimumGain = ChannelGainValues.Min();
              if (minimumGain != AnalytesGainDictionary[AnalyteName][Channel])
              {
                // Reduce initial gain in instrument to initial calibration values.
                this.ControllerEO.SetReferenceGain(BoardAddress, this.ControllerEO.MapChannelOnBoard(AnalyteName, Channel), minimumGain, false);
                AnalytesGainDictionary[AnalyteName][Channel] = minimumGain;
              }

              if (this.CreateCalibrationDebugFile)
                TraceHelper.WriteInfo("Measure; Setting Gain For " + AnalyteName + " Channel " + Channel + " gain: " + AnalytesGainDictionary[AnalyteName][Channel]);
            }
          }
        }

        // Iterate and acquire fluorescence measurements until the number of ticks or the duration is reached.
        while (WaitMeasureTime)
        {
          // New plate tick for each pass, stamped with the tray and environment temperatures at
          // its start.
          CXFE_PlateTickData CalibrationPlateTick = new CXFE_PlateTickData(96, InstrumentAnalyteList);
          {
            CalibrationPlateTick.Temperature = this.ControllerTemperature.CurrentSampleTrayTemperature;
            CalibrationPlateTick.EnvTemperature = this.ControllerTemperature.CurrentEnvTemperature;
          }

          foreach (string AnalyteName in InstrumentAnalyteList)
          {
            // Target emission for this analyte's LED calibration, taken from the engine that
            // Connect creates.
            long CalibrationTarget = this.AutoLEDCalibrationEngine.GetLEDTarget(AnalyteName);

            var CalibrationTickAnalyte = new CXFENewTickData(AnalyteName, 96);
            CalibrationTickAnalyte.Temperature = CalibrationPlateTick.Temperature;
            CalibrationTickAnalyte.EnvTemperature = CalibrationPlateTick.EnvTemperature;

            TraceHelper.WriteDebug("Measure; Measure : " + AnalyteName + " Step 3");            
            CalibrationPlateTick.SetTickData(CalibrationTickAnalyte);
            // The dark values from the first pass become this tick's OFF values, so each tick
            // measures only the lit values.
            CalibrationPlateTick.GetTickData(AnalyteName).Reference_OFF = DataCollectionTick.GetTickData(AnalyteName).Reference_OFF;
            CalibrationPlateTick.GetTickData(AnalyteName).Emission_OFF = DataCollectionTick.GetTickData(AnalyteName).Emission_OFF;

            BoardAddress BoardAddress2;
            // A true result from MonitorInstrument aborts the measurement; the message is chosen
            // from MonitoringError, with "Unknown error" for any other value.
            if (this.MonitorInstrument(true))
            {
              this.ControllerCommunication.PublishError("ControllerXFe_96.MeasureMultiBoard; MonitorInstrument returned true");

              string exceptionString = "Unknown error";
              switch (this.MonitoringError)
              {
                case InstrumentError.CommunicationError: exceptionString = "Communication lost with instrument."; break;
                case InstrumentError.ScanCanceled: exceptionString = "Assay was canceled."; break;
                case InstrumentError.MotorError: exceptionString = "Motor error during measure."; break;
              }
              throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException(exceptionString, Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ExceptionInMethodMeasureMultiBoard);
            }
            // Board looked up again for the lit pass.
            BoardAddress2 = this.ControllerEO.MapBoard(AnalyteName);

            // Manage time.
            elapsedMeasureTime = (long)(DateTime.Now - measureStartTime).TotalSeconds;

            // Decide whether another tick follows this one.
            if (MeasureData.Calibration)
            {
              // The decision is made before the counter increments, so Duration ticks are taken,
              // with at least one. For example, Duration 3 continues at counts 0 and 1 and stops
              // after the tick at count 2. Each analyte re-evaluates this flag, so the last
              // analyte's result is the one used.
              if (calibrationCount < MeasureData.Duration - 1)
                WaitMeasureTime = true;
              else
                WaitMeasureTime = false;
            }
            else if (MeasureData.Duration < 30)
            {
              if (measureCount < MeasureData.Duration - 1)
                WaitMeasureTime = true;
              else
                WaitMeasureTime = false;
            }
            else
            {
              // Durations of 30 or more run until the elapsed seconds reach Duration, checked
              // during each analyte.
              if (elapsedMeasureTime < MeasureData.Duration)
                WaitMeasureTime = true;
              else
                WaitMeasureTime = false;
            }

            // Remaining time as an absolute value, formatted as zero-padded HH:MM:SS; for example
            // 3725 s shows 01:02:05, and an overrun of 10 s shows 00:00:10.
            long timeLeft = MeasureData.Duration - elapsedMeasureTime;
            if (timeLeft < 0)
              timeLeft *= -1;

            // Splits the seconds into hours, minutes and seconds with integer division.
            long totalHours = timeLeft / 3600;
            long totalMinutes = (timeLeft - (totalHours * 3600)) / 60;
            long totalSeconds = timeLeft - (totalHours * 3600) - (totalMinutes * 60);

            string hours, minutes, seconds;
            if (totalHours < 10)
              hours = "0" + totalHours.ToString() + ":";
            else
              hours = totalHours.ToString() + ":";

            if (totalMinutes < 10)
              minutes = "0" + totalMinutes.ToString() + ":";
            else
              minutes = totalMinutes.ToString() + ":";

            if (totalSeconds < 10)
              seconds = "0" + totalSeconds.ToString();
            else
              seconds = totalSeconds.ToString();

            // Built for each analyte, but shown only for durations over 30.
            string timeRemaining = hours + minutes + seconds;


            // Display remaining time
            if (MeasureData.Duration > 30)
            {
              // A Duration of exactly 30 uses the elapsed-time rule but shows no remaining time,
              // because this test is strictly greater than 30.
              actionEngine.SetActionProgress(timeRemaining, string.Empty);
            }
            else
            {
              actionEngine.SetActionProgress(string.Empty);
            }

            if (MeasureData.Calibration == true)
            {
              // In calibration mode, the tick records the LED values in effect before this pass,
              // for the final best-tick choice.
              CalibrationPlateTick.GetTickData(AnalyteName).LEDUsed.Clear();
              CalibrationPlateTick.GetTickData(AnalyteName).LEDUsed.AddRange(this.Calibration.GetCalibrationData(AnalyteName).LEDValues);
            }
            for (Acq = 0; Acq < NumWells; Acq++)
            {
              DateTime CalTime = DateTime.Now;
              // The plate tick's time is set only at O2 row 0; if O2 is not measured, this line
              // never sets it.
              if (Acq == 0 && AnalyteName == "O2")
                CalibrationPlateTick.CreationTime = CalTime;
              for (int i = 0; i < NumChannelsPerAcq; i++)
              {
                // Each of the row's 12 sensors gets the same timestamp.
                CalibrationPlateTick.GetTickData(AnalyteName).CreationTimes[(Acq * NumChannelsPerAcq) + i] = CalTime;
              }

              if (this.ControllerMonitoring.DoorStatus == true)
              {
                this.ControllerCommunication.PublishError("ControllerXFe_96.MeasureMultiBoard; Door was open");
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Door is open.", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ExceptionInMethodMeasureMultiBoard);
              }

              if ((this.ControllerMonitoring as ControllerMonitoringXFe_96).CoverStatus == true)
              {
                this.ControllerCommunication.PublishError("ControllerXFe_96.MeasureMultiBoard; Cover was open");
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Cover is open.", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ExceptionInMethodMeasureMultiBoard);
              }

              // Only set gains in informed mode when the gain needs to be changed.
              if (MeasureData.Calibration == false)
              {
                // In calibration mode, a channel's gain is written only when this row needs a
                // value different from the one last written.
                for (int Channel = 0; Channel < NumChannelsPerAcq; Channel++)
                {
                  int newGain = (this.CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[AnalyteName].GainValues[Acq][Channel];
                  if (newGain != AnalytesGainDictionary[AnalyteName][Channel])
                  {
                    this.ControllerEO.SetReferenceGain(BoardAddress2, this.ControllerEO.MapChannelOnBoard(AnalyteName, Acq, Channel), newGain, false);
                    AnalytesGainDictionary[AnalyteName][Channel] = newGain;
                  }
                }
              }

              // Set every LED on the row on
              this.SetAcqLEDStatus(AnalyteName, Acq, true);

              //Wait a configured amount of time before measurement
              WaitHandle.Reset();
              // Dwell time after the row is lit; the handle is never set, so the full dwell always
              // passes.
              WaitHandle.WaitOne(MeasureData.DwellTime);

              // Read ON references

              (this.ControllerEO as ControllerEOXFe_96).DoArgusADC(BoardAddress2, ADCType.ADCAmbient);
              (this.ControllerEO as ControllerEOXFe_96).WaitWhileBoardBusy(BoardAddress2);
              (this.ControllerEO as ControllerEOXFe_96).GetADC(BoardAddress2, Buffer);
              // Lit reference values for this row only, indexed row × 12 + channel.
              for (int i = 0; i < NumChannelsPerAcq; i++)
                CalibrationPlateTick.GetTickData(AnalyteName).Reference_ON[(Acq * NumChannelsPerAcq) + i] = (int)Buffer[this.ControllerEO.MapAnalyteOnBoard(AnalyteName, Acq, i).Column];


              // Read ON measurements
              (this.ControllerEO as ControllerEOXFe_96).DoArgusADC(BoardAddress2, ADCType.ADCAnalyte);
              (this.ControllerEO as ControllerEOXFe_96).WaitWhileBoardBusy(BoardAddress2);
              (this.ControllerEO as ControllerEOXFe_96).GetADC(BoardAddress2, Buffer);

              // Raw buffer dump, written to the trace only when the calibration debug file is on
              // during calibration.
              string data = "DATA : ";
              for (int i = 0; i < 12; i++)
                data = data + " " + Buffer[i].ToString();

              if (this.CreateCalibrationDebugFile && MeasureData.Calibration)
                TraceHelper.WriteInfo("Measure; Fine Autoled " + data);


              // Add analyte row to acquired data
              for (int i = 0; i < NumChannelsPerAcq; i++)
              {
                var Pos = this.ControllerEO.MapAnalyteOnBoard(AnalyteName, Acq, i);
                // Lit emission for this row at the mapped column.
                CalibrationPlateTick.GetTickData(AnalyteName).Emission_ON[(Acq * NumChannelsPerAcq) + i] = (int)Buffer[(int)Pos.Column];
                TraceHelper.WriteDebug("Measure; mdddebug col = " + i.ToString() + " mappos = " + Pos.Column + " databuffer = " + Buffer[(int)Pos.Column]);
                if (!MeasureData.Calibration)
                {
                  double Cemi = CalibrationPlateTick.GetTickData(AnalyteName).Emission_ON[(Acq * NumChannelsPerAcq) + i];
                  double Cemo = CalibrationPlateTick.GetTickData(AnalyteName).Emission_OFF[(Acq * NumChannelsPerAcq) + i];
                  double Cref = CalibrationPlateTick.GetTickData(AnalyteName).ReferenceDelta((Acq * NumChannelsPerAcq) + i);

                  // Corrected emission = (lit − dark emission) × initial reference delta ÷ current
                  // reference delta, applied only after calibration and with a non-zero reference.
                  // For example, (12000 − 2000) × 5000/4000 = 12500. Otherwise the plain
                  // difference is stored.
                  if (this.Calibration.GetCalibrationDone(AnalyteName) && Cref != 0)
                  {
                    double iRef = (this.CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[AnalyteName].IntialReferenceDeltaValues[Acq][i];
                    CalibrationPlateTick.GetTickData(AnalyteName).CorrectedEmission[(Acq * NumChannelsPerAcq) + i] = (Cemi - Cemo) * ((iRef) / (Cref));
                  }
                  else
                  {
                    CalibrationPlateTick.GetTickData(AnalyteName).CorrectedEmission[(Acq * NumChannelsPerAcq) + i] = Cemi - Cemo;
                  }
                }

              }

              // Only process information if this is a plate that is calibrating.
              if (MeasureData.Calibration == true)
              {

                // For each sensor in the measured acquisition row
                for (int i = 0; i < NumChannelsPerAcq; i++)
                {
                  // Index into the per-sensor calibration arrays and the tick arrays.
                  int sensorOffset = (Acq * NumChannelsPerAcq) + i;

                  // Don't calibrate sensors that are already marked invalid
                  if (this.Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[sensorOffset] != CalibrationQuality.Invalid)
                  {
                    // Stored LED value from the previous adjustment; the new step is computed from
                    // it.
                    long currentLED = this.Calibration.GetCalibrationData(AnalyteName).LEDValues[sensorOffset];
                    // Board LED read at the mirrored row and column; it is used only in the debug
                    // trace below.
                    long cLED = this.ControllerEO.GetLEDValue(BoardAddress2, 7 - Acq, 11 - i);

                    // Get the current measured emission value.
                    long Cemi = CalibrationPlateTick.GetTickData(AnalyteName).EmissionDelta(sensorOffset);

                    // Reports the search point, with type −1 and one step, for this sensor.
                    this.doCalibrationLEDSearch(AnalyteName, sensorOffset, currentLED, Cemi, CalibrationPlateTick.GetTickData(AnalyteName).Reference_ON[sensorOffset], -1, 1);

                    this.Calibration.GetCalibrationData(AnalyteName).Emissions[sensorOffset] = (int)Cemi;

                    // Find distance from target.
                    long CemiDelta = Cemi - CalibrationTarget;
                    long Crefd = CalibrationPlateTick.GetTickData(AnalyteName).ReferenceDelta(sensorOffset);

                    this.Calibration.GetCalibrationData(AnalyteName).InitialReferenceDeltas[sensorOffset] = (int)Crefd;

                    if (Acq == 0 && i == 0)
                    {
                      TraceHelper.WriteDebug("Measure; col = " + i.ToString() + " " + currentLED.ToString() + " " + cLED.ToString() + " " + Cemi.ToString() + " " + CemiDelta.ToString() + " " + Crefd.ToString());
                    }

                    // Distance from the target as a percentage; for example target 20000 and
                    // emission 18000 give 10%.
                    double prct = Math.Abs(((double)CemiDelta / (double)CalibrationTarget) * 100.0);

                    // LED used for this sensor in the previous tick, if any.
                    int numTicks = (int)this.CurrentData.NumTicks;
                    // LED recorded for this sensor in the last tick already stored in CurrentData,
                    // or 0 when no tick exists.
                    long previousLED = 0;
                    IXFE_NewTickData previousTick = null;
                    if (numTicks > 0)
                    {
                      previousTick = this.CurrentData.RawData[numTicks - 1].GetTickData(AnalyteName);
                      previousLED = previousTick.LEDUsed[sensorOffset];
                    }

                    // With manual calibration, the measured values are still recorded but the LEDs
                    // are left alone.
                    if (!MeasureData.ManualCalibration)
                    {
                      long newLedValue = currentLED;
                      long previousDelta = 0;
                      // The previous distance is taken against the controller's LED target for the
                      // analyte.
                      if (numTicks > 0)
                      {
                        previousDelta = previousTick.EmissionDelta(sensorOffset) - this.GetLEDTarget(AnalyteName);
                      }

                      // Emission jumped to the opposite side of the target by the same amount: halve the step.
                      if (previousDelta == -1 * CemiDelta)
                      {
                        // Overshoot by the same amount on the other side of the target: the
                        // percentage is halved, so the next step is half as large.
                        prct /= 2;
                      }

                      // The step is percentage × 10 LED units, down when above target and up when
                      // below. For example, 10% below target moves LED 1500 to 1600; halved, it
                      // moves to 1550.
                      if (CemiDelta > 0)
                      {
                        newLedValue -= (long)(prct * 10);
                      }
                      else if (CemiDelta < 0)
                      {
                        newLedValue += (long)(prct * 10);
                      }

                      // An unchanged value, which also happens when the emission is exactly on
                      // target, is pushed up by one so that each pass tries a new LED.
                      if (newLedValue == this.Calibration.GetCalibrationData(AnalyteName).LEDValues[sensorOffset])
                      {
                        newLedValue++;
                      }

                      // At or above the maximum LED, the larger of the current and previous LED is
                      // used; with no earlier tick, the stored value is kept.
                      if (newLedValue >= this.CalibrationConfig.MaximumLED)
                      {
                        if (numTicks >= 1)
                          newLedValue = Math.Max(currentLED, previousLED);
                        else
                          newLedValue = this.Calibration.GetCalibrationData(AnalyteName).LEDValues[sensorOffset];
                      }

                      // Below zero, the smaller of the current and previous LED is used; with no
                      // earlier tick, the stored value is kept.
                      if (newLedValue < 0)
                      {
                        if (numTicks >= 1)
                          newLedValue = Math.Min(currentLED, previousLED);
                        else
                          newLedValue = this.Calibration.GetCalibrationData(AnalyteName).LEDValues[sensorOffset];
                      }

                      // The stored value is updated before the hardware write, so the next pass
                      // steps from it.
                      this.Calibration.GetCalibrationData(AnalyteName).LEDValues[sensorOffset] = (int)newLedValue;

                      var Pos = this.ControllerEO.MapAnalyteOnBoard(AnalyteName, Acq, i);
                      // The new value is written at the position from the analyte mapping, not the
                      // mirrored one read above.
                      this.ControllerEO.SetLEDValue(BoardAddress2, Pos.Row, Pos.Column, newLedValue);

                      if (this.CreateCalibrationDebugFile && MeasureData.Calibration)
                      {
                        TraceHelper.WriteInfo("Measure; Fine Autoled " + AnalyteName + " " + Cemi.ToString() + " " + CemiDelta.ToString() + " " + currentLED.ToString() + " " + newLedValue.ToString());
                        TraceHelper.WriteInfo("Measure; Fine Auto " + AnalyteName + " " + DataCollectionTick.GetTickData(AnalyteName).Emission_OFF[sensorOffset] + " " + DataCollectionTick.GetTickData(AnalyteName).Emission_ON[sensorOffset]);
                      }

                      // Reports the sensor's new LED, emission and quality with the "Fine in
                      // Measure" source.
                      this.doCalibrationFoundLED(AnalyteName, sensorOffset, this.Calibration.GetCalibrationData(AnalyteName).LEDValues[sensorOffset],
                        this.Calibration.GetCalibrationData(AnalyteName).Emissions[sensorOffset],
                        this.Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[sensorOffset], "Fine in Measure");
                    }
                  }
                }
              }
            }

            // Turn off the last row.
            this.SetAcqLEDStatus(AnalyteName, NumWells - 1, false);
            TraceHelper.WriteDebug("Measure; Measure Completed : " + AnalyteName);
          }

          // Counts the ticks taken, for the stop rules at the top of the next pass.
          if (MeasureData.Calibration)
          {
            calibrationCount++;
          }
          else
          {
            measureCount++;
          }

          // Appends the tick; MoreData marks the first tick of this measurement.
          this.CurrentData.AddTick(CalibrationPlateTick, MoreData);

          // Measurement ticks are delivered with their data; calibration ticks are signalled
          // without data.
          if (!MeasureData.Calibration)
          {
            this.doControllerNewTick(CalibrationPlateTick, MoreData, false, visibleMeasure);

            if (MoreData)
              this._LastMeasureIsValid = false;

          }
          else
          {
            this.doControllerNewTick(null, false, true, visibleMeasure);
          }

          // From here on, no tick is flagged as the first.
          MoreData = false;
        }



        // Assay is completed, do final validation of calibration data
        if (MeasureData.Calibration == true)
        {
          // Final calibration. For each valid sensor, every tick in CurrentData is scanned and the
          // one whose emission is closest to the target is kept; its LED, emission and reference
          // delta are restored. The sensor is marked invalid when that distance is above
          // FinalValidityPercentage. Ties keep the earlier tick because the comparison is strict.
          foreach (string AnalyteName in InstrumentAnalyteList)
          {
            long CalibrationTarget = this.AutoLEDCalibrationEngine.GetLEDTarget(AnalyteName);

            TraceHelper.WriteDebug("Measure; Measure Calibration Completion : " + AnalyteName);
            BoardAddress BoardAddress2;
            BoardAddress2 = this.ControllerEO.MapBoard(AnalyteName);

            for (Acq = 0; Acq < NumOfAcq; Acq++)
            {
              for (int i = 0; i < NumChannelsPerAcq; i++)
              {
                int sensorOffset = (Acq * NumChannelsPerAcq) + i;
                if (this.Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[sensorOffset] != CalibrationQuality.Invalid)
                {
                  // Sentinel larger than any expected distance, so the first tick always becomes
                  // the first candidate.
                  double ClosestLEDOffBy = 10000000.0;
                  int ClosestLEDOffCount = 0;
                  // Scans every tick held in CurrentData, not only the ticks taken in this call.
                  for (int w = 0; w < this.CurrentData.NumTicks; w++)
                  {
                    var rtick = this.CurrentData.RawData[w].GetTickData(AnalyteName);
                    if (Math.Abs(rtick.EmissionDelta(sensorOffset) - CalibrationTarget) < ClosestLEDOffBy)
                    {
                      ClosestLEDOffBy = Math.Abs(rtick.EmissionDelta(sensorOffset) - CalibrationTarget);
                      ClosestLEDOffCount = w;
                    }
                    if (this.CreateCalibrationDebugFile)
                    {
                      TraceHelper.WriteInfo("Measure; Fine Autoled FinalMeasure " + AnalyteName + " (" + Acq + ";" + i + ") " + w + " " + Math.Abs(rtick.EmissionDelta(sensorOffset) - this.GetLEDTarget(AnalyteName)) + " " + this.CurrentData.RawData[ClosestLEDOffCount].GetTickData(AnalyteName).LEDUsed[sensorOffset]);
                    }
                  }

                  // The chosen tick's LED, emission and reference delta become the calibration
                  // result.
                  this.Calibration.GetCalibrationData(AnalyteName).LEDValues[sensorOffset] = this.CurrentData.RawData[ClosestLEDOffCount].GetTickData(AnalyteName).LEDUsed[sensorOffset];
                  this.Calibration.GetCalibrationData(AnalyteName).Emissions[sensorOffset] = this.CurrentData.RawData[ClosestLEDOffCount].GetTickData(AnalyteName).EmissionDelta(sensorOffset);
                  this.Calibration.GetCalibrationData(AnalyteName).InitialReferenceDeltas[sensorOffset] = this.CurrentData.RawData[ClosestLEDOffCount].GetTickData(AnalyteName).ReferenceDelta(sensorOffset);


                  // For example, a closest distance of 800 from a target of 20000 is 4%, which is
                  // checked against FinalValidityPercentage.
                  double prct = Math.Abs((ClosestLEDOffBy / CalibrationTarget) * 100.0);
                  if (Math.Abs(prct) > this.CalibrationConfig.FinalValidityPercentage)
                  {
                    this.Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[sensorOffset] = CalibrationQuality.Invalid;
                  }

                  // The final LED is written to the board for every sensor that was still valid
                  // before this check.
                  var Pos = this.ControllerEO.MapAnalyteOnBoard(AnalyteName, Acq, i);
                  this.ControllerEO.SetLEDValue(BoardAddress2, Pos.Row, Pos.Column, this.Calibration.GetCalibrationData(AnalyteName).LEDValues[sensorOffset]);

                  if (Acq == 0 && i == 0)
                  {
                    TraceHelper.WriteDebug("Measure; Setting " + this.Calibration.GetCalibrationData(AnalyteName).LEDValues[sensorOffset] + " " + this.Calibration.GetCalibrationData(AnalyteName).Emissions[sensorOffset] + " " + this.Calibration.GetCalibrationData(AnalyteName).InitialReferenceDeltas[sensorOffset]);
                  }

                  if (this.CreateCalibrationDebugFile)
                  {
                    TraceHelper.WriteInfo("Measure; FINE CALIBRATION; LED FOUND Channel : " + AnalyteName + " LED = " + sensorOffset + " LED= " + this.Calibration.GetCalibrationData(AnalyteName).LEDValues[sensorOffset] + " Emission = " + this.Calibration.GetCalibrationData(AnalyteName).Emissions[sensorOffset] + " Q = " + this.Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[sensorOffset] + " PRCT: " + prct + " threshold: " + this.CalibrationConfig.ValidityPercentage);
                  }

                  this.doCalibrationFoundLED(AnalyteName, sensorOffset, this.Calibration.GetCalibrationData(AnalyteName).LEDValues[sensorOffset],
                    this.Calibration.GetCalibrationData(AnalyteName).Emissions[sensorOffset], this.Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[sensorOffset], "Fine in Measure");
                }
              }
            }

            // Set for the analyte even when some sensors ended up invalid.
            this.Calibration.GetCalibrationData(AnalyteName).LEDCalibrationDone = true;

            TraceHelper.WriteDebug("Measure; Calibration Completion END: " + AnalyteName);
          }
        }



        TraceHelper.WriteInfo("Measure; Completed");

        this.EndAction(true);
      }
      catch (Exception Ex)
      {
        // On any exception the error is published and handled, the action ends with failure and
        // the exception is rethrown.
        this.ControllerCommunication.PublishError("ControllerXFe_96.MeasureMultiBoard; Exception Caught. Ending Assay  {0} {1}", Ex.Message, Ex.InnerException);
        ExceptionHelper.HandleException(Ex);
        this.EndAction(false, 41);

        // The caller receives the original exception after the action has ended.
        throw Ex;
      }
      // The only return statement; failures leave through the rethrow instead.
      return false;
    }

    /// <summary>
    /// Same acquisition as Measure, with a different calibration and stop rule. In calibration,
    /// each tick reads the LEDs back from the board and records (LED, emission) samples per sensor.
    /// It then picks the next LED from a stored slope, a linear fit, halving after saturation, or a
    /// ±20 nudge. Ticks continue until every sensor is finished or Duration ticks are reached. The
    /// final quality of each sensor comes from the last tick only.
    /// </summary>
    public override bool Measure2(MeasureInfo MeasureData)
    {
      // First pass through the acquisition loop.
      bool firstPass = true;

      // Flags to indicate a specific well has reached it's target.
      Dictionary<string, List<bool>> wellFinished = null;
      // Per-sensor code for how the last LED was chosen: −1 at start, −2 stored slope, −3 linear
      // fit, −4 halving after saturation, −5 ±20 nudge. It is passed to doCalibrationLEDSearch.
      Dictionary<string, List<int>> refineCalibrationType = null;
      // True when the sensor's latest emission was above 64000; such readings are not added to the
      // fit samples.
      Dictionary<string, List<bool>> cannotCalibrate = null;

      // Last LED value that did not saturate, and lowest LED value that saturated.
      Dictionary<string, List<long>> wellLedMinimum = null;
      // Lowest LED at which the sensor saturated, starting at MaximumLED + 10. A new LED at or
      // above it marks the sensor invalid.
      Dictionary<string, List<long>> wellLedMaximum = null;

      // Storage for linear regression.
      Dictionary<string, List<List<long>>> wellsEvaluated = null;
      // Per-sensor LED values and matching emissions gathered for the linear fit.
      Dictionary<string, List<List<long>>> xPoints = null;
      Dictionary<string, List<List<int>>> yPoints = null;

      bool visibleMeasure = MeasureData.VisibleMeasure;

      // These structures exist only in calibration mode, and every use below is behind a
      // calibration check.
      if (MeasureData.Calibration)
      {
        wellFinished = new Dictionary<string, List<bool>>();
        refineCalibrationType = new Dictionary<string, List<int>>();
        cannotCalibrate = new Dictionary<string, List<bool>>();
        xPoints = new Dictionary<string, List<List<long>>>();
        wellsEvaluated = new Dictionary<string, List<List<long>>>();
        wellLedMinimum = new Dictionary<string, List<long>>();
        yPoints = new Dictionary<string, List<List<int>>>();
        wellLedMaximum = new Dictionary<string, List<long>>();
      }

      try
      {
        ActionEngine actionEngine = new ActionEngine("Measure", this.ControllerMonitoring, this.ControllerLCD);
        
        EventWaitHandle WaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        TraceHelper.WriteInfo("Measure2; MeasureMultiboard was called");

        DateTime measureStartTime = DateTime.Now;

        long[] Buffer = new long[12];


        int NumOfAcq = 8;
        int NumChannelsPerAcq = 12;
        int NumWells = NumOfAcq;
        int Acq;

        // Same board filter as in Measure.
        List<string> InstrumentAnalyteList = new List<string>();
        foreach (string AnalyteName in MeasureData.AnalytesToMeasure)
        {
          if (this.ControllerEO.MapBoard(AnalyteName) != MIRONO.Client.Domain.BoardAddress.None)
          {
            InstrumentAnalyteList.Add(AnalyteName);
          }
        }

        CXFE_PlateTickData DataCollectionTick = new CXFE_PlateTickData(96, InstrumentAnalyteList);

        int NumAnalytes = InstrumentAnalyteList.Count;

        // Create Action instance
        if (MeasureData.Calibration == true)
          actionEngine.StartActionProgressMode("Calib. Meas.", NumAnalytes * (int)MeasureData.Duration);
        else if (MeasureData.Duration < 30)
          actionEngine.StartActionProgressMode("Measuring", NumAnalytes * (int)MeasureData.Duration);
        else
          actionEngine.StartActionProgressMode("Measuring", 0);

        // 
        // Get Dark Data
        //
        BoardAddress BoardAddress;
        foreach (string AnalyteName in InstrumentAnalyteList)
        {
          if (this.ControllerMonitoring.DoorStatus == true)
          {
            this.ControllerCommunication.PublishError("ControllerXFe_96.MeasureMultiBoard; Door was open");
            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Door is open.", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ExceptionInMethodMeasureMultiBoard);
          }

          if ((this.ControllerMonitoring as ControllerMonitoringXFe_96).CoverStatus == true)
          {
            this.ControllerCommunication.PublishError("ControllerXFe_96.MeasureMultiBoard; Cover was open");
            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Cover is open.", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ExceptionInMethodMeasureMultiBoard);
          }

          // Per-analyte calibration state is set up during the dark pass, so it exists before the
          // first lit tick.
          if (MeasureData.Calibration)
          {
            List<bool> finished = new List<bool>();
            List<int> refineTypes = new List<int>();
            List<bool> cannot = new List<bool>();
            List<long> ledMinimum = new List<long>();
            List<long> ledMaximum = new List<long>();
            // One entry per well reported by the optics controller, indexed like sensorOffset.
            for (int well = 0; well < this.ControllerEO.NumWellsPerAnalyte; well++)
            {
              finished.Add(false);
              refineTypes.Add(-1);
              cannot.Add(false);
              // Starts at 350, the same floor below which a computed LED is treated as out of
              // range.
              ledMinimum.Add(350);
              // Starts above the maximum, so no sensor counts as saturated until one actually
              // saturates.
              ledMaximum.Add(this.CalibrationConfig.MaximumLED + 10);
            }
            wellLedMaximum.Add(AnalyteName, ledMaximum);
            wellFinished.Add(AnalyteName, finished);
            refineCalibrationType.Add(AnalyteName, refineTypes);
            cannotCalibrate.Add(AnalyteName, cannot);
            wellLedMinimum.Add(AnalyteName, ledMinimum);
            wellsEvaluated.Add(AnalyteName, new List<List<long>>());
            xPoints.Add(AnalyteName, new List<List<long>>());
            yPoints.Add(AnalyteName, new List<List<int>>());
            for (int well = 0; well < this.ControllerEO.NumWellsPerAnalyte; well++)
            {
              wellsEvaluated[AnalyteName].Add(new List<long>());
              xPoints[AnalyteName].Add(new List<long>());
              yPoints[AnalyteName].Add(new List<int>());
            }
          }

          BoardAddress = this.ControllerEO.MapBoard(AnalyteName);

          TraceHelper.WriteDebug("Measure2; Measure : " + AnalyteName);
          var DataCollectionTickAnalyte = new CXFENewTickData(AnalyteName, 96);

          DataCollectionTick.SetTickData(DataCollectionTickAnalyte);

          (this.ControllerEO as ControllerEOXFe_96).DoArgusADC(BoardAddress, ADCType.ADCAmbient);
          (this.ControllerEO as ControllerEOXFe_96).WaitWhileBoardBusy(BoardAddress);
          (this.ControllerEO as ControllerEOXFe_96).GetADC(BoardAddress, Buffer);

          for (int x = 0; x < NumOfAcq; x++)
          {
            for (int y = 0; y < NumChannelsPerAcq; y++)
            {
              var Pos = this.ControllerEO.MapAnalyteOnBoard(AnalyteName, x, y);
              DataCollectionTick.GetTickData(AnalyteName).Reference_OFF[(x * NumChannelsPerAcq) + y] = (int)Buffer[(int)Pos.Column];
            }
          }


          (this.ControllerEO as ControllerEOXFe_96).DoArgusADC(BoardAddress, ADCType.ADCAnalyte);
          (this.ControllerEO as ControllerEOXFe_96).WaitWhileBoardBusy(BoardAddress);
          (this.ControllerEO as ControllerEOXFe_96).GetADC(BoardAddress, Buffer);

          for (int x = 0; x < NumOfAcq; x++)
          {
            for (int y = 0; y < NumChannelsPerAcq; y++)
            {
              var Pos = this.ControllerEO.MapAnalyteOnBoard(AnalyteName, x, y);
              DataCollectionTick.GetTickData(AnalyteName).Emission_OFF[(x * NumChannelsPerAcq) + y] = (int)Buffer[(int)Pos.Column];
            }
          }

          // 
          // In ® Uninformed mode, set gains based on assay gain values 
          //
          if (MeasureData.Calibration == false)
          {
            for (Acq = 0; Acq < NumOfAcq; Acq++)
            {
              for (int Channel = 0; Channel < NumChannelsPerAcq; Channel++)
              {
                long LED = (this.CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[AnalyteName].LedValues[Acq][Channel];

                var Pos = this.ControllerEO.MapAnalyteOnBoard(AnalyteName, Acq, Channel);
                this.ControllerEO.SetLEDValue(BoardAddress, Pos.Row, Pos.Column, LED);
              }
            }
          }
        }

        // As in Measure, the counters drive the stop rules.
        long calibrationCount = 0;
        long elapsedMeasureTime = 0;
        long measureCount = 0;
        bool WaitMeasureTime = true;
        // True for the first tick only, as in Measure.
        bool MoreData = true;

        //
        // In ® Informed mode, set gains according assay gain values or available reference target values. 
        //
        Dictionary<string, List<int>> analytesGainDictionary = new Dictionary<string, List<int>>();
        // Same minimum-gain setup as in Measure.
        if (MeasureData.Calibration == false)
        {
          foreach (string AnalyteName in InstrumentAnalyteList)
          {
            BoardAddress = this.ControllerEO.MapBoard(AnalyteName);
            List<int> CurrentChannelGains = new List<int>();
            analytesGainDictionary.Add(AnalyteName, CurrentChannelGains);
            for (int Channel = 0; Channel < this.ControllerEO.NumChannelsPerAnalyte; Channel++)
            {
              analytesGainDictionary[AnalyteName].Add(this.ControllerEO.GetReferenceGain(BoardAddress, this.ControllerEO.MapChannelOnBoard(AnalyteName, Channel)));

              List<int> ChannelGainValues = new List<int>();
              for (Acq = 0; Acq < NumWells; Acq++)
              {
                long gain = (this.CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[AnalyteName].GainValues[Acq][Channel];
                ChannelGainValues.Add((int)gain);
              }
              int minimumGain = ChannelGainValues.Min();
              if (minimumGain != analytesGainDictionary[AnalyteName][Channel])
              {
                // Reduce initial gain in instrument to initial calibration values.
                this.ControllerEO.SetReferenceGain(BoardAddress, this.ControllerEO.MapChannelOnBoard(AnalyteName, Channel), minimumGain, false);
                analytesGainDictionary[AnalyteName][Channel] = minimumGain;
              }

              if (this.CreateCalibrationDebugFile)
                TraceHelper.WriteInfo("Measure2; Setting Gain For " + AnalyteName + " Channel " + Channel + " gain: " + analytesGainDictionary[AnalyteName][Channel]);
            }
          }
        }

        // Iterate and acquire fluorescence measurements. In calibration the loop continues until every well reached its target or the maximum number of ticks is reached.
        while (WaitMeasureTime)
        {
          // New plate tick for each pass, stamped with temperatures and with its creation time at
          // the start.
          CXFE_PlateTickData CalibrationPlateTick = new CXFE_PlateTickData(96, InstrumentAnalyteList);
          {
            CalibrationPlateTick.Temperature = this.ControllerTemperature.CurrentSampleTrayTemperature;
            CalibrationPlateTick.EnvTemperature = this.ControllerTemperature.CurrentEnvTemperature;
          }
          // Unlike Measure, every tick's time is set here at the start, whatever analytes are
          // measured.
          CalibrationPlateTick.CreationTime = DateTime.Now;

          {
            elapsedMeasureTime = (long)(CalibrationPlateTick.CreationTime - measureStartTime).TotalSeconds;
          }

          // Calibration stop rule, checked before any acquisition. The first pass always runs;
          // after that, the loop goes on while any sensor of any analyte is unfinished. It also
          // stops once calibrationCount reaches Duration. For example, with Duration 5 and all
          // sensors finished after the third tick, the fourth check stops the loop.
          if (MeasureData.Calibration)
          {
            WaitMeasureTime = true;
            // The inner break only leaves the well loop, but the flag is already true, so the
            // remaining analytes cannot clear it.
            if (!firstPass)
            {
              WaitMeasureTime = false;
              foreach (string analyteName in InstrumentAnalyteList)
              {
                for (int well = 0; well < this.ControllerEO.NumWellsPerAnalyte; well++)
                {
                  if (wellFinished[analyteName][well] == false)
                  {
                    WaitMeasureTime = true;
                    break;
                  }
                }
              }
            }

            firstPass = false;
            // Upper limit on the number of calibration ticks.
            if (calibrationCount >= MeasureData.Duration)
            {
              WaitMeasureTime = false;
            }
          }
          else
          {
            // Short measurements take exactly Duration ticks; with Duration 0 the loop stops
            // before taking any.
            if (MeasureData.Duration < 30)
            {
              // measureCount counts ticks already taken, so the check runs before each new one.
              if (measureCount < MeasureData.Duration)
              {
                WaitMeasureTime = true;
              }
              else
              {
                WaitMeasureTime = false;
              }
            }
            else
            {
              // Long measurements stop at the first check where the elapsed seconds reach
              // Duration.
              if (elapsedMeasureTime < MeasureData.Duration)
              {
                WaitMeasureTime = true;
              }
              else
              {
                WaitMeasureTime = false;
              }
            }
          }

          // The loop ends here, before the next tick is measured or stored.
          if (!WaitMeasureTime)
          {
            break;
          }
          // Each analyte is acquired in turn within the same tick.
          foreach (string AnalyteName in InstrumentAnalyteList)
          {
            long CalibrationTarget = this.AutoLEDCalibrationEngine.GetLEDTarget(AnalyteName);

            var CalibrationTickAnalyte = new CXFENewTickData(AnalyteName, 96);


            CalibrationTickAnalyte.Temperature = CalibrationPlateTick.Temperature;
            CalibrationTickAnalyte.EnvTemperature = CalibrationPlateTick.EnvTemperature;

            TraceHelper.WriteDebug("Measure2; Measure : " + AnalyteName + " Step 3");

            CalibrationPlateTick.SetTickData(CalibrationTickAnalyte);
            CalibrationPlateTick.GetTickData(AnalyteName).Reference_OFF = DataCollectionTick.GetTickData(AnalyteName).Reference_OFF;
            CalibrationPlateTick.GetTickData(AnalyteName).Emission_OFF = DataCollectionTick.GetTickData(AnalyteName).Emission_OFF;

            if (this.MonitorInstrument(true))
            {
              this.ControllerCommunication.PublishError("ControllerXFe_96.MeasureMultiBoard; MonitorInstrument returned true");
              string exceptionString = "Unknown error";
              switch (this.MonitoringError)
              {
                case InstrumentError.CommunicationError: exceptionString = "Communication lost with instrument."; break;
                case InstrumentError.ScanCanceled: exceptionString = "Assay was canceled."; break;
                case InstrumentError.MotorError: exceptionString = "Motor error during measure."; break;
              }
              throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException(exceptionString, Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ExceptionInMethodMeasureMultiBoard);
            }
            BoardAddress = this.ControllerEO.MapBoard(AnalyteName);

            // Manage time.
            elapsedMeasureTime = (long)(DateTime.Now - measureStartTime).TotalSeconds;
            long timeLeft = MeasureData.Duration - elapsedMeasureTime;
            if (timeLeft < 0)
              timeLeft *= -1;

            long totalHours = timeLeft / 3600;
            long totalMinutes = (timeLeft - (totalHours * 3600)) / 60;
            long totalSeconds = timeLeft - (totalHours * 3600) - (totalMinutes * 60);

            string hours, minutes, seconds;
            if (totalHours < 10)
              hours = "0" + totalHours.ToString() + ":";
            else
              hours = totalHours.ToString() + ":";

            if (totalMinutes < 10)
              minutes = "0" + totalMinutes.ToString() + ":";
            else
              minutes = totalMinutes.ToString() + ":";

            if (totalSeconds < 10)
              seconds = "0" + totalSeconds.ToString();
            else
              seconds = totalSeconds.ToString();

            string timeRemaining = hours + minutes + seconds;


            // Display remaining time
            if (MeasureData.Duration > 30)
            {
              actionEngine.SetActionProgress(timeRemaining, string.Empty);
            }
            else
            {
              actionEngine.SetActionProgress(string.Empty);
            }

            // Before measuring, the LED values actually on the board are copied into Calibration
            // and recorded as this tick's LEDs. This is how the values written at the end of the
            // previous pass get into the stored calibration.
            if (MeasureData.Calibration == true)
            {
              for (Acq = 0; Acq < NumOfAcq; Acq++)
              {
                for (int i = 0; i < NumChannelsPerAcq; i++)
                {
                  int sensorOffset = (Acq * NumChannelsPerAcq) + i;
                  var Pos = this.ControllerEO.MapAnalyteOnBoard(AnalyteName, Acq, i);
                  // Read through the analyte mapping, the same mapping the writes below use.
                  long led = this.ControllerEO.GetLEDValue(BoardAddress, Pos.Row, Pos.Column);

                  this.Calibration.GetCalibrationData(AnalyteName).LEDValues[sensorOffset] = (int)led;

                }
              }
              // The tick keeps the LEDs it was measured with, which the final validation relies
              // on.
              CalibrationPlateTick.GetTickData(AnalyteName).LEDUsed.Clear();
              CalibrationPlateTick.GetTickData(AnalyteName).LEDUsed.AddRange(this.Calibration.GetCalibrationData(AnalyteName).LEDValues);
            }
            
            TraceHelper.WriteDebug("Measure2; Measure : " + AnalyteName + " Step 4");
            // Same per-row lit acquisition as in Measure, without the per-row gain changes.
            for (Acq = 0; Acq < NumWells; Acq++)
            {
              if (this.ControllerMonitoring.DoorStatus == true)
              {
                this.ControllerCommunication.PublishError("ControllerXFe_96.MeasureMultiBoard; Door was open");
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Door is open.", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ExceptionInMethodMeasureMultiBoard);
              }

              if ((this.ControllerMonitoring as ControllerMonitoringXFe_96).CoverStatus == true)
              {
                this.ControllerCommunication.PublishError("ControllerXFe_96.MeasureMultiBoard; Cover was open");
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Cover is open.", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.ExceptionInMethodMeasureMultiBoard);
              }

              // Set every LED on the row on
              this.SetAcqLEDStatus(AnalyteName, Acq, true);
              
              //Wait a configured amount of time before measurement
              WaitHandle.Reset();
              WaitHandle.WaitOne(MeasureData.DwellTime);

              // Read ON references

              (this.ControllerEO as ControllerEOXFe_96).DoArgusADC(BoardAddress, ADCType.ADCAmbient);
              (this.ControllerEO as ControllerEOXFe_96).WaitWhileBoardBusy(BoardAddress);
              (this.ControllerEO as ControllerEOXFe_96).GetADC(BoardAddress, Buffer);
              for (int i = 0; i < NumChannelsPerAcq; i++)
                CalibrationPlateTick.GetTickData(AnalyteName).Reference_ON[(Acq * NumChannelsPerAcq) + i] = (int)Buffer[this.ControllerEO.MapAnalyteOnBoard(AnalyteName, Acq, i).Column];


              // Read ON measurements
              (this.ControllerEO as ControllerEOXFe_96).DoArgusADC(BoardAddress, ADCType.ADCAnalyte);
              (this.ControllerEO as ControllerEOXFe_96).WaitWhileBoardBusy(BoardAddress);
              (this.ControllerEO as ControllerEOXFe_96).GetADC(BoardAddress, Buffer);

              string data = "DATA : ";
              for (int i = 0; i < 12; i++)
                data = data + " " + Buffer[i].ToString();

              if (this.CreateCalibrationDebugFile && MeasureData.Calibration)
                TraceHelper.WriteInfo("Measure2; Fine autoled " + data);


              // Add analyte row to acquired data
              for (int i = 0; i < NumChannelsPerAcq; i++)
              {
                var Pos = this.ControllerEO.MapAnalyteOnBoard(AnalyteName, Acq, i);
                CalibrationPlateTick.GetTickData(AnalyteName).Emission_ON[(Acq * NumChannelsPerAcq) + i] = (int)Buffer[(int)Pos.Column];
                TraceHelper.WriteDebug("Measure2; mdddebug col = " + i.ToString() + " mappos = " + Pos.Column + " databuffer = " + Buffer[(int)Pos.Column]);
                if (!MeasureData.Calibration)
                {
                  double Cemi = CalibrationPlateTick.GetTickData(AnalyteName).Emission_ON[(Acq * NumChannelsPerAcq) + i];
                  double Cemo = CalibrationPlateTick.GetTickData(AnalyteName).Emission_OFF[(Acq * NumChannelsPerAcq) + i];
                  double Cref = CalibrationPlateTick.GetTickData(AnalyteName).ReferenceDelta((Acq * NumChannelsPerAcq) + i);

                  if (this.Calibration.GetCalibrationDone(AnalyteName) && Cref != 0)
                  {
                    double iRef = (this.CurrentAssay as XfeAssay).AssayDataSet.AnalyteCalibrationsByAnalyteName[AnalyteName].IntialReferenceDeltaValues[Acq][i];
                    CalibrationPlateTick.GetTickData(AnalyteName).CorrectedEmission[(Acq * NumChannelsPerAcq) + i] = ((Cemi - Cemo) * ((double)(iRef) / (double)(Cref)));
                  }
                  else
                  {
                    CalibrationPlateTick.GetTickData(AnalyteName).CorrectedEmission[(Acq * NumChannelsPerAcq) + i] = Cemi - Cemo;
                  }
                }

              }

              // Only process information if this is a plate that is calibrating.
              if (MeasureData.Calibration == true)
              {

                // For each sensor in the measured acquisition row 
                for (int i = 0; i < NumChannelsPerAcq; i++)
                {
                  // Index shared by the calibration arrays and the per-sensor state dictionaries.
                  int sensorOffset = (Acq * NumChannelsPerAcq) + i;

                  // Equal to the board value read at the start of this tick.
                  long currentLED = this.Calibration.GetCalibrationData(AnalyteName).LEDValues[sensorOffset];

                  // Get the current measured emission value.
                  long Cemi = CalibrationPlateTick.GetTickData(AnalyteName).EmissionDelta(sensorOffset);

                  // The code recorded for the previous decision goes with this search point.
                  this.doCalibrationLEDSearch(AnalyteName, sensorOffset, currentLED, Cemi, CalibrationPlateTick.GetTickData(AnalyteName).Reference_ON[sensorOffset], refineCalibrationType[AnalyteName][sensorOffset], 1);

                  this.Calibration.GetCalibrationData(AnalyteName).Emissions[sensorOffset] = (int)Cemi;

                  // Find distance from target.
                  long CemiDelta = Cemi - CalibrationTarget;

                  long Crefd = CalibrationPlateTick.GetTickData(AnalyteName).ReferenceDelta(sensorOffset);
                  this.Calibration.GetCalibrationData(AnalyteName).InitialReferenceDeltas[sensorOffset] = (int)Crefd;

                  // Distance from the target in percent, as in Measure.
                  double prct = Math.Abs(((double)CemiDelta / (double)CalibrationTarget) * 100.0);

                  // Check if the difference was within an acceptable range.
                  bool validSensor = false;

                  // A sensor within ValidityPercentage of the target is done for this pass.
                  if (Math.Abs(prct) <= this.CalibrationConfig.ValidityPercentage)
                  {
                    validSensor = true;
                  }

                  // Saturated readings are kept out of the fit samples and mark the sensor so that
                  // its next LED is halved.
                  if (Cemi > 64000)
                  {
                    // Set again on every pass, so it reflects only the latest reading.
                    cannotCalibrate[AnalyteName][sensorOffset] = true;
                  }
                  else
                  {
                    // A usable reading raises the lower limit to the current LED and adds the
                    // (LED, emission) pair to the fit samples.
                    cannotCalibrate[AnalyteName][sensorOffset] = false;
                    wellLedMinimum[AnalyteName][sensorOffset] = currentLED;
                    wellsEvaluated[AnalyteName][sensorOffset].Add(currentLED);
                    xPoints[AnalyteName][sensorOffset].Add(Cemi);
                  }

                  // A sensor is finished when it is within tolerance or already marked invalid. It
                  // is re-evaluated each pass, so a sensor can become unfinished again.
                  if ((validSensor == true) || (this.Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[sensorOffset] == CalibrationQuality.Invalid))
                  {
                    wellFinished[AnalyteName][sensorOffset] = true;
                  }
                  else
                  {
                    wellFinished[AnalyteName][sensorOffset] = false;
                  }

                  // With manual calibration the state above is still updated, but no LED is
                  // written.
                  if (MeasureData.ManualCalibration == false)
                  {
                    long newLedValue = currentLED;

                    // After saturation, the upper limit drops to the current LED if that is lower.
                    if (cannotCalibrate[AnalyteName][sensorOffset] == true)
                    {
                      if (currentLED < wellLedMaximum[AnalyteName][sensorOffset])
                        wellLedMaximum[AnalyteName][sensorOffset] = currentLED;

                      refineCalibrationType[AnalyteName][sensorOffset] = -4;
                      // Halves the gap between the lowest good LED and the saturating one; for
                      // example 350 and 2000 give 350 + 825 = 1175, using integer division.
                      newLedValue = wellLedMinimum[AnalyteName][sensorOffset] + ((currentLED - wellLedMinimum[AnalyteName][sensorOffset]) / 2);
                    }
                    else
                    {
                      // Check if the well has enough information to calibrate with linear interpolation
                      if (wellsEvaluated[AnalyteName][sensorOffset].Count < 2)
                      {
                        // With fewer than two samples there is not enough to fit a line, so the
                        // stored calibration slope and offset are used instead.
                        refineCalibrationType[AnalyteName][sensorOffset] = -2;
                        // A slope within 0.001 of zero is ignored, and the LED stays the same,
                        // which the nudge step below then handles.
                        if (Math.Abs(this.Calibration.GetCalibrationData(AnalyteName).Slopes[sensorOffset] - 0) > 0.001)
                        {
                          newLedValue = (long)((CalibrationTarget - this.Calibration.GetCalibrationData(AnalyteName).SlopeOffsets[sensorOffset]) / this.Calibration.GetCalibrationData(AnalyteName).Slopes[sensorOffset]);
                          // When the slope formula gives back the current LED, the LED is instead
                          // moved by (target − emission) ÷ slope; for example target 20000,
                          // emission 19000 and slope 10 add 100.
                          if (newLedValue == currentLED)
                            newLedValue = (long)((CalibrationTarget - Cemi) / this.Calibration.GetCalibrationData(AnalyteName).Slopes[sensorOffset] + currentLED);
                        }
                      }
                      else
                      {
                        // Two or more samples: the LED for the target is solved from a line fitted
                        // to this sensor's samples.
                        refineCalibrationType[AnalyteName][sensorOffset] = -3;
                        double newSlope = 0;
                        double newOffset = 0;
                        // If the fit succeeds with slope s and offset o, the LED is (target − o) ÷
                        // s. A zero slope keeps the current LED.
                        if (ControllerBase.AutoLEDCalibrationEngine.DoLinearFit(wellsEvaluated[AnalyteName][sensorOffset], xPoints[AnalyteName][sensorOffset], yPoints[AnalyteName][sensorOffset], ref newSlope, ref newOffset, CalibrationTarget, true))
                        {
                          if (newSlope != 0)
                          {
                            newLedValue = (long)((CalibrationTarget - newOffset) / newSlope);
                          }
                          else
                            newLedValue = currentLED;
                        }
                        else
                        {
                          // If the fit fails, the stored slope and offset are used instead.
                          newLedValue = (long)((CalibrationTarget - this.Calibration.GetCalibrationData(AnalyteName).SlopeOffsets[sensorOffset]) / this.Calibration.GetCalibrationData(AnalyteName).Slopes[sensorOffset]);
                        }
                      }
                    }
                    // Any value above MaximumLED or at or below 350 is replaced by MaximumLED; for
                    // example a computed 200 becomes the maximum.
                    if ((newLedValue > this.CalibrationConfig.MaximumLED) || (newLedValue <= 350))
                    {
                      newLedValue = this.CalibrationConfig.MaximumLED;
                    }

                    // If the value did not move, is below the maximum and there are fewer than two
                    // samples, the LED is nudged 20 towards the target so the next pass gives a
                    // new data point.
                    if ((newLedValue == currentLED) && (newLedValue != this.CalibrationConfig.MaximumLED) && (wellsEvaluated[AnalyteName][sensorOffset].Count < 2))
                    {
                      refineCalibrationType[AnalyteName][sensorOffset] = -5;
                      if (Cemi < CalibrationTarget)
                      {
                        newLedValue = newLedValue + 20;
                      }
                      else
                        newLedValue = newLedValue - 20;
                    }
                    // Reaching the lowest LED that saturated marks the sensor invalid, and the
                    // next finish check then treats it as done.
                    if (newLedValue >= wellLedMaximum[AnalyteName][sensorOffset])
                    {
                      this.Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[sensorOffset] = CalibrationQuality.Invalid;
                    }

                    var Pos = this.ControllerEO.MapAnalyteOnBoard(AnalyteName, Acq, i);
                    // Only the board is written here; Calibration.LEDValues picks up the new value
                    // when it is read back at the start of the next tick.
                    this.ControllerEO.SetLEDValue(BoardAddress, Pos.Row, Pos.Column, newLedValue);

                    if (this.CreateCalibrationDebugFile && MeasureData.Calibration)
                    {
                      TraceHelper.WriteInfo("Measure2; Fine Autoled " + AnalyteName + " " + Cemi.ToString() + " " + CemiDelta.ToString() + " " + currentLED.ToString() + " " + newLedValue.ToString());
                      TraceHelper.WriteInfo("Measure2; Fine Autoled " + AnalyteName + " " + DataCollectionTick.GetTickData(AnalyteName).Emission_OFF[sensorOffset] + " " + DataCollectionTick.GetTickData(AnalyteName).Emission_ON[sensorOffset]);
                    }

                    // Still reports the LED used for this tick, because the stored value has not
                    // been updated yet.
                    this.doCalibrationFoundLED(AnalyteName, sensorOffset, this.Calibration.GetCalibrationData(AnalyteName).LEDValues[sensorOffset],
                      this.Calibration.GetCalibrationData(AnalyteName).Emissions[sensorOffset],
                      this.Calibration.GetCalibrationData(AnalyteName).LEDCalibrationQuality[sensorOffset], "Fine in Measure");
                  }
                }
              }
            }

            // Turn off the last row.
            this.SetAcqLEDStatus(AnalyteName, NumWells - 1, false);
            TraceHelper.WriteDebug("Measure2; Completed : " + AnalyteName);
          }

          // Same tick counting as in Measure.
          if (MeasureData.Calibration)
          {
            calibrationCount++;
          }
          else
          {
            measureCount++;
          }

          // Appends the tick, flagged as the first only on the first pass.
          this.CurrentData.AddTick(CalibrationPlateTick, MoreData);

          // Delivery as in Measure: measurement ticks with data, calibration ticks as a signal
          // only.
          if (!MeasureData.Calibration)
          {
            this.doControllerNewTick(CalibrationPlateTick, MoreData, false, visibleMeasure);

            if (MoreData)
              this._LastMeasureIsValid = false;

          }
          else
          {
            this.doControllerNewTick(null, false, true, visibleMeasure);
          }


          // Only the first tick is flagged.
          MoreData = false;
        }



        // Assay is completed, do final validation of calibration data
        if (MeasureData.Calibration == true)
        {
          // Final quality comes from the last tick alone. Each sensor is set Valid or Invalid
          // against FinalValidityPercentage, so a sensor marked invalid during the loop can end up
          // Valid. This needs at least one tick in CurrentData.
          foreach (string analyteName in InstrumentAnalyteList)
          {
            long CalibrationTarget = this.AutoLEDCalibrationEngine.GetLEDTarget(analyteName);

            TraceHelper.WriteDebug("Measure2; Measure Calibration Completion : " + analyteName);
            BoardAddress BoardAddress2;
            BoardAddress2 = this.ControllerEO.MapBoard(analyteName);

            for (Acq = 0; Acq < NumOfAcq; Acq++)
            {
              for (int i = 0; i < NumChannelsPerAcq; i++)
              {
                int sensorOffset = (Acq * NumChannelsPerAcq) + i;
                // Index of the most recently stored tick.
                int ClosestLEDOffCount = (int)this.CurrentData.NumTicks - 1;

                // Absolute emission distance from the target in that last tick.
                long finalDiff = Math.Abs(this.CurrentData.RawData[ClosestLEDOffCount].GetTickData(analyteName).EmissionDelta(sensorOffset) - CalibrationTarget);
                double prct = Math.Abs((((double)finalDiff) / this.AutoLEDCalibrationEngine.GetLEDTarget(analyteName)) * 100.0);
                // For example, a distance of 1000 from a target of 20000 is 5%, which is compared
                // with FinalValidityPercentage.
                if (Math.Abs(prct) > this.CalibrationConfig.FinalValidityPercentage)
                {
                  this.Calibration.GetCalibrationData(analyteName).LEDCalibrationQuality[sensorOffset] = CalibrationQuality.Invalid;
                }
                else
                {
                  // Unlike Measure, a sensor within the limit is explicitly set to Valid.
                  this.Calibration.GetCalibrationData(analyteName).LEDCalibrationQuality[sensorOffset] = CalibrationQuality.Valid;
                }

                if (this.CreateCalibrationDebugFile)
                {
                  TraceHelper.WriteInfo("Measure2; FINE CALIBRATION; LED FOUND Channel : " + analyteName + " LED = " + sensorOffset + " LED= " + this.Calibration.GetCalibrationData(analyteName).LEDValues[sensorOffset] + " Emission = " + this.Calibration.GetCalibrationData(analyteName).Emissions[sensorOffset] + " Q = " + this.Calibration.GetCalibrationData(analyteName).LEDCalibrationQuality[sensorOffset] + " PRCT: " + prct + " threshold: " + this.CalibrationConfig.ValidityPercentage);
                }

                this.doCalibrationFoundLED(analyteName, sensorOffset, this.Calibration.GetCalibrationData(analyteName).LEDValues[sensorOffset],
                 this.Calibration.GetCalibrationData(analyteName).Emissions[sensorOffset], this.Calibration.GetCalibrationData(analyteName).LEDCalibrationQuality[sensorOffset], "Fine in Measure2");
              }
            }
            // Marks the analyte's LED calibration as done, whatever the individual sensor
            // qualities.
            this.Calibration.GetCalibrationData(analyteName).LEDCalibrationDone = true;

            TraceHelper.WriteDebug("Measure2; Measure Calibration Completion END: " + analyteName);
          }
        }

        TraceHelper.WriteInfo("Measure2; Measure Completed");

        this.EndAction(true);
      }
      catch (Exception Ex)
      {
        // Same failure handling as in Measure: publish, handle, end the action and rethrow.
        this.ControllerCommunication.PublishError("ControllerXFe_96.MeasureMultiBoard; Exception Caught. Ending Assay  {0} {1}", Ex.Message, Ex.InnerException);
        ExceptionHelper.HandleException(Ex);
        this.EndAction(false, 41);

        throw Ex;
      }
      return false;
    }

    /// <summary>
    /// Plate-type code that this controller returns.
    /// </summary>
    public override string GetDefaultPlateType() {
      return "V";
    }

    /// <summary>
    /// Shows an error and blocks until the shared pause event is set elsewhere. It polls every 100
    /// ms and runs MonitorInstrument on each poll unless firmware is loading. There is no timeout.
    /// A listed set of requests turns the LED red, and everything else amber; the previous colour
    /// is restored afterwards.
    /// </summary>
    public override void RequestDisplayError(string Message, string Qualifier, ClientAttentionRequest Request, LEDColor color = LEDColor.Red) {
      // The event is reset before the prompt is sent, so a signal left over from an earlier prompt
      // cannot end this wait early.
      ControllerBase.XFeControllerBase.requestPauseCompletedManualResetEvent.Reset();

      // While the current action is ending, no error is shown.
      if (this.EndCurrentAction == true)
        return;

      LEDColor previousStatusLED = LEDColor.Blue;

      // During firmware loading the LED is not changed, and the instrument is not polled.
      if (this.ControllerLoader.LoadingFirmware == false) {
        if (Request == ClientAttentionRequest.LidShouldBeOn ||
            Request == ClientAttentionRequest.LidShouldBeOff ||
            Request == ClientAttentionRequest.CartridgeShouldBeStripped ||
            Request == ClientAttentionRequest.CartridgeShouldNotBeStripped ||
            Request == ClientAttentionRequest.PlateNotFound ||
            Request == ClientAttentionRequest.FirmwareNotSupported ||
            Request == ClientAttentionRequest.TrayFailedToMove ||
            Request == ClientAttentionRequest.CouldNotEmergenceClose) {
          // Requests for lid, cartridge, plate, firmware, tray movement and emergency-close
          // problems turn the LED red.
          previousStatusLED = this.StatusLEDOn(LEDColor.Red);
        }
        else {
          previousStatusLED = this.StatusLEDOn(LEDColor.Amber);
        }
      }

      // The message and qualifier are sent as one text, and the qualifier is also sent separately.
      this.doWaitForUserAction(Message + " " + Qualifier, false, Request, Qualifier);

      bool Escaped = false;
      try {
        // Unlike WaitForUserAction, this loop does not stop when the action is ended; only the
        // event ends it.
        while (Escaped == false) {
          Escaped = ControllerBase.XFeControllerBase.requestPauseCompletedManualResetEvent.WaitOne(100);

          if (this.ControllerLoader.LoadingFirmware == false) {
            this.MonitorInstrument(false);
          }
        }

        // The LED colour from before the error is restored once the user has responded.
        if (this.ControllerLoader.LoadingFirmware == false) {
          StatusLEDOn(previousStatusLED);
        }
      }
      catch (Exception Er) {
        this.ControllerCommunication.PublishError("ControllerXFe_96.RequestDisplayError; Exception Caught. Ending Assay  {0} {1}", Er.Message, Er.InnerException);

        ExceptionHelper.HandleException(Er);
      }
    }

    /// <summary>
    /// Sends a prompt and, when Wait is true, blocks until the shared pause event is set or
    /// EndCurrentAction becomes true. It polls the instrument every 100 ms during the wait. With
    /// Wait false it returns straight away, and the LED is set to blue rather than amber.
    /// Afterwards, an unknown X position is set to Zero.
    /// </summary>
    public override void WaitForUserAction(string Message, bool Cancel, ClientAttentionRequest Type, string Qualifier = "", bool Wait = true) {
      // Clears any earlier request to ignore errors before a new prompt.
      this.IgnoreError = false;
      // The reset comes before the prompt goes out, so only a response to this prompt can release
      // the wait.
      ControllerBase.XFeControllerBase.requestPauseCompletedManualResetEvent.Reset();

      this.doWaitForUserAction(Message, Cancel, Type, Qualifier);

      bool Escaped = false;

      LEDColor previousStatusLED = LEDColor.Blue;
      // Blue for non-blocking prompts and amber for blocking ones; the colour is restored at the
      // end.
      if (this.ControllerLoader.LoadingFirmware == false) {
        if (Wait)
          previousStatusLED = this.StatusLEDOn(LEDColor.Amber);
        else
          previousStatusLED = this.StatusLEDOn(LEDColor.Blue);
      }

      try {

        // With Wait false the loop is skipped, but the position check and the LED restore still
        // run.
        if (Wait) {
          while (Escaped == false && this.EndCurrentAction == false) {
            Escaped = ControllerBase.XFeControllerBase.requestPauseCompletedManualResetEvent.WaitOne(100);

            if (this.ControllerLoader.LoadingFirmware == false) {
              this.MonitorInstrument(false);
            }
          }
        }

        // Each prompt leaves the tray at a known position: an unknown one is set to Zero.
        if (this.ControllerLoader.LoadingFirmware == false && this.ControllerMotor.XMotorPosition == MotorPosition.Unknown) {
          this.ControllerMotor.XMotorPosition = MotorPosition.Zero;
        }

        if (this.ControllerLoader.LoadingFirmware == false) {
          StatusLEDOn(previousStatusLED);
        }
      }
      catch (Exception Er) {
        this.ControllerCommunication.PublishError("ControllerXFe_96.WaitForUserAction; Exception Caught. Ending Assay  {0} {1}", Er.Message, Er.InnerException);
        ExceptionHelper.HandleException(Er);
      }
    }

    /// <summary>
    /// Pushes the saved LED power levels into the monitoring controller. If the saved amber power
    /// is 0 or less, all three levels are reset to 112 and true is returned, so the caller saves
    /// the configuration. In that case the monitoring controller is not updated during this call.
    /// </summary>
    public virtual bool LoadPowerSettings(bool forceEEPROMUpdate = false)
    {
      bool changed = false;

      // Only the amber value decides whether the stored settings are treated as unset.
      if (this.InstrumentConfigurationData.PowerSettings.amberLEDPower <= 0)
      {
        this.InstrumentConfigurationData.PowerSettings.amberLEDPower = 112;
        this.InstrumentConfigurationData.PowerSettings.blueLEDPower = 112;
        this.InstrumentConfigurationData.PowerSettings.redLEDPower = 112;

        changed = true;
      }
      else
      {
        (this.ControllerMonitoring as ControllerMonitoringXFe_96).AmberLEDPower = this.InstrumentConfigurationData.PowerSettings.amberLEDPower;
        (this.ControllerMonitoring as ControllerMonitoringXFe_96).BlueLEDPower = this.InstrumentConfigurationData.PowerSettings.blueLEDPower;
        (this.ControllerMonitoring as ControllerMonitoringXFe_96).RedLEDPower = this.InstrumentConfigurationData.PowerSettings.redLEDPower;
      }

      // True only when the defaults were written.
      return changed;
    }

    /// <summary>
    /// Copies the monitoring controller's LED power levels into the instrument configuration and
    /// saves it only if at least one level differs.
    /// </summary>
    public virtual void SavePowerSettings(bool saveToEEPROM = true)
    {
      bool changed = false;

      // Each colour is compared and copied on its own, so a change in any one of them triggers the
      // save.
      if (this.InstrumentConfigurationData.PowerSettings.amberLEDPower != (this.ControllerMonitoring as ControllerMonitoringXFe_96).AmberLEDPower)
      {
        this.InstrumentConfigurationData.PowerSettings.amberLEDPower = (this.ControllerMonitoring as ControllerMonitoringXFe_96).AmberLEDPower;
        changed = true;
      }

      if (this.InstrumentConfigurationData.PowerSettings.blueLEDPower != (this.ControllerMonitoring as ControllerMonitoringXFe_96).BlueLEDPower)
      {
        this.InstrumentConfigurationData.PowerSettings.blueLEDPower = (this.ControllerMonitoring as ControllerMonitoringXFe_96).BlueLEDPower;
        changed = true;
      }

      if (this.InstrumentConfigurationData.PowerSettings.redLEDPower != (this.ControllerMonitoring as ControllerMonitoringXFe_96).RedLEDPower)
      {
        this.InstrumentConfigurationData.PowerSettings.redLEDPower = (this.ControllerMonitoring as ControllerMonitoringXFe_96).RedLEDPower;
        changed = true;
      }

      // One save for any number of changed levels.
      if (changed == true)
      {
        this.ConfigurationService.SaveInstrumentConfigurationData();
      }
    }

    #endregion
    /// <summary>
    /// Identifies this controller as the 96-well instrument type.
    /// </summary>
    public override InstrumentDescriptor Descriptor {
      get {
        return InstrumentDescriptor.XFe96;
      }
    }

    /// <summary>
    /// This controller always runs against hardware.
    /// </summary>
    public override bool SimulationMode {
      get {
        return false;
      }
    }

    #region command handling

    /// <summary>
    /// Runs a protocol temperature step. It reports the step to the protocol with the time elapsed
    /// since the protocol started, applies the target and heater status to the hardware when they
    /// differ, and stores both in the temperature monitoring info. It then reports the step as
    /// completed.
    /// </summary>
    public override void RunTemperature(int CommandIndex, bool HeaterStatus, double Target) {

      TraceHelper.WriteInfo("RunTemperature; RunTemperature was called");

      ActionEngine actionEngine = new ActionEngine("Temperature", this.ControllerMonitoring, this.ControllerLCD);
      actionEngine.StartActionProgressMode("Temperature", -1);

      DateTime CurrentTime = DateTime.Now;
      TimeSpan ElapsedTime;
      // Elapsed time since ProtocolStartTime, reported with the step.
      ElapsedTime = CurrentTime - this.ProtocolStartTime;
      CControllerProtocolItemStatus ProtocolItemStatus = new CControllerProtocolItemStatus((int)ProtocolSubInstruction.Temperature, ElapsedTime, CurrentTime, CommandIndex, "Temperature", 0, "");
      this.doControllerNextProtocolItem(ProtocolItemStatus);

      // The set-point is written only when it changed.
      if (this.ControllerTemperature.CurrentTrayTargetTemperature != Target) {
        this.ControllerTemperature.TrayHeaterSetTemperature = Target;
      }

      // Stored so that MonitorTemperatureRange, which forces the hardware back to these values on
      // each reading, keeps this step's settings instead of undoing them.
      this._TemperatureMonitoringInfo.TemperatureTarget = Target;
      this._TemperatureMonitoringInfo.HeaterStatus = HeaterStatus;

      // The tray and environment heaters are switched together, as in MonitorTemperatureRange.
      if (this.ControllerTemperature.TrayHeaterStatus != HeaterStatus) {
        this.ControllerTemperature.TrayHeaterStatus = HeaterStatus;
        (this.ControllerTemperature as ControllerTemperatureXFe_96).EnvHeaterStatus = HeaterStatus;
      }

      // Completion is reported straight after the settings are applied; this method does not wait
      // for the temperature to be reached.
      this.doControllerProtocolItemCompleted(ProtocolSubInstruction.Temperature, "");
    }
    #endregion

    /// <summary>
    /// Sets all LEDs in a row to the specified state
    /// </summary>
    public override void SetAcqLEDStatus(string AnalyteName, int Acq, bool Status)
    {
      // Throws NoConnection before touching the hardware when the instrument is not connected.
      if (this.ControllerCommunication.Connected == false)
            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("No Connection (SetAcqLEDStatus)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.NoConnection);

      //Verify that the parameters passed to the function are valid
      if (Acq >= 8)
            throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Invalid Parameters (SetAcqLEDStatus)", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.InvalidParameters);

      //Determine which EOB is attached to the specified acquisition device

      BoardAddress BoardAddress;
      // Board that carries this analyte's LEDs.
      BoardAddress = this.ControllerEO.MapBoard(AnalyteName);
      // The row comes from the mapping of channel 0; every channel of an acquisition row maps to
      // that same board row.
      int row = this.ControllerEO.MapAnalyteOnBoard(AnalyteName, Acq, 0).Row;
      // Switches the whole row in one call, which is what the measure loops rely on when they
      // light a row before reading it.
      this.ControllerEO.SetAcqRowLEDStatus(BoardAddress, 1, row, Status);
    }

    /// <summary>
    /// Fills the O2 modifiers. If the base class reports true, that result is returned and nothing
    /// else is changed. Otherwise, when the tray set-point is not exactly 37.0, CorrectedKsv is set
    /// to Ksv × (61.491 + 1.106 × T) / 100 and the correction is turned on. For example, T = 25
    /// gives a factor of about 0.891.
    /// </summary>
    public override bool FillO2DataModifier(ref O2DataModifiers o2DataModifiers)
    {
      // A true result from the base class ends the method before any temperature correction.
      if (base.FillO2DataModifier(ref o2DataModifiers) == true)
        return true;

      double temperature = this.ControllerTemperature.TrayHeaterSetTemperature;

      // The comparison is exact, so a set-point of 37.0 leaves the correction off.
      if (temperature != 37.0)
      {
        // Linear in the set-point temperature T, as in the formula above.
        o2DataModifiers.CorrectedKsv = o2DataModifiers.Ksv * (61.491 + 1.106 * temperature) / 100;
        o2DataModifiers.DoKsvTempCorrection = true;
      }
      // False is returned whether or not the correction was applied.
      return false;      
    }
    /// <summary>
    /// Fills the pH modifiers. When the tray set-point is not exactly 37.0, the gain correction
    /// (0.7215 × T + 73.6081) / 100 is stored and enabled. For example, T = 25 gives about 0.9165.
    /// Each well's resulting gain is then written to the trace.
    /// </summary>
    public override void FillpHDataModifier(ref pHDataModifiers phDataModifiers) {
      base.FillpHDataModifier(ref phDataModifiers);
      double temperature = this.ControllerTemperature.TrayHeaterSetTemperature;
      if (temperature != 37.0) {
        // Linear in the set-point temperature T.
        phDataModifiers.TemperatureGainCorrection = (0.7215 * temperature + 73.6081) / 100;
        phDataModifiers.DoTemperatureGainCorrection = true;
        // The per-well gains are computed only to be written to the trace; nothing else here uses
        // them.
        for (int Well = 0; Well < this.ControllerEO.NumWellsPerAnalyte; Well++) {
            double gain = this.CalculatepHWellGain(Well);
            TraceHelper.WriteInfo("FillpHDataModifier; pH Gain with temperature correction: Well = {0} Gain = {1}", Well, gain);
        }
      }
    }
    /// <summary>
    /// Enables every LED in all 8 rows × 12 channels on the board of each available analyte. It
    /// needs the optics controller to exist, which is why Connect and ConnectBaseBoard call it
    /// after creating it.
    /// </summary>
    public void PrepareAcqArrays()
    {
      // Initialize Acq Arrays
      int numacq = 8;
      int numchannel = 12;
      TraceHelper.WriteInfo("PrepareAcqArrays; xfe 96)");

      // Uses every analyte the optics report, not only the ones being measured.
      foreach (var AnalyteName in this.ControllerEO.GetAvailableAnalytes())
      {
        BoardAddress CurBoard = this.ControllerEO.MapBoard(AnalyteName);
        for (int i = 0; i < numacq; i++)
        {
          for (int j = 0; j < numchannel; j++)
          {
            // The fourth argument, 1, matches the value SetAcqLEDStatus passes for row switching.
            this.ControllerEO.EnableLEDForAcquisition(CurBoard, i, j, 1, true);
          }
        }
      }
    }
    #region Handling Status of LED colors
    /// <summary>
    /// Sets the status indicator and returns the colour that was showing before, which callers keep
    /// so they can restore it later. Amber and red are switched off unless they are the requested
    /// colour. The requested colour is then switched on and recorded. A colour-change event is
    /// published unless publishEvent is false.
    /// </summary>
    public virtual LEDColor StatusLEDOn(LEDColor color, bool publishEvent = true) {
      // The colour recorded by the previous call, whatever the hardware currently shows.
      LEDColor previousStatusLED = _currentLED;

      // Every indicator that is on and not wanted is switched off first, so that only one colour
      // is lit.
      if ((this.ControllerMonitoring as ControllerMonitoringXFe_96).AmberLED == true && color != LEDColor.Amber) {
        (this.ControllerMonitoring as ControllerMonitoringXFe_96).AmberLED = false;
      }

      if ((this.ControllerMonitoring as ControllerMonitoringXFe_96).BlueLED == true && color != LEDColor.Off) {
        (this.ControllerMonitoring as ControllerMonitoringXFe_96).BlueLED = false;
      }

      if ((this.ControllerMonitoring as ControllerMonitoringXFe_96).RedLED == true && color != LEDColor.Red) {
        (this.ControllerMonitoring as ControllerMonitoringXFe_96).RedLED = false;
      }

      // Colours without a case only switch indicators off.
      switch (color) {
        case LEDColor.Amber:
          (this.ControllerMonitoring as ControllerMonitoringXFe_96).AmberLED = true;
          break;

        case LEDColor.Off:
        case LEDColor.Blue:
          (this.ControllerMonitoring as ControllerMonitoringXFe_96).BlueLED = true;
          break;

        case LEDColor.Red:
          (this.ControllerMonitoring as ControllerMonitoringXFe_96).RedLED = true;
          break;
      }

      // Recorded so that the next call can return it as the previous colour.
      _currentLED = color;

      // Listeners receive the requested colour.
      if (publishEvent) {
        this.EventAggregator.GetEvent<StatusLEDColorChangeEvent>().Publish(_currentLED);
      }

      // Callers such as MonitorDoor, MonitorCover and the prompt methods restore this colour
      // later.
      return previousStatusLED;
    }
    #endregion

    #region IInstrumentController accessor that are not in IXFEController
    #region Miscellaneous properties
    /// <summary>
    /// Each explicit IInstrumentController member from here to the end forwards to the base-class
    /// member of the same name. Code holding the interface therefore sees exactly the base
    /// behaviour, including the sub-controllers that InitInterfaces assigns.
    /// </summary>
    IControllerCommunication IInstrumentController.ControllerCommunication {
      get {
        return base.ControllerCommunication;
      }
      set {
        base.ControllerCommunication = value;
      }
    }

    IControllerBarcode IInstrumentController.ControllerBarcode {
      get {
        return base.ControllerBarcode;
      }
      set {
        base.ControllerBarcode = value;
      }
    }

    IControllerBarcode IInstrumentController.ControllerWandBarcode {
      get {
        return base.ControllerWandBarcode;
      }
      set {
        base.ControllerWandBarcode = value;
      }
    }

    IControllerEO IInstrumentController.ControllerEO {
      get {
        return base.ControllerEO;
      }
      set {
        base.ControllerEO = value;
      }
    }

    IControllerMotor IInstrumentController.ControllerMotor {
      get {
        return base.ControllerMotor;
      }
      set {
        base.ControllerMotor = value;
      }
    }

    IControllerMonitoring IInstrumentController.ControllerMonitoring {
      get {
        return base.ControllerMonitoring;
      }
      set {
        base.ControllerMonitoring = value;
      }
    }

    IControllerTemperature IInstrumentController.ControllerTemperature {
      get {
        return base.ControllerTemperature;
      }
      set {
        base.ControllerTemperature = value;
      }
    }

    IControllerInjection IInstrumentController.ControllerInjection {
      get {
        return base.ControllerInjection;
      }
      set {
        base.ControllerInjection = value;
      }
    }

    IControllerLCD IInstrumentController.ControllerLCD {
      get {
        return base.ControllerLCD;
      }
      set {
        base.ControllerLCD = value;
      }
    }

    IControllerLoader IInstrumentController.ControllerLoader {
      get {
        return base.ControllerLoader;
      }
      set {
        base.ControllerLoader = value;
      }
    }

    /// <summary>
    /// Read-only through the interface; LoadCartridge sets this result on every exit.
    /// </summary>
    XFELoadCartridgeResultType IInstrumentController.LastLoadCartridgeResult {
      get {
        return base.LastLoadCartridgeResult;
      }
    }

    XFEStripCartridgeResultType IInstrumentController.LastStripCartridgeResult {
      get {
        return base.LastStripCartridgeResult;
      }
    }

    XFELoadPlateResultType IInstrumentController.LastLoadPlateResult {
      get {
        return base.LastLoadPlateResult;
      }
    }

    XFEMoveResultType IInstrumentController.LastMoveResult {
      get {
        return base.LastMoveResult;
      }
    }

    TimeSpan IInstrumentController.AutozeroCalibrationDuration {
      get {
        return base.AutozeroCalibrationDuration;
      }
    }

    TimeSpan IInstrumentController.CoarseCalibrationDuration {
      get {
        return base.CoarseCalibrationDuration;
      }
    }

    TimeSpan IInstrumentController.FineCalibrationDuration {
      get {
        return base.FineCalibrationDuration;
      }
    }

    bool IInstrumentController.InitialAutozeroValid {
      get {
        return base.InitialAutozeroValid;
      }
    }

    string IInstrumentController.Name {
      get {
        return base.Name;
      }
    }

    /// <summary>
    /// Read and written through the base property.
    /// </summary>
    bool IInstrumentController.SwitchToXFeCalibrationEngine
    {
      get
      {
        return base.SwitchToXFeCalibrationEngine;
      }
      set
      {
        base.SwitchToXFeCalibrationEngine = value;
      }
    }

    bool IInstrumentController.CellPlateLoaded {
      get {
        return base.CellPlateLoaded;
      }
      set {
        base.CellPlateLoaded = value;
      }
    }

    IXFECalibrationConfiguration IInstrumentController.CalibrationConfig {
      get {
        return base.CalibrationConfig;
      }
    }

    IInstrumentType IInstrumentController.InstrumentType {
      get {
        return base.InstrumentType;
      }
    }

    long IInstrumentController.CartridgeDetectionOFF {
      get {
        return base.CartridgeDetectionOFF;
      }
      set {
        base.CartridgeDetectionOFF = value;
      }
    }

    long IInstrumentController.CartridgeDetectionON {
      get {
        return base.CartridgeDetectionON;
      }
      set {
        base.CartridgeDetectionON = value;
      }
    }

    double IInstrumentController.CartridgeDetectionRatio
    {
      get
      {
        return base.CartridgeDetectionRatio;
      }
      set
      {
        base.CartridgeDetectionRatio = value;
      }
    }

    bool IInstrumentController.RunningProtocol {
      get {
        return base.RunningProtocol;
      }
      set {
        base.RunningProtocol = value;
      }
    }

    bool IInstrumentController.RunningTests {
      get {
        return base.RunningTests;
      }
    }

    bool IInstrumentController.CreateCalibrationDebugFile
    {
      get
      {
        return base.CreateCalibrationDebugFile;
      }
      set
      {
        base.CreateCalibrationDebugFile = value;
      }
    }

    object IInstrumentController.RunningInstruction {
      get {
        return base.RunningInstruction;
      }
    }

    int IInstrumentController.PreCalibrationWaitTime {
      get {
        return base.PreCalibrationWaitTime;
      }
      set {
        base.PreCalibrationWaitTime = value;
      }
    }

    int IInstrumentController.PreCalibrationMixTime {
      get {
        return base.PreCalibrationMixTime;
      }
      set {
        base.PreCalibrationMixTime = value;
      }
    }

    int IInstrumentController.PreCalibrationNumCycles {
      get {
        return base.PreCalibrationNumCycles;
      }
      set {
        base.PreCalibrationNumCycles = value;
      }
    }

    int IInstrumentController.PreCalibrationWaitAfterLoading {
      get {
        return base.PreCalibrationWaitAfterLoading;
      }
      set {
        base.PreCalibrationWaitAfterLoading = value;
      }
    }

    int IInstrumentController.PreCalibrationWaitAfterLoadingAdjustment {
      get {
        return base.PreCalibrationWaitAfterLoadingAdjustment;
      }
      set {
        base.PreCalibrationWaitAfterLoadingAdjustment = value;
      }
    }


    object IInstrumentController.CurrentAssay {
      get {
        return base.CurrentAssay;
      }
      set {
        base.CurrentAssay = value;
      }
    }

    string IInstrumentController.InstrumentSerialNumber {
      get {
        return base.InstrumentSerialNumber;
      }
      set {
        base.InstrumentSerialNumber = value;
      }
    }
    /// <summary>
    /// Called through the interface, so the argument defaults that apply are the ones the interface
    /// declares.
    /// </summary>
    bool IInstrumentController.IsSerialNumberValid(string serialNumber = null, bool forceDouble0 = false) {
      return base.IsSerialNumberValid(serialNumber, forceDouble0);
    }

    bool IInstrumentController.IsSerialNumberValidWithMessage(out string errorMessage, string serialNumber = null, bool forceDouble0 = false)
    {
      return base.IsSerialNumberValidWithMessage(out errorMessage, serialNumber, forceDouble0);
    }

    InstrumentDescriptor IInstrumentController.InstrumentDescriptorFromSerial(string serial) {
      return base.InstrumentDescriptorFromSerial(serial);
    }

    string IInstrumentController.GetSimulationInstrumentSerial() {
      return base.GetSimulationInstrumentSerial();
    }

    bool IInstrumentController.UseCartridgeDetection {
      get {
        return base.UseCartridgeDetection;
      }
      set {
        base.UseCartridgeDetection = value;
      }
    }

    bool IInstrumentController.CartridgeDetected {
      get {
        return base.CartridgeDetected;
      }
    }

    bool IInstrumentController.CartridgeWasLoaded {
      get {
        return base.CartridgeWasLoaded;
      }
      set {
        base.CartridgeWasLoaded = value;
      }
    }



    /// <summary>
    /// Forwards the abort flag unchanged.
    /// </summary>
    void IInstrumentController.ContinueAction(bool Abort = false) {
      base.ContinueAction(Abort);
    }



    void IInstrumentController.SetContinueCondition(int Condition) {
      base.SetContinueCondition(Condition);
    }



    void IInstrumentController.PauseAssay() {
      base.PauseAssay();
    }
    #endregion
    #region Calibration Configuration properties
    double IInstrumentController.CalibrationValidityPercentage {
      get {
        return base.CalibrationValidityPercentage;
      }
      set {
        base.CalibrationValidityPercentage = value;
      }
    }

    int IInstrumentController.CalibrationMaximumLED {
      get {
        return base.CalibrationMaximumLED;
      }
      set {
        base.CalibrationMaximumLED = value;
      }
    }

    double IInstrumentController.DefaultAtmPressure {
      get {
        return base.DefaultAtmPressure;
      }
      set {
        base.DefaultAtmPressure = value;
      }
    }

    bool IInstrumentController.PlateOnTray {
      get {
        return base.PlateOnTray;
      }
    }

    #endregion
    #endregion
    #region IInstrumentController functions that are not in IXFEController
    /// <summary>
    /// The arguments, including the default prompt text, are passed on unchanged.
    /// </summary>
    bool IInstrumentController.DoStripCartridge(bool SeperatedThread = true, bool NeedUser = true, bool EjectPlate = true, string Message = "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.", ClientAttentionRequest Request = ClientAttentionRequest.PlateWillBeEjected, bool CloseDoorIfAbort = false, bool ReportErrors = true, bool AskForUtilityPlate = false) {
      return base.DoStripCartridge(SeperatedThread, NeedUser, EjectPlate, Message, Request, CloseDoorIfAbort, ReportErrors, AskForUtilityPlate);
    }

    bool IInstrumentController.DoLoadCartridge(bool ReadBarcode, bool AskCalibrant, bool SeperatedThread = true, bool NeedUser = true, bool EjectSupportPlate = false, string Message = "", ClientAttentionRequest Request = ClientAttentionRequest.UserAction, bool DoPreload = true, bool CloseDoorIfAbort = true, bool ReportErrors = true, string BarcodeImage = "", bool FailOnBarcode = true) {
      return base.DoLoadCartridge(ReadBarcode, AskCalibrant, SeperatedThread, NeedUser, EjectSupportPlate, Message, Request, DoPreload, CloseDoorIfAbort, ReportErrors, BarcodeImage, FailOnBarcode);
    }

    bool IInstrumentController.DoProtocol(List<object> Protocol, bool initializeDelegates = true, IList<string> AnalytesSet = null, bool SeperatedThread = true, bool KeepLoadedCartridge = false)
    {
      return base.DoProtocol(Protocol, initializeDelegates, AnalytesSet, SeperatedThread, KeepLoadedCartridge);
    }

    bool IInstrumentController.DoInject(List<int> PortList, bool SeperatedThread = true)
    {
      return base.DoInject(PortList, SeperatedThread);
    }

    /// <summary>
    /// Every calibration option is forwarded in the same order.
    /// </summary>
    bool IInstrumentController.DoCalibration(IList<string> AnalytesToCalibrate,
                                             bool DoOffset = true,
                                             bool DoLED = true,
                                             bool LoadCartridge = false,
                                             bool ReadBarcode = false,
                                             bool ManualAutozero = false,
                                             bool ManualLED = false,
                                             bool SeperatedThread = true,
                                             bool AddToCurrentAssay = true,
                                             bool UseNewCalibration = false,
                                             bool DoPreCalibration = false)
    {
      return base.DoCalibration(AnalytesToCalibrate, DoOffset, DoLED, LoadCartridge, ReadBarcode, ManualAutozero, ManualLED, SeperatedThread, AddToCurrentAssay, UseNewCalibration, DoPreCalibration);
    }

    bool IInstrumentController.DoLoadFirmwareOnBoard(BoardAddress Board, string FileName) {
      return base.DoLoadFirmwareOnBoard(Board, FileName);
    }

    bool IInstrumentController.DoMeasure(IList<string> AnalytesToMeasure, int NumPoints)
    {
      return base.DoMeasure(AnalytesToMeasure, NumPoints);
    }

    bool IInstrumentController.DoMoveTray(object Info, bool SeperatedThread = true) {
      return base.DoMoveTray(Info, SeperatedThread);
    }

    bool IInstrumentController.DoMoveProbes(object Info, bool SeperatedThread = true) {
      return base.DoMoveProbes(Info, SeperatedThread);
    }

    bool IInstrumentController.DoLoadPlate(bool SeperatedThread = true, string Message = "", ClientAttentionRequest Request = ClientAttentionRequest.UserAction, bool readPlateBarcode = false) {
      return base.DoLoadPlate(SeperatedThread, Message, Request, readPlateBarcode);
    }

    bool IInstrumentController.DoEjectPlate(bool SeperatedThread = true, string Message = "", ClientAttentionRequest Request = ClientAttentionRequest.PlateWillBeEjected) {
      return base.DoEjectPlate(SeperatedThread, Message, Request);
    }

    bool IInstrumentController.DoSetAgitateStatus(bool Status, bool useSettingsFromPlateFile) {
      return base.DoSetAgitateStatus(Status, useSettingsFromPlateFile);
    }

    void IInstrumentController.AbortAction() {
      base.AbortAction();
    }

    void IInstrumentController.IgnoreErrorInAction() {
      base.IgnoreErrorInAction();
    }

    void IInstrumentController.EnableManualBarcodeInput()
    {
      base.EnableManualBarcodeInput();
    }

    bool IInstrumentController.SetOpenTrayForBarcode(bool open)
    {
      return base.SetOpenTrayForBarcode(open);
    }

    bool IInstrumentController.SetBarcodeAndContinueAction(string Barcode)
    {
      return base.SetBarcodeAndContinueAction(Barcode);
    }
    
    double IInstrumentController.GetCurrentTrayTemperature() {
      return base.GetCurrentTrayTemperature();
    }

    bool IInstrumentController.GetCurrentTemperatureAlarmStatus() {
      return base.GetCurrentTemperatureAlarmStatus();
    }

    void IInstrumentController.ResetTemperatureAlarm() {
      base.ResetTemperatureAlarm();
    }

    bool IInstrumentController.IsCurrentTemperatureValid() {
      return base.IsCurrentTemperatureValid();
    }

    bool IInstrumentController.IsTrayOpen() {
      return base.IsTrayOpen();
    }

    void IInstrumentController.SetLEDTarget(string AnalyteName, long Target) {
      base.SetLEDTarget(AnalyteName, Target);
    }

    void IInstrumentController.SetDarkOffsetTarget(long Target) {
      base.SetDarkOffsetTarget(Target);
    }

    long IInstrumentController.GetDefaultOffsetTarget() {
      return base.GetDefaultOffsetTarget();
    }

    void IInstrumentController.SetDefaultOffsetTarget(int Default, int Min = 0, int Max = 0) {
      base.SetDefaultOffsetTarget(Default, Min, Max);
    }

    void IInstrumentController.SaveLEDSettingsToService() {
      base.SaveLEDSettingsToService();
    }

    long IInstrumentController.GetLEDTarget(string AnalyteName) {
      return base.GetLEDTarget(AnalyteName);
    }

    long IInstrumentController.GetDarkOffsetTarget(string AnalyteName) {
      return base.GetDarkOffsetTarget(AnalyteName);
    }

    void IInstrumentController.SetLedValueInCalibration(string AnalyteName, int Row, int Column, int LedValue) {
      base.SetLedValueInCalibration(AnalyteName, Row, Column, LedValue);
    }

    void IInstrumentController.SetOffsetInCalibration(string AnalyteName, int Channel, int Value) {
      base.SetOffsetInCalibration(AnalyteName, Channel, Value);
    }

    object IInstrumentController.GetCurrentCalibrationValue(string AnalyteName, string Name, int Index = 0) {
      return base.GetCurrentCalibrationValue(AnalyteName, Name, Index);
    }

    void IInstrumentController.SetTemperatureMonitoringInfo(bool HeaterStatus, bool Active, double TemperatureDrift, double TemperatureTarget) {
      base.SetTemperatureMonitoringInfo(HeaterStatus, Active, TemperatureDrift, TemperatureTarget);
    }

    bool IInstrumentController.IsAssayCompatible(IXfeAssay theAssay) {
      return base.IsAssayCompatible(theAssay);
    }

    bool IInstrumentController.MonitorInstrument(bool ReadTemperature = true) {
      return base.MonitorInstrument(ReadTemperature);
    }

    short IInstrumentController.AskForProtocolChange(object RequestedChange) {
      return base.AskForProtocolChange(RequestedChange);
    }

    bool IInstrumentController.CanDeleteInstruction(int InstructionPosition) {
      return base.CanDeleteInstruction(InstructionPosition);
    }

    bool IInstrumentController.CanModifyInstruction(int InstructionPosition) {
      return base.CanModifyInstruction(InstructionPosition);
    }

    bool IInstrumentController.CanInsertInstruction(int InstructionPosition) {
      return base.CanInsertInstruction(InstructionPosition);
    }

    int IInstrumentController.GetCurrentInstructionPosition() {
      return base.GetCurrentInstructionPosition();
    }

    void IInstrumentController.ResetDoorTimer() {
      base.ResetDoorTimer();
    }

    /// <summary>
    /// Disconnects through the base class.
    /// </summary>
    void IInstrumentController.Disconnect() {
      base.Disconnect();
    }

    double IInstrumentController.GetMinimumFirmware(BoardAddress Board) {
      return base.GetMinimumFirmware(Board);
    }

    void IInstrumentController.ReloadEEPROMDefaults(bool reload = false) {
      base.ReloadEEPROMDefaults(reload);
    }

    void IInstrumentController.ReloadConfigurationSettings() {
      base.ReloadConfigurationSettings();
    }

    void IInstrumentController.SetAutozeroParameters(int DefaultOffset, int TargetEmission) {
      base.SetAutozeroParameters(DefaultOffset, TargetEmission);
    }

    void IInstrumentController.ClearCalibration()
    {
      base.ClearCalibration();
    }

    int IInstrumentController.GetContinueCondition() {
      return base.GetContinueCondition();
    }

    /// <summary>
    /// Forwards the analyte, row, column and gain value unchanged.
    /// </summary>
    void IInstrumentController.SetGainValueInCalibration(string AnalyteName, int Row, int Column, int Value) {
      base.SetGainValueInCalibration(AnalyteName, Row, Column, Value);
    }

    #endregion
  }
  #endregion
}
