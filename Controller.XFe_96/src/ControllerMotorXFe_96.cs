/*
 * Moves this model's motors through the shared base and adds stripper handling around moves.
 * PreMoveAction returns true early when the base does, when the door is open on a Z move, or when
 * the cover is open. Otherwise an X move closes the stripper. A Z move to a lower value with an
 * empty, closed gripper engages the stripper and records that, so PostMoveAction can release it. Z
 * current settings are capped at 255 and stored in configuration and EEPROM, while position
 * storage in EEPROM does nothing.
 */
using ControllerBase;
using System.ComponentModel.Composition;
using System.Threading;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;

namespace Controller.XFe_96
{
    public class ControllerMotorXFe_96 : ControllerMotorBase
    {
        /// <summary>
        /// Set only when PreMoveAction engaged the stripper for a Z move, so PostMoveAction
        /// releases only a stripper this class turned on.
        /// </summary>
        bool _engageStripper;
        EventWaitHandle _waitHandle;

        public ControllerMotorXFe_96(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
            _engageStripper = false;
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        }


        /// <summary>
        /// Throws when the link is down; otherwise it reports BrushlessDC whatever the firmware,
        /// and assignments are discarded.
        /// </summary>
        public override MotorType MotorType
        {
            get
            {
                if (!ControllerMonitoring.XFECommunication.Connected)
                {
                    ControllerMonitoring.XFECommunication.PublishError("ControllerMotorBase.GetXCurrentDACCount; Lost communication");
                    throw new XFEInstrumentControllerException("Lost communication (GetXCurrentDACCount)", XFEInstrumentControllerExceptionType.LostCommunication);
                }

                var firmwareRevision = ControllerMonitoring.XFECommunication.FirmwareRevision;

                return MotorType.BrushlessDC;
            }

            set
            {
               
            }
        }

        /// <summary>
        /// Reads zStallCurrent from the current configuration, capping values above 255 but not
        /// raising negatives. The setter caps the same way, saves the configuration and then writes
        /// the setting to EEPROM through the base.
        /// </summary>
        public override int ZStallDACCount
        {
            get
            {
                int result = 0;
                    result = InstrumentConfigurationData.CurrentSettings.zStallCurrent;
                if (result > 0xFF)
                {
                    result = 0xFF;
                }
                return result;
            }

            set
            {
                int Value = value;
                if (Value > 0xFF)
                {
                    Value = 0xFF;
                }
                InstrumentConfigurationData.CurrentSettings.zStallCurrent = Value;
                SaveInstrumentConfigurationData();
                SaveSettingToEEPROM("ZStallCurrent", value);
            }
        }

        /// <summary>
        /// Same pattern as ZStallDACCount, applied to zOperationCurrent.
        /// </summary>
        public override int ZOperationDACCount
        {
            get
            {
                int result = 0;
                result = InstrumentConfigurationData.CurrentSettings.zOperationCurrent;
                if (result > 0xFF)
                {
                    result = 0xFF;
                }
                return result;
            }

            set
            {
                int Value = value;
                if (Value > 0xFF)
                {
                    Value = 0xFF;
                }
                InstrumentConfigurationData.CurrentSettings.zOperationCurrent = Value;
                SaveInstrumentConfigurationData();
                SaveSettingToEEPROM("ZOperationCurrent", value);
            }
        }
        public override int ZCurrentDACCount
        {
            get
            {
                return base.ZCurrentDACCount;
            }
            set
            {
                int count = value;
                base.ZCurrentDACCount = count;
            }
        }
        /// <summary>
        /// Monitoring must be a ControllerMonitoringXFe_96, since each cast result is used without
        /// a null check. Each status property read here queries the board separately.
        /// </summary>
        public override bool PreMoveAction(MotorAxis Axis, MotorPosition Position, long PositionToGo)
        {
            if (base.PreMoveAction(Axis, Position, PositionToGo))
                return true;

            if (ControllerMonitoring.DoorStatus && Axis == MotorAxis.Z)
                return true;

            if ((ControllerMonitoring as ControllerMonitoringXFe_96).CoverStatus)
                return true;

            // Cleared before each move, so a flag from an earlier move cannot carry into
            // PostMoveAction.
            _engageStripper = false;

            switch (Axis)
            {

                case MotorAxis.X:
                    if ((ControllerMonitoring as ControllerMonitoringXFe_96).StripperStatus)
                         (ControllerMonitoring as ControllerMonitoringXFe_96).StripperStatus = false;
                    break;


                // Engagement is wanted when the target is lower than the current Z: Up always
                // qualifies, a named position qualifies when its value is lower, and ToGo
                // qualifies when PositionToGo is lower. For example, with Z at 5000, a ToGo move
                // to 1000 qualifies and a move to 6000 does not.
                case MotorAxis.Z:
                    long zPosition = ZMotorPositionValue;
                    bool shouldEngageStripper = false;

                    //if it is up then engage
                    if (Position == MotorPosition.Up)
                    {
                        shouldEngageStripper = true;
                    }
                    else if (Position != MotorPosition.ToGo)
                    {
                        if (zPosition > MotorPositionToValue(Axis, Position))
                            shouldEngageStripper = true;
                    }
                    else if (zPosition > PositionToGo)   //The move is to a given position
                        shouldEngageStripper = true;

                    // Engages only when the gripper reports closed, neither gripper sensor is set,
                    // the stripper is off and Z is not 0. The single & evaluates both sides, so
                    // the status reads happen even when no engage is wanted.
                    if ((!(ControllerMonitoring as ControllerMonitoringXFe_96).GripperStatus && !(ControllerMonitoring as ControllerMonitoringXFe_96).GripperSensors 
                        && !(ControllerMonitoring as ControllerMonitoringXFe_96).StripperStatus && zPosition != 0) & shouldEngageStripper)
                    {
                        (ControllerMonitoring as ControllerMonitoringXFe_96).StripperStatus = true;
                        _engageStripper = true;
                        TraceHelper.WriteDebug("PreMoveAction; Setting Engage stripper to true");
                    } 
                    break;
                
            }
            return false;
        }

        /// <summary>
        /// Releases the stripper only when this class engaged it and DoWaitWhileMoving is set. If
        /// the base returns true, the flag stays set until the next PreMoveAction clears it.
        /// </summary>
        public override bool PostMoveAction(MotorAxis Axis, MotorPosition Position)
        {
            if (base.PostMoveAction(Axis, Position))
                return true;
            if (_engageStripper && DoWaitWhileMoving)
            {
                _engageStripper = false;
                (ControllerMonitoring as ControllerMonitoringXFe_96).StripperStatus = false;
                TraceHelper.WriteDebug("PostMoveAction; Setting Engage stripper to false");
            }
            return false;
        }

        /// <summary>
        /// Returns true if the base did or if RefreshMotorCurrents was set. In the latter case both
        /// operation currents become 250 and the flag is cleared, so this happens once; the
        /// configuration is not saved here.
        /// </summary>
        public override bool InitDefaultsForInstrument(int ZStallCurrent, int ZOperationCurrent)
        {
            bool ret = false;
            if (base.InitDefaultsForInstrument(ZStallCurrent, ZOperationCurrent))
            {
                ret = true;
            }

            if (InstrumentConfigurationData.CurrentSettings.RefreshMotorCurrents)
            {
                ret = true;

                InstrumentConfigurationData.CurrentSettings.zOperationCurrent = 250;
                InstrumentConfigurationData.CurrentSettings.zNewOperationCurrent = 250;

                // Refresh motor Currents when a new firmware is loaded
                InstrumentConfigurationData.CurrentSettings.RefreshMotorCurrents = false;
            }
            return ret;
        }
        /// <summary>
        /// Always reports the EEPROM as empty.
        /// </summary>
        public override bool IsEEPROMEmpty()
        {
            return true;
        }

        public override void ReadAllSettingsFromEEPROM()
        {
            base.ReadAllSettingsFromEEPROM();
        }

        public override void SaveAllSettingsToEEPROM()
        {
            base.SaveAllSettingsToEEPROM();
        }

        public override object ReadSettingFromEEPROM(string Name)
        {
            return base.ReadSettingFromEEPROM(Name);
        }

        public override void SaveSettingToEEPROM(string Name, object Value)
        {
            base.SaveSettingToEEPROM(Name, Value);
        }

        /// <summary>
        /// Position saves are ignored.
        /// </summary>
        public override void SavePositionToEEPROM(MotorAxis Axis, MotorPosition Position, long Value)
        {
            
        }

        /// <summary>
        /// Position reads always return 0.
        /// </summary>
        public override long ReadPositionFromEEPROM(MotorAxis Axis, MotorPosition Position)
        {
            return 0;
        }
    }
}
