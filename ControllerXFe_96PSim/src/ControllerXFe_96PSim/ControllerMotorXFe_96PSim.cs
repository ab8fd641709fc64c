/*
 * Simulates the 96P motor controller's EEPROM on top of the 96 simulator's motor class, keeping
 * every stored setting in private fields behind plain properties. Settings move between that store
 * and the virtual motors in two bulk directions. ReadAllSettingsFromEEPROM loads positions,
 * offsets, door time, Z currents and agitation values into the motors, and SaveAllSettingsToEEPROM
 * copies motor values back. X positions and the Z main position are stored as absolute values,
 * while the other Z positions are stored only as offsets from that main value. Name-based and
 * axis/position-based accessors let the user interface read or write single entries, and
 * exceptions inside any of them are published as errors instead of being thrown.
 */
using System;
using System.Linq;
using Xfe.Instrument.Controller.Exceptions;
using Xfe.Instrument.Controller.Enums;

using MIRONO.Client.Domain;
using CommonServiceLocator;
using MIRONO.Infrastructure;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using System.Timers;
using MIRONO.Infrastructure.Instrument.Controller;

namespace ControllerXFe_96PSim
{
    public class ControllerMotorXFe_96PSim : Controller.XFe_96Sim.ControllerMotorXFe_96Sim
    {
        /// <summary>
        /// Passes the monitoring controller and configuration service straight to the base; every
        /// catch block below publishes its error through ControllerMonitoring.XFECommunication.
        /// </summary>
        public ControllerMotorXFe_96PSim(MIRONO.Infrastructure.Instrument.Controller.IControllerMonitoring InstrMon,
                                         MIRONO.Infrastructure.Interfaces.Services.IConfigurationService configurationService)
            : base(InstrMon, configurationService)
        {
        }
        #region EEPROM Support (SRS 2.4.4.9 EEPROM)

        /// <summary>
        /// All fields start at 0. IsEEPROMEmpty treats a zero Z main position as meaning that
        /// nothing has been stored yet.
        /// </summary>
        private long _XMeasure_EEPROM;
        private long _XLoad_EEPROM;
        private long _XBarcode_EEPROM;
        /// <summary>
        /// ReadPositionFromEEPROM and SavePositionToEEPROM both map the Z DropBarcode position to
        /// this field.
        /// </summary>
        private long _ZMain_EEPROM;
        private long _ZBottomMixOffste_EEPROM;
        private long _ZInjectOffset_EEPROM;
        private long _ZWaitOffset_EEPROM;
        private long _ZMeasureOffset_EEPROM;
        private long _ZLoadOffset_EEPROM;
        private long _ZStripOffset_EEPROM;
        /// <summary>
        /// These three fields are ints, unlike the long position fields; SaveSettingToEEPROM needs
        /// a boxed int for these three names and a boxed long for the others.
        /// </summary>
        private int _maximumDoorOpenTimeEEPROM;
        private int _zStallCurrentEEPROM;
        private int _zOperationCurrentEEPROM;
        /// <summary>
        /// Agitation settings are stored as longs and are copied to and from AgitationDwellTime,
        /// AgitationStrokeLength and AgitationSpeed in the bulk read and save.
        /// </summary>
        private long _mixDwellTimeEEPROM;
        private long _mixStrokeLengthEEPROM;
        private long _mixSpeedEEPROM;

        /// <summary>
        /// These properties are direct get/set wrappers with no validation or range checks, so any
        /// value of the field's type is accepted.
        /// </summary>
        public long XMeasurePosEEPROM
        {
            get
            {
                return _XMeasure_EEPROM;
            }
            set
            {
                _XMeasure_EEPROM = value;
            }
        }

        public long XLoadPosEEPROM
        {
            get
            {
                return _XLoad_EEPROM;
            }
            set
            {
                _XLoad_EEPROM = value;
            }
        }

        public long XBarcodePosEEPROM
        {
            get
            {
                return _XBarcode_EEPROM;
            }
            set
            {
                _XBarcode_EEPROM = value;
            }
        }

        public long ZStripPosOffsetEEPROM
        {
            get
            {
                return _ZStripOffset_EEPROM;
            }
            set
            {
                _ZStripOffset_EEPROM = value;
            }
        }

        public long ZMeasurePosOffsetEEPROM
        {
            get
            {
                return _ZMeasureOffset_EEPROM;
            }
            set
            {
                _ZMeasureOffset_EEPROM = value;
            }
        }

        public long ZLoadPosOffsetEEPROM
        {
            get
            {
                return _ZLoadOffset_EEPROM;
            }
            set
            {
                _ZLoadOffset_EEPROM = value;
            }
        }

        public long ZWaitPosOffsetEEPROM
        {
            get
            {
                return _ZWaitOffset_EEPROM;
            }
            set
            {
                _ZWaitOffset_EEPROM = value;
            }
        }

        public long ZInjectPosOffsetEEPROM
        {
            get
            {
                return _ZInjectOffset_EEPROM;
            }
            set
            {
                _ZInjectOffset_EEPROM = value;
            }
        }

        public long ZBottomMixOffsetEEPROM
        {
            get
            {
                return _ZBottomMixOffste_EEPROM;
            }
            set
            {
                _ZBottomMixOffste_EEPROM = value;
            }
        }

        /// <summary>
        /// Holds the absolute Z reference; ReadAllSettingsFromEEPROM adds each Z offset to it to
        /// rebuild the absolute Z positions.
        /// </summary>
        public long ZMainPosEEPROM
        {
            get
            {
                return _ZMain_EEPROM;
            }
            set
            {
                _ZMain_EEPROM = value;
            }
        }

        public int MaximumDoorOpenTimeEEPROM
        {
            get
            {
                return _maximumDoorOpenTimeEEPROM;
            }
            set
            {
                _maximumDoorOpenTimeEEPROM = value;
            }
        }

        /// <summary>
        /// Loaded into ZStallDACCount by ReadAllSettingsFromEEPROM.
        /// </summary>
        public int ZStallCurrentEEPROM
        {
            get
            {
                return _zStallCurrentEEPROM;
            }
            set
            {
                _zStallCurrentEEPROM = value;
            }
        }

        /// <summary>
        /// Loaded into ZOperationDACCount by ReadAllSettingsFromEEPROM.
        /// </summary>
        public int ZOperationCurrentEEPROM
        {
            get
            {
                return _zOperationCurrentEEPROM;
            }
            set
            {
                _zOperationCurrentEEPROM = value;
            }
        }

        public long MixDwellTimeEEPROM
        {
            get
            {
                return _mixDwellTimeEEPROM;
            }
            set
            {
                _mixDwellTimeEEPROM = value;
            }
        }

        public long MixStrokeLengthEEPROM
        {
            get
            {
                return _mixStrokeLengthEEPROM;
            }
            set
            {
                _mixStrokeLengthEEPROM = value;
            }
        }

        public long MixSpeedEEPROM
        {
            get
            {
                return _mixSpeedEEPROM;
            }
            set
            {
                _mixSpeedEEPROM = value;
            }
        }

        /// <summary>
        /// This method checks the contents of the EEPROM to see if it has been set.
        /// This method checks the contents of a unique EEPROM parameter to verify that it has been set.  If it has useful information it returns false.
        /// </summary>
        /// <returns>True if the EEPROM is empty and doesn't have useful data, otherwise returns false.</returns>
        public override bool IsEEPROMEmpty()
        {
            try
            {
                // Only the Z main value is checked, so a fresh instance, or one where ZMain was
                // written as 0, reports empty even if other fields hold values.
                if (ReadPositionFromEEPROM(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.DropBarcode) == 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // On an exception the error is published and false is returned, so the caller sees
                // the same answer as for a populated EEPROM.
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_96PSim (IsEEPROMEmpty) Exception {0} ", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// This method reads all the information in the EEPROM and sets it in the virtual motors.
        /// </summary>
        public override void ReadAllSettingsFromEEPROM()
        {
            try
            {
                long position;
                // X positions are absolute and are set directly from their stored values.
                position = ReadPositionFromEEPROM(MIRONO.Client.Domain.MotorAxis.X, MIRONO.Client.Domain.MotorPosition.Measure);
                SetMotorPositionValue(MIRONO.Client.Domain.MotorAxis.X, MIRONO.Client.Domain.MotorPosition.Measure, position, true);
                position = ReadPositionFromEEPROM(MIRONO.Client.Domain.MotorAxis.X, MIRONO.Client.Domain.MotorPosition.Load);
                SetMotorPositionValue(MIRONO.Client.Domain.MotorAxis.X, MIRONO.Client.Domain.MotorPosition.Load, position, true);
                position = ReadPositionFromEEPROM(MIRONO.Client.Domain.MotorAxis.X, MIRONO.Client.Domain.MotorPosition.Barcode);
                SetMotorPositionValue(MIRONO.Client.Domain.MotorAxis.X, MIRONO.Client.Domain.MotorPosition.Barcode, position, true);

                // The Z main value must be read before any offset, because each following Z
                // position is computed from it.
                position = ReadPositionFromEEPROM(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.DropBarcode);
                SetMotorPositionValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.DropBarcode, position, true);
                long offset;
                // Each Z offset is applied twice: it is stored on the motor as the offset and also
                // used to set the absolute position.
                offset = ReadOffsetFromEEPROM(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.BottomMix);
                SetMotorPositionOffsetValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.BottomMix, offset, true);
                // position still holds the Z main value and is not reassigned inside the Z block,
                // so all six Z positions share one base. Example: main 10000 and a BottomMix
                // offset of -250 give a BottomMix position of 9750.
                SetMotorPositionValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.BottomMix, position + offset, true);
                offset = ReadOffsetFromEEPROM(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Inject);
                SetMotorPositionOffsetValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Inject, offset, true);
                SetMotorPositionValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Inject, position + offset, true);
                offset = ReadOffsetFromEEPROM(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Wait);
                SetMotorPositionOffsetValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Wait, offset, true);
                SetMotorPositionValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Wait, position + offset, true);
                offset = ReadOffsetFromEEPROM(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Measure);
                SetMotorPositionOffsetValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Measure, offset, true);
                SetMotorPositionValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Measure, position + offset, true);
                offset = ReadOffsetFromEEPROM(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Load);
                SetMotorPositionOffsetValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Load, offset, true);
                SetMotorPositionValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Load, position + offset, true);
                offset = ReadOffsetFromEEPROM(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Strip);
                SetMotorPositionOffsetValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Strip, offset, true);
                SetMotorPositionValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Strip, position + offset, true);
                // Door time and the two Z currents are int properties, so they pass through an int
                // before assignment; the currents are set on the motor as DAC counts.
                int tmp;
                tmp = MaximumDoorOpenTimeEEPROM;
                MaximumDoorOpenTime = tmp;
                tmp = ZStallCurrentEEPROM;
                ZStallDACCount = tmp;
                tmp = ZOperationCurrentEEPROM;
                ZOperationDACCount = tmp;

                AgitationDwellTime = MixDwellTimeEEPROM;
                AgitationStrokeLength = MixStrokeLengthEEPROM;
                AgitationSpeed = MixSpeedEEPROM;
            }
            catch (Exception ex)
            {
                // Any exception skips the remaining steps, so settings after the failing one keep
                // their previous motor values; the error is published rather than thrown.
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_96P (ReadAllSettingsFromEEPROM) Exception {0} ", ex.Message);
            }
        }
        /// <summary>
        /// This method saves all the settings in the virtual motors to the EEPROM
        /// </summary>
        public override void SaveAllSettingsToEEPROM()
        {
            try
            {
                long position;
                // The save mirrors the read: X positions and the Z main position are written back
                // as absolute values.
                position = GetMotorPositionValue(MIRONO.Client.Domain.MotorAxis.X, MIRONO.Client.Domain.MotorPosition.Measure);
                SavePositionToEEPROM(MIRONO.Client.Domain.MotorAxis.X, MIRONO.Client.Domain.MotorPosition.Measure, position);
                position = GetMotorPositionValue(MIRONO.Client.Domain.MotorAxis.X, MIRONO.Client.Domain.MotorPosition.Load);
                SavePositionToEEPROM(MIRONO.Client.Domain.MotorAxis.X, MIRONO.Client.Domain.MotorPosition.Load, position);
                position = GetMotorPositionValue(MIRONO.Client.Domain.MotorAxis.X, MIRONO.Client.Domain.MotorPosition.Barcode);
                SavePositionToEEPROM(MIRONO.Client.Domain.MotorAxis.X, MIRONO.Client.Domain.MotorPosition.Barcode, position);

                position = GetMotorPositionValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.DropBarcode);
                SavePositionToEEPROM(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.DropBarcode, position);
                long offset;
                // Only offsets are stored for the other Z positions, not their absolute values, so
                // a later ReadAllSettingsFromEEPROM rebuilds them from the saved main position
                // plus these offsets.
                offset = (GetMotorPositionOffsetValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.BottomMix));
                SaveOffsetToEEPROM(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.BottomMix, offset);
                offset = (GetMotorPositionOffsetValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Inject));
                SaveOffsetToEEPROM(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Inject, offset);
                offset = (GetMotorPositionOffsetValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Wait));
                SaveOffsetToEEPROM(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Wait, offset);
                offset = (GetMotorPositionOffsetValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Measure));
                SaveOffsetToEEPROM(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Measure, offset);
                offset = (GetMotorPositionOffsetValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Load));
                SaveOffsetToEEPROM(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Load, offset);
                offset = (GetMotorPositionOffsetValue(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Strip));
                SaveOffsetToEEPROM(MIRONO.Client.Domain.MotorAxis.Z, MIRONO.Client.Domain.MotorPosition.Strip, offset);
                // Door time and agitation values are copied back from the motor properties into
                // their EEPROM fields.
                MaximumDoorOpenTimeEEPROM = MaximumDoorOpenTime;
                MixDwellTimeEEPROM = AgitationDwellTime;
                MixStrokeLengthEEPROM = AgitationStrokeLength;
                MixSpeedEEPROM = AgitationSpeed;
            }
            catch (Exception ex)
            {
                // Failures are published and swallowed; fields written before the failure keep
                // their new values, while later ones are untouched.
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_96P (ReadAllSettingsFromEEPROM) Exception {0} ", ex.Message);
            }
        }
        /// <summary>
        /// Reads any general setting from EEPROM. This method is provided because most editable fields are stored and defined by name in the user interface.
        /// This is a generic method that allows the user interface to request EEPROM positions by name so that the UI doesn't have to adapt to a specific instrument.
        /// </summary>
        /// <param name="Name">The name of the setting requested.</param>
        /// <returns>The value of the setting as an object</returns>
        public override object ReadSettingFromEEPROM(string Name)
        {
            try
            {
                // Names are matched exactly and case-sensitively and agree with those in
                // SaveSettingToEEPROM. The boxed type follows the field: "ZMain" returns a boxed
                // long, "ZStallCurrent" a boxed int, and any unknown name a boxed int 0, so
                // callers must unbox to the matching type.
                switch (Name)
                {
                    case "XMeasure":
                        return XMeasurePosEEPROM;
                    case "XBarcode":
                        return XBarcodePosEEPROM;
                    case "XLoad":
                        return XLoadPosEEPROM;
                    case "ZMain":
                        return ZMainPosEEPROM;
                    case "ZMeasureOffset":
                        return ZMeasurePosOffsetEEPROM;
                    case "ZLoadOffset":
                        return ZLoadPosOffsetEEPROM;
                    case "ZStripOffset":
                        return ZStripPosOffsetEEPROM;
                    case "ZWaitOffset":
                        return ZWaitPosOffsetEEPROM;
                    case "ZInjectOffset":
                        return ZInjectPosOffsetEEPROM;
                    case "ZBottomMixOffset":
                        return ZBottomMixOffsetEEPROM;
                    case "MaximumDoorOpenTime":
                        return MaximumDoorOpenTimeEEPROM;
                    case "ZStallCurrent":
                        return ZStallCurrentEEPROM;
                    case "ZOperationCurrent":
                        return ZOperationCurrentEEPROM;
                    case "MixDwellTime":
                        return MixDwellTimeEEPROM;
                    case "MixStrokeLength":
                        return MixStrokeLengthEEPROM;
                    case "MixSpeed":
                        return MixSpeedEEPROM;
                    default:
                        return 0;
                }
            }
            catch (Exception ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_96P (ReadSettingFromEEPROM) Exception {0} ", ex.Message);
                return 0;
            }
        }
        /// <summary>
        /// Writes any general setting to EEPROM. This method is provided because most editable fields are stored and defined by name in the user interface.
        /// This is a generic method that allows the user interface to request EEPROM writes by name so that the UI doesn't have to adapt to a specific instrument.
        /// </summary>
        /// <param name="Name">The name of the setting to write.</param>
        /// <param name="Value"></param>
        public override void SaveSettingToEEPROM(string Name, object Value)
        {
            try
            {
                // Each cast unboxes, so Value must hold exactly the field's type. A boxed int
                // passed for "XMeasure" throws InvalidCastException and a null throws
                // NullReferenceException; both are caught and published, and the field keeps its
                // old value. Unknown names are ignored without an error.
                switch (Name)
                {
                    case "XMeasure":
                        XMeasurePosEEPROM = (long)Value;
                        break;
                    case "XBarcode":
                        XBarcodePosEEPROM = (long)Value;
                        break;
                    case "XLoad":
                        XLoadPosEEPROM = (long)Value;
                        break;
                    case "ZMain":
                        ZMainPosEEPROM = (long)Value;
                        break;
                    case "ZMeasureOffset":
                        ZMeasurePosOffsetEEPROM = (long)Value;
                        break;
                    case "ZLoadOffset":
                        ZLoadPosOffsetEEPROM = (long)Value;
                        break;
                    case "ZStripOffset":
                        ZStripPosOffsetEEPROM = (long)Value;
                        break;
                    case "ZWaitOffset":
                        ZWaitPosOffsetEEPROM = (long)Value;
                        break;
                    case "ZInjectOffset":
                        ZInjectPosOffsetEEPROM = (long)Value;
                        break;
                    case "ZBottomMixOffset":
                        ZBottomMixOffsetEEPROM = (long)Value;
                        break;
                    case "MaximumDoorOpenTime":
                        MaximumDoorOpenTimeEEPROM = (int)Value;
                        break;
                    case "ZStallCurrent":
                        ZStallCurrentEEPROM = (int)Value;
                        break;
                    case "ZOperationCurrent":
                        ZOperationCurrentEEPROM = (int)Value;
                        break;
                    case "MixDwellTime":
                        MixDwellTimeEEPROM = (long)Value;
                        break;
                    case "MixStrokeLength":
                        MixStrokeLengthEEPROM = (long)Value;
                        break;
                    case "MixSpeed":
                        MixSpeedEEPROM = (long)Value;
                        break;
                }
            }
            catch (Exception ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_96P (SaveSettingToEEPROM) Exception {0} ", ex.Message);
            }
        }
        /// <summary>
        /// This method is used to save motor positions to EEPROM.
        /// </summary>
        /// <param name="Axis">The axis to save.</param>
        /// <param name="Position">The position to save.</param>
        /// <param name="Value">The value to save.</param>
        public override void SavePositionToEEPROM(MIRONO.Client.Domain.MotorAxis Axis, MIRONO.Client.Domain.MotorPosition Position, long Value)
        {
            try
            {
                // Only X Measure, Load and Barcode and Z DropBarcode are stored; any other axis or
                // position is ignored without an error.
                switch (Axis)
                {
                    case MIRONO.Client.Domain.MotorAxis.X:
                        switch (Position)
                        {
                            case MIRONO.Client.Domain.MotorPosition.Measure: XMeasurePosEEPROM = Value; break;
                            case MIRONO.Client.Domain.MotorPosition.Load: XLoadPosEEPROM = Value; break;
                            case MIRONO.Client.Domain.MotorPosition.Barcode: XBarcodePosEEPROM = Value; break;
                        }
                        break;
                    case MIRONO.Client.Domain.MotorAxis.Z:
                        switch (Position)
                        {
                            // Z DropBarcode goes into the Z main field, the base from which the Z
                            // offsets are measured.
                            case MIRONO.Client.Domain.MotorPosition.DropBarcode: ZMainPosEEPROM = Value; break;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_96P (SavePositionToEEPROM) Exception {0} ", ex.Message);
            }
        }
        /// <summary>
        /// This method is used to read a motor position from EEPROM.
        /// </summary>
        /// <param name="Axis"></param>
        /// <param name="Position"></param>
        /// <returns></returns>
        public override long ReadPositionFromEEPROM(MIRONO.Client.Domain.MotorAxis Axis, MIRONO.Client.Domain.MotorPosition Position)
        {
            try
            {
                // Mirrors SavePositionToEEPROM: combinations without a case break out of the
                // switch and fall to the final return.
                switch (Axis)
                {
                    case MIRONO.Client.Domain.MotorAxis.X:
                        switch (Position)
                        {
                            case MIRONO.Client.Domain.MotorPosition.Measure: return XMeasurePosEEPROM;
                            case MIRONO.Client.Domain.MotorPosition.Load: return XLoadPosEEPROM;
                            case MIRONO.Client.Domain.MotorPosition.Barcode: return XBarcodePosEEPROM;
                        }
                        break;
                    case MIRONO.Client.Domain.MotorAxis.Z:
                        switch (Position)
                        {
                            case MIRONO.Client.Domain.MotorPosition.DropBarcode: return ZMainPosEEPROM;
                        }
                        break;
                }
                // Returning 0 for an unsupported combination makes it look the same as a stored
                // zero, which IsEEPROMEmpty reads as empty when the request is for Z DropBarcode.
                return 0;
            }
            catch (Exception ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_96P (ReadPositionFromEEPROM) Exception {0} ", ex.Message);
                return 0;
            }
        }
        /// <summary>
        /// This method is used to save a motor position offset to the EEPROM
        /// </summary>
        /// <param name="Axis">The axis being saved.</param>
        /// <param name="Position">The position being saved.</param>
        /// <param name="Value">The value getting saved.</param>
        public virtual void SaveOffsetToEEPROM(MIRONO.Client.Domain.MotorAxis Axis, MIRONO.Client.Domain.MotorPosition Position, long Value)
        {
            try
            {
                // Offsets exist only for the Z axis and these six positions; X-axis requests and
                // other positions are ignored without an error.
                switch (Axis)
                {
                    case MIRONO.Client.Domain.MotorAxis.Z:
                        switch (Position)
                        {
                            case MIRONO.Client.Domain.MotorPosition.BottomMix: ZBottomMixOffsetEEPROM = Value; break;
                            case MIRONO.Client.Domain.MotorPosition.Inject: ZInjectPosOffsetEEPROM = Value; break;
                            case MIRONO.Client.Domain.MotorPosition.Wait: ZWaitPosOffsetEEPROM = Value; break;
                            case MIRONO.Client.Domain.MotorPosition.Measure: ZMeasurePosOffsetEEPROM = Value; break;
                            case MIRONO.Client.Domain.MotorPosition.Load: ZLoadPosOffsetEEPROM = Value; break;
                            case MIRONO.Client.Domain.MotorPosition.Strip: ZStripPosOffsetEEPROM = Value; break;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_96P (SaveOffsetToEEPROM) Exception {0} ", ex.Message);
            }
        }
        /// <summary>
        /// This method is used to read a motor position offset from EEPROM.
        /// </summary>
        /// <param name="Axis">The axis being read.</param>
        /// <param name="Position">The position being read</param>
        /// <returns>The value of the offset</returns>
        public virtual long ReadOffsetFromEEPROM(MIRONO.Client.Domain.MotorAxis Axis, MIRONO.Client.Domain.MotorPosition Position)
        {
            try
            {
                // Unlisted combinations return 0, and ReadAllSettingsFromEEPROM would then add
                // that 0 to the Z main value.
                switch (Axis)
                {
                    case MIRONO.Client.Domain.MotorAxis.Z:
                        switch (Position)
                        {
                            case MIRONO.Client.Domain.MotorPosition.BottomMix: return ZBottomMixOffsetEEPROM;
                            case MIRONO.Client.Domain.MotorPosition.Inject: return ZInjectPosOffsetEEPROM;
                            case MIRONO.Client.Domain.MotorPosition.Wait: return ZWaitPosOffsetEEPROM;
                            case MIRONO.Client.Domain.MotorPosition.Measure: return ZMeasurePosOffsetEEPROM;
                            case MIRONO.Client.Domain.MotorPosition.Load: return ZLoadPosOffsetEEPROM;
                            case MIRONO.Client.Domain.MotorPosition.Strip: return ZStripPosOffsetEEPROM;
                        }
                        break;
                }
                return 0;
            }
            catch (Exception ex)
            {
                ControllerMonitoring.XFECommunication.PublishError("ControllerMotorXFe_96P (ReadOffsetFromEEPROM) Exception {0} ", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Fetches the simulator motor-initialization setting from the configuration service before
        /// base initialization runs, and returns the base result unchanged.
        /// </summary>
        public override bool Initialize()
        {
            ConfigurationService.Get<bool>(ConfigurationSetting.SIMULATOR_MAPPING_MOTOR_INIT_MEAS);

            return base.Initialize();
        }
        #endregion
    }
}
