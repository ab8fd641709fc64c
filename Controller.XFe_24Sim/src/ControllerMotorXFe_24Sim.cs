/*
 * Simulates the motor controller, choosing Z-axis current settings by motor type and gating moves
 * on jam, door, cover and base checks. PreMoveAction and PostMoveAction bracket each move. Before
 * a gripper-elevator move with the gripper and stripper idle, the pre-move step sets the
 * monitoring simulator's StripperStatus, and the post-move step clears it again. The
 * _engageStripper flag carries that decision from the pre-move call to the post-move call. The
 * motor type can be changed only when the reported firmware revision is above 0.72.
 */
using System;
using System.ComponentModel.Composition;
using ControllerBase;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces.Services;
using Xfe.Instrument.Controller.Enums;
using Xfe.Instrument.Controller.Exceptions;

namespace Controller.XFe_24Sim
{
    public class ControllerMotorXFe_24Sim : ControllerMotorSimulationBase
    {
        private bool _engageStripper;
        private MotorType _motorType;
        private bool _cartridgeIsJammed;
        public ControllerMotorXFe_24Sim(IControllerMonitoring InstrMon, IConfigurationService configurationService) : base(InstrMon, configurationService)
        {
            _engageStripper = false;
            _motorType = MotorType.XFE_24;
        }

        /// <summary>
        /// NEW_PELE uses the zNew stall setting and every other type uses the regular one. The
        /// setter writes the matching field and saves the configuration at once.
        /// </summary>
        public override int ZStallDACCount
        {
            get
            {
                if (MotorType == MotorType.NEW_PELE)
                    return InstrumentConfigurationData.CurrentSettings.zNewStallCurrent;
                else
                    return InstrumentConfigurationData.CurrentSettings.zStallCurrent;
            }
            set
            {
                if (MotorType == MotorType.NEW_PELE)
                    InstrumentConfigurationData.CurrentSettings.zNewStallCurrent = value;
                else
                    InstrumentConfigurationData.CurrentSettings.zStallCurrent = value;

                SaveInstrumentConfigurationData();
            }
        }

        /// <summary>
        /// Same type-based choice and immediate save as ZStallDACCount, applied to the operating
        /// current.
        /// </summary>
        public override int ZOperationDACCount
        {
            get
            {
                if (MotorType == MotorType.NEW_PELE)
                    return InstrumentConfigurationData.CurrentSettings.zNewOperationCurrent;
                else
                    return InstrumentConfigurationData.CurrentSettings.zOperationCurrent;
            }
            set
            {
                if (MotorType == MotorType.NEW_PELE)
                    InstrumentConfigurationData.CurrentSettings.zNewOperationCurrent = value;
                else
                    InstrumentConfigurationData.CurrentSettings.zOperationCurrent = value;
                SaveInstrumentConfigurationData();
            }
        }
        /// <summary>
        /// With firmware at or below 0.72, the getter reports XFE_24 whatever was stored, and the
        /// setter validates but does not store, so a set has no visible effect. Values outside the
        /// four listed types still throw.
        /// </summary>
        public override MotorType MotorType
        {
            get
            {
                if(ControllerMonitoring.XFECommunication.FirmwareRevision>0.72)
                    return _motorType;
                return MotorType.XFE_24;
            }
            set
            {
                if (value != MotorType.XFE_24 && value != MotorType.OLD_PELE
                    && value != MotorType.NEW_PELE && value != MotorType.OLD_XFE)
                    throw new XFEApplicationException("Invalid Motor Type", XFEApplicationExceptionType.MotorSimulationException);

                if (ControllerMonitoring.XFECommunication.FirmwareRevision > 0.72)
                    _motorType = value;
            }
        }
        /// <summary>
        /// Returns true at the first blocking condition, checked in this order: jammed cartridge,
        /// base pre-move check, open door on a main-drive move, then cover status.
        /// ControllerMonitoring must be a ControllerMonitoringXFe_24Sim; otherwise the as-casts
        /// yield null and the property access throws.
        /// </summary>
        public override bool PreMoveAction(MotorAxis Axis, MotorPosition Position, long PositionToGo)
        {
            if (CartridgeIsJammed)
                return true;
            if (base.PreMoveAction(Axis, Position, PositionToGo))
                return true;
            if (ControllerMonitoring.DoorStatus && Axis == MotorAxis.MotorAxisMainDriveMotor)
                return true;
            if ((ControllerMonitoring as ControllerMonitoringXFe_24Sim).CoverStatus)
                return true;
            // Cleared on every pass that gets this far, so a flag left over from a move that did
            // not wait does not carry into this one.
            _engageStripper = false;
            switch (Axis)
            {
                case MotorAxis.MotorAxisHomingAndTipStripping:
                    {
                          if ((ControllerMonitoring as ControllerMonitoringXFe_24Sim).StripperStatus)
                            (ControllerMonitoring as ControllerMonitoringXFe_24Sim).StripperStatus = false;
                        break;
                    }
                case MotorAxis.MotorAxisGripperElevator:
                    { 
                        // Engages the stripper only when gripper status, gripper sensors and
                        // stripper are all off and Z is not at position 0. Because the sensors
                        // mirror gripper status in the monitoring simulator, the two gripper tests
                        // agree.
                        if (!(ControllerMonitoring as ControllerMonitoringXFe_24Sim).GripperStatus && !(ControllerMonitoring as ControllerMonitoringXFe_24Sim).GripperSensors && !(ControllerMonitoring as ControllerMonitoringXFe_24Sim).StripperStatus && ZMotorPositionValue != 0)
                        {
                            (ControllerMonitoring as ControllerMonitoringXFe_24Sim).StripperStatus = true;
                            _engageStripper = true;
                        }
                        break;
                    }

            }
            return false;
        }
        public override bool PostMoveAction(MotorAxis Axis, MotorPosition Position)
        {
            if (base.PostMoveAction(Axis, Position))
                return true;

            // The stripper is released only if this class engaged it and the move waited to
            // finish. Otherwise StripperStatus stays true until something else clears it, such as
            // a homing move.
            if (_engageStripper && DoWaitWhileMoving)
            {
                _engageStripper = false;
                (ControllerMonitoring as ControllerMonitoringXFe_24Sim).StripperStatus = false;
            }

            return false;
        }
        /// <summary>
        /// When set, every PreMoveAction returns true before any other check.
        /// </summary>
        public bool CartridgeIsJammed { get => _cartridgeIsJammed; set => _cartridgeIsJammed = value; }
    }
}
