/*
 * Runs a protocol's timed steps and plate loading on the instrument controller. GetMotorError
 * turns the X and Z motor statuses into a move result. NewPreLoadPlateOperation opens the tray and
 * prompts the user until the tray reports open. RunCustom sends each command of a custom cycle to
 * Mix, Wait, RunMeasure or one of the protocol runners. Mix and Wait follow one pattern:
 * StartAction, position the motors, poll MonitorInstrument about once per second through
 * _waitHandle while showing an HH:MM:SS countdown, then EndAction(true) on completion or
 * EndAction(false) on failure.
 */
using System;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Assay.Protocol.Commands;
using System.Collections.Generic;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using CommonServiceLocator;
using MIRONO.Infrastructure;

namespace ControllerBase
{
    public abstract partial class XFeControllerBase
    {
        /// <summary>
        /// Checks X statuses before Z statuses in a fixed order, and the first match wins. For
        /// example, X at ERROR and Z at ERROR returns the tray-retract motor failure. When nothing
        /// matches it returns MOVE_RESULT_UNKNOWN, which includes not-at-position or not-at-home
        /// statuses whose monitoring flags are false.
        /// </summary>
        public XFEMoveResultType GetMotorError()
        {
            MotorStatus XMotorStatus = ControllerMotor.GetMotorStatus(MotorAxis.X);
            MotorStatus ZMotorStatus = ControllerMotor.GetMotorStatus(MotorAxis.Z);

            if (XMotorStatus == MotorStatus.THERMO_NOT_AT_HOME)
                return XFEMoveResultType.MOVE_TRAY_RETRACT_THERMO_FAILURE;
            if (XMotorStatus == MotorStatus.ERROR)
                return XFEMoveResultType.MOVE_TRAY_RETRACT_MOTOR_FAILURE;
            // TRAY_NOT_AT_POSITION or TRAY_NOT_AT_HOME on X counts as a motor failure only while
            // CoverStatus is true. Otherwise the checks fall through to TRAY_FORCE_STOP and the Z
            // checks.
            if (XMotorStatus == MotorStatus.TRAY_NOT_AT_POSITION || XMotorStatus == MotorStatus.TRAY_NOT_AT_HOME)
            {
                if (ControllerMonitoring.CoverStatus)
                    return XFEMoveResultType.MOVE_TRAY_RETRACT_MOTOR_FAILURE;
            }
            if (XMotorStatus == MotorStatus.TRAY_FORCE_STOP)
                return XFEMoveResultType.MOVE_TRAY_RETRACT_COVER_NOT_OPEN;
            if (ZMotorStatus == MotorStatus.THERMO_NOT_AT_HOME)
                return XFEMoveResultType.MOVE_Z_THERMO_NOT_AT_HOME;
            if (ZMotorStatus == MotorStatus.ERROR)
                return XFEMoveResultType.MOVE_Z_MOTOR_ERROR;

            // The Z case accepts either DoorStatus or CoverStatus. X accepts only CoverStatus.
            if (ZMotorStatus == MotorStatus.TRAY_NOT_AT_POSITION || ZMotorStatus == MotorStatus.TRAY_NOT_AT_HOME)
            {
                if (ControllerMonitoring.DoorStatus || ControllerMonitoring.CoverStatus)
                    return XFEMoveResultType.MOVE_Z_MOTOR_ERROR;
            }

            return XFEMoveResultType.MOVE_RESULT_UNKNOWN;
        }
        /// <summary>
        /// Reports failure through the returned enum rather than by throwing. Every exception
        /// raised inside the try, including the load-plate exceptions thrown on purpose, is caught
        /// and becomes LOAD_PLATE_FAILED.
        /// </summary>
        public XFELoadPlateResultType NewPreLoadPlateOperation(LoadPlateInfo info)
        {
            TraceHelper.WriteInfo("NewPreLoadPlateOperation; NewPreLoadPlateOperation was called");

            // With no connection the action is ended as failed and the method returns before any
            // motor move or prompt.
            if (ControllerCommunication.Connected == false)
            {
                EndAction(false, 53);
                return XFELoadPlateResultType.LOAD_PLATE_FAILED_NOT_CONNECTED;
            }
            try
            {
                // StartAction runs only on direct calls. When CalledFromProtocol is true, no
                // "LoadPlate" action is opened here.
                if (info.CalledFromProtocol == false)
                    StartAction("LoadPlate");
                //Reset the action can be retried because we are calling LoadPlate directly. IMO it shouldnt be retried
                ActionCanBeRetried = false;
                AskForBarcode = false;
                // Targets the X axis at OPEN_POSITION. The three false flags are passed unchanged
                // on every pass of the loop below.
                MoveInfo mInfo = new MoveInfo(MotorAxis.X, MotorPosition.OPEN_POSITION, false, false, false);
                // Repeats the move and the prompt until ControllerMotor.XMotorPosition reads
                // OPEN_POSITION after the user answers. If the tray is no longer open at that
                // point, the user is asked again.
                do
                {
                    // Any move result other than completed marks the protocol item as aborted with
                    // -1 and throws. The catch below then ends the action and returns
                    // LOAD_PLATE_FAILED.
                    if (PerformeMove(mInfo, false) != XFEMoveResultType.MOVE_RESULT_COMPLETED)
                    {
                        this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");
                        doControllerProtocolItemCompleted(ProtocolSubInstruction.Open, "Load was aborted", -1);
                        throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate Failure", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.LoadPlateFailure);
                    }
                    // An empty Message selects the built-in prompt with a Confirm request.
                    // Otherwise the caller's Message and Request are used. A null Message throws
                    // here and ends in LOAD_PLATE_FAILED through the catch.
                    if (info.Message.Length == 0)
                        WaitForUserAction(" Please place the the cell plate on the thermal tray. Make sure to remove the lid. Press OK when ready or Cancel to terminate the run.", true, ClientAttentionRequest.Confirm, " ", true);
                    else
                        WaitForUserAction(info.Message, true, info.Request, " ", true);
                    // Checked after the prompt returns, so a set EndCurrentAction aborts the load
                    // instead of re-checking the tray position.
                    if (EndCurrentAction)
                    {
                        this.ControllerCommunication.PublishError("ControllerBase.RunLoadCartridge; End operation was asked");
                        doControllerProtocolItemCompleted(ProtocolSubInstruction.Open, "Load was aborted", -1);
                        throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Load Plate failure", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.LoadPlateFailure);
                    }

                }
                while (ControllerMotor.XMotorPosition != MotorPosition.OPEN_POSITION);
            }
            catch (Exception ex)
            {
                this.ControllerCommunication.PublishError("ControllerBase.PreLoadPlateOperation; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                // ForceStop is cleared only while DoorStatus is true, and before the action is
                // ended as failed.
                if (ControllerMonitoring.DoorStatus == true)
                    ControllerMotor.ForceStop = false;

                EndAction(false, 53);
                return XFELoadPlateResultType.LOAD_PLATE_FAILED;
            }
            return XFELoadPlateResultType.LOAD_PLATE_SUCCESS;
        }


        /// <summary>
        /// Resolves IDialogService from the ServiceLocator on the first read and caches it in
        /// _dialogService. The setter replaces the cached instance.
        /// </summary>
        protected IDialogService DialogService
        {
            get { return _dialogService ?? (_dialogService = ServiceLocator.Current.GetInstance<IDialogService>()); }
            set { _dialogService = value; }
        }

        public InstructionBase CurrentRunningInstruction
        {
            get
            {
                return _runningCurrentInstruction;
            }
        }

        /// <summary>
        /// Returns the same instance as CurrentRunningInstruction, typed as object.
        /// </summary>
        public object RunningInstruction { get  { return _runningCurrentInstruction as object; }
        }

        public DateTime ProtocolStartTime
        {
            get
            {
                return _protocolStartTime;
            }
            set
            {
                _protocolStartTime = value;
            }
        }

        public bool PauseProtocol
        {
            get
            {
                return _pauseProtocol;
            }
            set
            {
                _pauseProtocol = value;
            }
        }

        public bool ChangingProtocol
        {
            get { return _ChangingProtocol; }
            set { _ChangingProtocol = value; }
        }

        /// <summary>
        /// Runs the commands of a custom cycle in their order: mix, wait and measure use the
        /// helpers below, temperature, interrupt and calculation use their protocol runners. It
        /// stops between commands once the current action is ended.
        /// </summary>
        public virtual void RunCustom(int CommandIndex, CustomCycleInstruction Instruction, ref bool IncreaseUsage, ref bool FirstMeasure, IList<string> AnalytesSet = null)
        {
            TraceHelper.WriteInfo("RunCustom; RunCustom was called");
            // IncreaseUsage is passed by ref and cleared after the barcode usage is increased.
            // Later calls that reuse the caller's variable therefore do not increase it again.
            if (IncreaseUsage)
            {
                IncreaseBarcodeUsage();
                IncreaseUsage = false;
            }
            foreach (InstrumentCommandBase command in Instruction.InstrumentCommands)
            {
                // EndCurrentAction is tested only between commands. A command already running
                // finishes or stops through its own checks before the loop exits.
                if (EndCurrentAction)
                    break;
                // Durations are cut to whole seconds by the long cast, so a 90.7 s mix runs as 90
                // s.
                if (command is MixCommand)
                    Mix((long)command.Duration.TotalSeconds);
                else if (command is WaitCommand)
                    Wait((long)command.Duration.TotalSeconds);
                else if (command is MeasureCommand)
                    RunMeasure((long)command.Duration.TotalSeconds);
                else if (command is TemperatureCommand)
                    RunTemperature(CommandIndex, (command as TemperatureCommand).HeaterStatus, (command as TemperatureCommand).Target);
                else if (command is InterruptCommand)
                    RunInterrupt(CommandIndex, (command as InterruptCommand).DisableAutomaticDoorClosing);
                else if (command is CalculationCommand)
                    RunDeviceCommand(command as CalculationCommand);
            }
        }

        /// <summary>
        /// Moves X and then Z to THERMO_POSITION, checking MonitorInstrument(false) after each
        /// move. A true result marks the measure item aborted with -1 and throws MeasureFailure.
        /// There is no catch here, so the exception reaches the caller, such as RunCustom.
        /// </summary>
        public virtual void RunMeasure(long measTime)
        {
            // Builds the measurement from CalibrationConfig.Descriptors and the requested time,
            // with the fixed 800 and flag arguments.
            MeasureInfo mInf = new MeasureInfo(CalibrationConfig.Descriptors, measTime, 800, false, false, false, true);
            //Move X motor out of the way before measuring
            _controllerMotor.XMotorPosition = MotorPosition.THERMO_POSITION;
            if (MonitorInstrument(false))
            {
                this.ControllerCommunication.PublishError("ControllerBase.RunCustom; End operation was asked");
                doControllerProtocolItemCompleted(ProtocolSubInstruction.Measure, "Command Aborted", -1);
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Measure Not completed", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.MeasureFailure);
            }

            // Z moves only after the X move passed its monitoring check.
            _controllerMotor.ZMotorPosition = MotorPosition.THERMO_POSITION;
            if (MonitorInstrument(false))
            {
                this.ControllerCommunication.PublishError("ControllerBase.RunCustom; End operation was asked");
                doControllerProtocolItemCompleted(ProtocolSubInstruction.Measure, "Command Aborted", -1);
                throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Measure Not completed", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.MeasureFailure);
            }
            //This is to run the measure
            Measure(mInf);
        }//doMeasure
        
        //doMix
        public virtual void Mix(object Duration)
        {
            try
            {
                string sAction = "Mix";
                // Convert.ToInt32 throws OverflowException for durations outside the int range.
                // That exception goes through the catch below and is rethrown.
                long ldur = Convert.ToInt32(Duration);
                StartAction(sAction);
                TraceHelper.WriteInfo("Mix; Mixing {0}", ldur);


                ActionEngine prAction = new ActionEngine(sAction, ControllerMonitoring, ControllerLCD);
                // X goes to THERMO_POSITION first, then Z to UP_POSITION, each through
                // PerformeMove. A failed move ends the action with its own code and throws. The
                // catch then publishes, ends the action and reports again before rethrowing.
                MoveInfo mInfo = new MoveInfo(MotorAxis.X, MotorPosition.THERMO_POSITION, false,false,false);
                XFEMoveResultType mResult = PerformeMove(mInfo, false);

                if (mResult != XFEMoveResultType.MOVE_RESULT_COMPLETED)
                {
                    this.ControllerCommunication.PublishError("ControllerBase.Mix; MonitorInstrument returned true.");
                    EndAction(false, 70);
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Mix Not completed. (" + mResult.ToString() + ")", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.MixFailure);
                }

                MoveInfo zUpMoveInfo = new MoveInfo(MotorAxis.Z, MotorPosition.UP_POSITION, false, false, false);
                mResult = PerformeMove(zUpMoveInfo, false);

                if (mResult != XFEMoveResultType.MOVE_RESULT_COMPLETED)
                {
                    this.ControllerCommunication.PublishError("ControllerBase.Mix; MonitorInstrument returned true.");
                    EndAction(false, 71);
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Mix Not completed", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.MixFailure);
                }

                // Progress starts at 0. The loop below replaces the text each second with the time
                // left.
                prAction.StartActionProgressMode("Mixing", 0);
                
                //this is  to run the mix
                _controllerMotor.AgitateStatus = true;

                bool Mixing = true;
                DateTime MeasureStartTime = DateTime.Now;
                // Ends when the whole elapsed seconds exceed ldur or when EndCurrentAction is set.
                // With ldur 30, agitation stops on the first poll that reads 31 elapsed seconds.
                while (Mixing && EndCurrentAction == false)
                {
                    // MonitorInstrument returning true switches agitation off and ends the action
                    // as failed before leaving the method.
                    if (MonitorInstrument(true))
                    {
                        _controllerMotor.AgitateStatus = false;
                        EndAction(false, 8);
                        return;
                    }
                    //Cacluclate Time Span
                    TimeSpan TSpan = DateTime.Now - MeasureStartTime;
                    long TotalSecs = (long)TSpan.TotalSeconds;
                    if (TotalSecs > ldur)
                    {
                        _controllerMotor.AgitateStatus = false;
                        Mixing = false;
                    }
                    else
                    {
                        Mixing = true;
                    }
                    //calculate HH:MM:SS for remaining seconds
                    long remainder = ldur - TotalSecs;
                    // On the final pass TotalSecs is past ldur, so the difference is negative and
                    // is shown as its absolute value. With ldur 30 and 31 elapsed, -1 becomes
                    // 00:00:01.
                    if (remainder < 0)
                        remainder *= -1;
                    // Splits the seconds into hours, minutes and seconds. For 3725: h = 1, m =
                    // (3725 - 3600) / 60 = 2, s = 3725 - 3600 - 120 = 5, shown as "01:02:05".
                    // Hours of 10 or more are not padded, so 100 hours shows "100:".
                    long h = remainder / 3600;
                    long m = (remainder - h * 3600) / 60;
                    long s = remainder - (h * 3600) - (m * 60);

                    string Hr = "";
                    string Mi = "";
                    string Se = "";
                    if (h < 10)
                        Hr = "0" + h.ToString() + ":";
                    else
                        Hr = h.ToString() + ":";

                    if (m < 10)
                        Mi = "0" + m.ToString() + ":";
                    else
                        Mi = m.ToString() + ":";

                    if (s < 10)
                        Se = "0" + s.ToString();
                    else
                        Se = s.ToString();
                    string ColonTimeLeft = Hr + Mi + Se;
                    prAction.SetActionProgress(ColonTimeLeft, "");

                    // A Z-axis ERROR during agitation throws MixFailure. The throw leaves the loop
                    // and is handled by the catch below.
                    MotorStatus motorStatus = _controllerMotor.GetMotorStatus(MotorAxis.Z);
                    if (motorStatus == MotorStatus.ERROR)
                    {
                        this.ControllerCommunication.PublishError("ControllerBase.Mix; MIX MOTOR STATUS {0}", motorStatus.ToString());
                        throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException("Mix failure Throw 1", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.MixFailure);
                    }
                    // Reset followed by WaitOne(1000) paces each poll at up to one second. The
                    // wait returns sooner if the handle is set during that second.
                    _waitHandle.Reset();
                    _waitHandle.WaitOne(1000);
                }

                _controllerMotor.AgitateStatus = false;

                TraceHelper.WriteInfo("Mix; Mixing Completed");

                // Reached both when the duration ran out and when EndCurrentAction stopped the
                // loop. In both cases the action ends as successful.
                EndAction(true, -1);
            }
            catch (Exception ex)
            {
                // Publishes the error, ends the action as failed, reports the exception and
                // rethrows it to the caller.
                this.ControllerCommunication.PublishError("ControllerBase.Mix; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                EndAction(false, 8);
                ReportInstrumentControlerAndApplicationExceptions(ex);
                ReportLocalApplicationException("Mix failure", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.MeasureFailure);
                throw ex;
            }
        }//doMix
        
        /// <summary>
        /// Holds position without agitation for the given seconds. X is set to THERMO_POSITION and
        /// Z to Z_UP directly through the motor properties, not through PerformeMove.
        /// MonitorInstrument is called with true after the X step and with false after the Z step.
        /// </summary>
        public virtual void Wait(object Duration)
        {
            try
            {
                long ldur = Convert.ToInt32(Duration);
                TraceHelper.WriteInfo("Wait; Waiting {0}", ldur);
                string sAction = "Wait";
                StartAction(sAction);

                ActionEngine prAction = new ActionEngine(sAction, ControllerMonitoring, ControllerLCD);

                _controllerMotor.XMotorPosition = MotorPosition.THERMO_POSITION;
                if (MonitorInstrument(true))
                {
                    this.ControllerCommunication.PublishError("ControllerBase.Wait; MonitorInstrument returned true.");
                    EndAction(false, 80);
                    string sMessage = "";
                    // MonitoringError 1, 2 and 3 map to communication lost, assay canceled and
                    // motor error. Any other value leaves the exception message empty.
                    switch (MonitoringError)
                    {
                        case 1:
                            sMessage = "Communication lost with instrument.";
                            break;
                        case 2:
                            sMessage = "Assay was canceled.";
                            break;
                        case 3:
                            sMessage = "Motor error during measure.";
                            break;
                    }
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException(sMessage, Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.WaitFailure);
                }
                _controllerMotor.ZMotorPosition = MotorPosition.Z_UP;
                if (MonitorInstrument(false))
                {
                    this.ControllerCommunication.PublishError("ControllerBase.Wait; MonitorInstrument returned true.");
                    EndAction(false, 81);
                    string sMessage = "";
                    switch (MonitoringError)
                    {
                        case 1:
                            sMessage = "Communication lost with instrument.";
                            break;
                        case 2:
                            sMessage = "Assay was canceled.";
                            break;
                        case 3:
                            sMessage = "Motor error during measure.";
                            break;
                    }
                    throw new Xfe.Instrument.Controller.Exceptions.XFEApplicationException(sMessage, Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.WaitFailure);
                }

                //PrAction is to report Time Remaining
                prAction.StartActionProgressMode("Waiting", 0);
                bool Waiting = true;
                DateTime WaitStartTime = DateTime.Now;
                DateTime UpdateTime = DateTime.Now;
                // Unlike Mix, this loop does not test EndCurrentAction. Only MonitorInstrument
                // returning true or the elapsed time ends it.
                while (Waiting)
                {
                    DateTime Now = DateTime.Now;
                    TimeSpan TSpan = Now - WaitStartTime;
                    TimeSpan ReadTime = Now - UpdateTime;
                    bool bUpdateBarcode = false;
                    // MonitorInstrument receives true at most once per 60 seconds. Resetting
                    // UpdateTime makes the next true come about 60 seconds later, and every other
                    // poll passes false.
                    if (ReadTime.TotalSeconds > 60)
                    {
                        bUpdateBarcode = true;
                        UpdateTime = Now;
                    }
                    if (MonitorInstrument(bUpdateBarcode))
                    {
                        // Ends the action as failed and returns without throwing, so the caller is
                        // not sent an exception.
                        EndAction(false, 82);
                        return;
                    }
                    long TotalSecs = (long)TSpan.TotalSeconds;
                    // Keeps waiting while the whole elapsed seconds stay at or below ldur. With
                    // ldur 30 the loop ends on the first poll that reads 31, the same end point as
                    // Mix.
                    if (TotalSecs <= ldur)
                        Waiting = true;
                    else
                        Waiting = false;
                    //calculate HH:MM:SS for remaining seconds
                    long remainder = ldur - TotalSecs;
                    // After the last poll the difference is negative and is shown as its absolute
                    // value, as in Mix.
                    if (remainder < 0)
                        remainder *= -1;

                    // Same hours, minutes and seconds split as in Mix. For 59 the countdown reads
                    // 00:00:59, and for 600 it reads 00:10:00.
                    long h = remainder / 3600;
                    long m = (remainder - h * 3600) / 60;
                    long s = remainder - (h * 3600) - (m * 60);

                    string Hr = "";
                    string Mi = "";
                    string Se = "";
                    if (h < 10)
                        Hr = "0" + h.ToString() + ":";
                    else
                        Hr = h.ToString() + ":";

                    if (m < 10)
                        Mi = "0" + m.ToString() + ":";
                    else
                        Mi = m.ToString() + ":";

                    if (s < 10)
                        Se = "0" + s.ToString();
                    else
                        Se = s.ToString();
                    string ColonTimeLeft = Hr + Mi + Se;
                    prAction.SetActionProgress(ColonTimeLeft, "");
                    _waitHandle.Reset();
                    _waitHandle.WaitOne(1000); //no need to be as fast a read temperature since it isnt very quick to change
                }
                TraceHelper.WriteInfo("Wait; Waiting Completed");
                EndAction(true, -1);

            }
            catch (Exception ex)
            {
                this.ControllerCommunication.PublishError("ControllerBase.Wait; Exception Caught. Ending Assay  {0} {1}", ex.Message, ex.InnerException);
                // Ends the action as failed, reports the exception with WaitFailure, then rethrows
                // it to the caller.
                EndAction(false, 9);
                ReportInstrumentControlerAndApplicationExceptions(ex);
                ReportLocalApplicationException("Wait failure", Xfe.Instrument.Controller.Enums.XFEApplicationExceptionType.WaitFailure);
                throw ex;
            }        
        }//doWait
    }
}
