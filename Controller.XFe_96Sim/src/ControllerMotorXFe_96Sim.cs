/*
 * Simulates the robot motor controller, adding motor-type handling and stripper behaviour on top
 * of the motor simulation base. The motor type decides which pair of Z current settings the
 * DAC-count properties read and write. A firmware revision above 0.72 is needed for any type other
 * than NoGripper to take effect. PreMoveAction and PostMoveAction bracket each move: the first can
 * block the move or engage the stripper before a Z move, and the second releases the stripper
 * afterwards when the move was waited on. _engageStripper carries that decision from one call to
 * the other.
 */
using System;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;
namespace Controller.XFe_96Sim
{
    public class ControllerMotorXFe_96Sim:ControllerBase.ControllerMotorSimulationBase
    {
        /// <summary>
        /// Set only when PreMoveAction turned the stripper on for a Z move, so that PostMoveAction
        /// knows to turn it off.
        /// </summary>
        private bool _engageStripper;
        private MIRONO.Client.Domain.MotorType _motorType;

        public ControllerMotorXFe_96Sim(IControllerMonitoring InstrMon, IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
            _engageStripper = false;
            _motorType = MotorType.NoGripper;
        }
        public override int ZStallDACCount
        {
            get
            {
                // SPR motors use the zNew current fields and all other types use the original
                // ones. With firmware at 0.72 or below, MotorType always reads NoGripper, so the
                // original fields are used.
                if (MotorType == MIRONO.Client.Domain.MotorType.SPR)
                {
                    return InstrumentConfigurationData.CurrentSettings.zNewStallCurrent;

                }
                else
                {
                    return InstrumentConfigurationData.CurrentSettings.zStallCurrent;
                }

            }
            set
            {
                if (MotorType == MIRONO.Client.Domain.MotorType.SPR)
                {
                    InstrumentConfigurationData.CurrentSettings.zNewStallCurrent = value;
                }
                else
                {
                    InstrumentConfigurationData.CurrentSettings.zStallCurrent = value;
                }
                // Every write is persisted at once.
                SaveInstrumentConfigurationData();
            }
        }

        public override int ZOperationDACCount
        {
            get
            {
                if (MotorType == MIRONO.Client.Domain.MotorType.SPR)
                {
                    return InstrumentConfigurationData.CurrentSettings.zNewOperationCurrent;

                }
                else
                {
                    return InstrumentConfigurationData.CurrentSettings.zOperationCurrent;
                }
            }
            set
            {
                if (MotorType == MIRONO.Client.Domain.MotorType.SPR)
                {
                    InstrumentConfigurationData.CurrentSettings.zNewOperationCurrent = value;
                }
                else
                {
                    InstrumentConfigurationData.CurrentSettings.zOperationCurrent = value;

                }
                SaveInstrumentConfigurationData();
            }
        }
        public override MotorType MotorType
        {
            get
            {
                // Firmware at exactly 0.72 still reports NoGripper; only revisions strictly above
                // it return the stored type.
                if (ControllerMonitoring.XFECommunication.FirmwareRevision > 0.72)
                {
                    return _motorType;
                }
                else
                {
                    return MotorType.NoGripper;
                }
            }
            set
            {
                // Values outside the four known types throw. A valid value is silently dropped
                // when firmware is 0.72 or lower.
                if ((value != MotorType.NoGripper) && (value != MotorType.Gripper) && (value != MotorType.New) && (value != MotorType.SPR))
                {
                    throw new XFEApplicationException("Invalid Motor Type", XFEApplicationExceptionType.RobotMotorTypeOutOfBounds);
                }
                else
                {
                    if ((ControllerMonitoring.XFECommunication.FirmwareRevision > 0.72))
                    {
                        _motorType = value;
                    }
                }
            }
        }

        public override bool PreMoveAction(MotorAxis Axis, MotorPosition Position, Int64 PositionToGo)
        {
            // A true result from the base check is returned straight away, and none of the checks
            // below run.
            if (base.PreMoveAction(Axis, Position, PositionToGo))
                return true;

            // With DoorStatus set, only Z gripper moves return true here; other axes go on to the
            // cover check.
            if (ControllerMonitoring.DoorStatus)
            {
                if (Axis == MotorAxis.GRIPPER_Z_STEP)
                    return true;
            }
            // The as-cast yields null if the monitoring object is not a
            // ControllerMonitoringXFe_96Sim, and the property access then throws.
            if ((ControllerMonitoring as ControllerMonitoringXFe_96Sim).CoverStatus)
            {
                return true;
            }

            // Cleared for every move that gets past the checks above, so a flag left from an
            // earlier move does not carry into this one.
            _engageStripper = false;
            switch (Axis)
            {
                case MotorAxis.GRIPPER_R_STEP:
                    if ((ControllerMonitoring as ControllerMonitoringXFe_96Sim).StripperStatus)
                    {
                        (ControllerMonitoring as ControllerMonitoringXFe_96Sim).StripperStatus = false;
                    }
                    break;
                case MotorAxis.GRIPPER_Z_STEP:
                    Int64 ZPos = ZMotorPositionValue;
                    // The stripper engages only when gripper status, gripper sensors and stripper
                    // status are all off and the Z position is not zero.
                    if ((!(ControllerMonitoring as ControllerMonitoringXFe_96Sim).GripperStatus) && (!(ControllerMonitoring as ControllerMonitoringXFe_96Sim).GripperSensors) &&
                        (!(ControllerMonitoring as ControllerMonitoringXFe_96Sim).StripperStatus) && (ZPos != 0))
                    {
                        (ControllerMonitoring as ControllerMonitoringXFe_96Sim).StripperStatus = true;
                        _engageStripper = true;
                    }
                    break;

            }
            return false;

        }

        public override bool PostMoveAction(MotorAxis Axis, MotorPosition Position)
        {
            if (base.PostMoveAction(Axis, Position))
                return true;

            if (_engageStripper)
            {
                // When the move is not waited on, StripperStatus stays true and the flag stays set
                // until a later PreMoveAction reaches its reset.
                if (DoWaitWhileMoving)
                {
                    _engageStripper = false;
                    (ControllerMonitoring as ControllerMonitoringXFe_96Sim).StripperStatus = false;
                }
            }
            return false;
        }


    }
}
