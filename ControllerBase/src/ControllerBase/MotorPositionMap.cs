/*
 * Folds the many enum spellings the controllers use into a small common vocabulary. IsX and IsZ
 * sort a MotorAxis value into the tray group or the probe group. Slot reduces any MotorPosition
 * spelling to one of the POS_ slot values. The class keeps no state and each method is a pure
 * switch, so the three can be called in any order and their answers combined freely.
 */
using MIRONO.Client.Domain;

namespace ControllerBase
{
    /// <summary>
    /// The controllers name the tray (X) and probe (Z) axes and their stored positions in several
    /// ways; this maps each name onto the axis and the stored position slot it stands for.
    /// </summary>
    internal static class MotorPositionMap
    {
        /// <summary>
        /// Returns true only for the spellings listed here; every other value falls to default and
        /// gives false. The IsX and IsZ case lists share no name.
        /// </summary>
        public static bool IsX(MotorAxis axis)
        {
            // A new MotorAxis spelling has to be added here or in IsZ; otherwise it reaches
            // default and is treated as neither the X nor the Z axis.
            switch (axis)
            {
                case MotorAxis.AXIS_X:
                case MotorAxis.X:
                case MotorAxis.XAxis:
                case MotorAxis.XMotor:
                case MotorAxis.MotorAxisX:
                case MotorAxis.MAXIS_X:
                case MotorAxis.Motor_X:
                case MotorAxis.Tray:
                case MotorAxis.TRAY:
                case MotorAxis.TrayMotor:
                case MotorAxis.PlateTray:
                case MotorAxis.THERMAL_TRAY:
                case MotorAxis.Y_MOTOR_AXIS:
                case MotorAxis.Selector:
                case MotorAxis.MotorAxisMainDriveMotor:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Works like IsX for the probe group. A value named in neither list makes both methods
        /// return false, so callers have to handle an axis that is neither X nor Z.
        /// </summary>
        public static bool IsZ(MotorAxis axis)
        {
            switch (axis)
            {
                case MotorAxis.AXIS_Z:
                case MotorAxis.Z:
                case MotorAxis.ZAxis:
                case MotorAxis.ZMotor:
                case MotorAxis.Z_MOTOR_AXIS:
                case MotorAxis.PROBES:
                case MotorAxis.Probes:
                case MotorAxis.MotorAxisGripperElevator:
                case MotorAxis.MotorAxisHomingAndTipStripping:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The stored position slot a name stands for (POS_Home, POS_Load, ...), or POS_Unknown.
        /// </summary>
        public static MotorPosition Slot(MotorAxis axis, MotorPosition position)
        {
            // The switch is on position. For example, Slot(axis, MotorPosition.ZMotorUp) lands in
            // the first group and returns POS_Home, while ZMotorDown lands in the measure group
            // and returns POS_Measure.
            switch (position)
            {
                case MotorPosition.POS_Home:
                case MotorPosition.POS_FastHome:
                case MotorPosition.HOME_POS:
                case MotorPosition.Home:
                case MotorPosition.HomePosition:
                case MotorPosition.XHomePosition:
                case MotorPosition.Zero:
                case MotorPosition.Closed:
                case MotorPosition.CLOSED:
                case MotorPosition.CLOSE:
                case MotorPosition.Up:
                case MotorPosition.UP_POSITION:
                case MotorPosition.Z_UP:
                case MotorPosition.ZMotorUp:
                case MotorPosition.ZMotorPositionUp:
                    // Up, Closed and Zero spellings share the home slot with Home itself, so any
                    // of them reads or writes the same stored home value.
                    return MotorPosition.POS_Home;
                case MotorPosition.POS_Load:
                case MotorPosition.Load:
                case MotorPosition.XFeLoadPosition:
                case MotorPosition.XLoadPosition:
                case MotorPosition.MPOSITION_X_LOAD:
                case MotorPosition.MPOSITION_Y_LOAD:
                case MotorPosition.Open:
                case MotorPosition.OPEN:
                case MotorPosition.OPEN_POSITION:
                case MotorPosition.OpenWide:
                case MotorPosition.EJECT:
                case MotorPosition.EJECT_POS:
                case MotorPosition.Eject:
                case MotorPosition.XEjectPosition:
                case MotorPosition.Out:
                case MotorPosition.Unload:
                case MotorPosition.ArmLoad:
                    // Open, eject, unload and out spellings all resolve to the load slot, so one
                    // stored value serves every one of these names.
                    return MotorPosition.POS_Load;
                case MotorPosition.POS_Measure:
                case MotorPosition.Measure:
                case MotorPosition.MEASURE_POS:
                case MotorPosition.MPOSITION_X_MEASURE:
                case MotorPosition.MPOSITION_Y_MEASURE:
                case MotorPosition.THERMO_POSITION:
                case MotorPosition.Thermal:
                case MotorPosition.InThermal:
                case MotorPosition.In:
                case MotorPosition.Plate:
                case MotorPosition.ZMotorDown:
                case MotorPosition.ZMotorPositionDown:
                    // Thermal, In, Plate and probe-down spellings resolve to the measure slot. For
                    // example, Slot(axis, MotorPosition.InThermal) returns POS_Measure.
                    return MotorPosition.POS_Measure;
                case MotorPosition.POS_Barcode:
                case MotorPosition.Barcode:
                case MotorPosition.BarcodeReadPosition:
                case MotorPosition.BarcodeReader:
                case MotorPosition.MPOSITION_X_BARCODE:
                case MotorPosition.MPOSITION_Y_BARCODE:
                case MotorPosition.ReadCartridge:
                case MotorPosition.Read:
                    return MotorPosition.POS_Barcode;
                case MotorPosition.POS_Strip:
                case MotorPosition.Strip:
                case MotorPosition.MPOSITION_Y_STRIP:
                    return MotorPosition.POS_Strip;
                case MotorPosition.POS_Inject:
                case MotorPosition.Inject:
                case MotorPosition.ZInjectPosition:
                case MotorPosition.MPOSITION_Y_INJECT:
                    return MotorPosition.POS_Inject;
                case MotorPosition.POS_Wait:
                case MotorPosition.Wait:
                case MotorPosition.WaitPosition:
                case MotorPosition.ZWaitPosition:
                case MotorPosition.MPOSITION_Y_WAIT:
                    return MotorPosition.POS_Wait;
                case MotorPosition.POS_BottomMix:
                case MotorPosition.BottomMix:
                case MotorPosition.Bottom:
                case MotorPosition.ZMixPosition:
                case MotorPosition.Mix1:
                case MotorPosition.Mix2:
                case MotorPosition.POS_AGITATE:
                    // Mix1, Mix2 and POS_AGITATE all return POS_BottomMix, so these names can no
                    // longer be told apart once they have been mapped.
                    return MotorPosition.POS_BottomMix;
                case MotorPosition.POS_Main:
                case MotorPosition.Main:
                    return MotorPosition.POS_Main;
                case MotorPosition.POS_DetectCartridge:
                case MotorPosition.Detect:
                    return MotorPosition.POS_DetectCartridge;
                // Any spelling not listed above returns POS_Unknown, and so does POS_Unknown
                // itself. Callers can test for POS_Unknown to detect an unmapped name, since this
                // method never throws.
                default:
                    return MotorPosition.POS_Unknown;
            }
        }
    }
}
