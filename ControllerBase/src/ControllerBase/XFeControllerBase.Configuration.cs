/*
 * Handles the instrument controller's configuration and consumable checks: reloading settings and
 * filling in missing hardware defaults, keeping the pre-calibration step settings in step with the
 * stored instrument configuration, and filling O2 and pH data modifiers from barcode, cartridge
 * and plate data. It also checks cartridges and plates against the instrument and the current
 * assay, and brackets each action with StartAction and EndAction to set and clear the busy state
 * and publish status events. Changes go into InstrumentConfigurationData and are persisted through
 * _configurationService.SaveInstrumentConfigurationData. Most plate and cartridge lookups return a
 * fixed fallback when their service is null, and most swap an empty plate type for
 * GetDefaultPlateType().
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Model;
using ControllerBase;

namespace ControllerBase
{
    public abstract partial class XFeControllerBase
    {
        #region Construction/Initialization

        /// <summary>
        /// Reloads the general and instrument configuration, then applies the
        /// temperature-monitoring settings and asks each subsystem to fill in its defaults. Each
        /// Init* call returns true when it changed something, so a single save at the end covers
        /// every change.
        /// </summary>
        public void ReloadConfigurationSettings()
        {
            // Both reloads come first so that the settings read below, and the defaults checked
            // below, come from the freshly loaded data.
            _configurationService.Reload();
            _configurationService.ReloadInstrumentConfigurationData();

            SetTemperatureMonitoringInfo(ConfigurationService.Get<bool>(ConfigurationSetting.EnableAcollativeTemperatureMonitoring),
                                         ConfigurationService.Get<bool>(ConfigurationSetting.EnforceAcollativeTemperatureMonitoring),
                                         ConfigurationService.Get<double>(ConfigurationSetting.AcollativeTemperatureRangeMaximum),
                                         ConfigurationService.Get<double>(ConfigurationSetting.AcollativeTemperatureRangeCutoff));


            // Becomes true when any Init* call below reports a change. For example, if only the
            // agitator defaults were missing, only that call returns true, and the file is still
            // written once.
            bool NeedSave = false;
            if (ControllerTemperature.InitTemperatures())
                NeedSave = true;

            //Z Current
            if (ControllerMotor.MotorType == MotorType.Stepper)
            {
                // The stepper motor type reads the ZNew stall and operation current pair. Other
                // motor types read the older Z current pair.
                if (ControllerMotor.InitDefaultsForInstrument(InstrumentType.ZNewStallCurrent,
                                                  InstrumentType.ZNewOperationCurrent))
                    NeedSave = true;
            }
            else
                if (ControllerMotor.InitDefaultsForInstrument(InstrumentType.ZStallCurrent,
                                                              InstrumentType.ZOperationCurrent))
                    NeedSave = true;

            //Positions
            if (ControllerMotor.InitXDefaultPositions(InstrumentType.XHome,
                                           InstrumentType.XLoad,
                                           InstrumentType.XMeasure,
                                           InstrumentType.XBarcode,
                                           InstrumentType.XMaximum))
                NeedSave = true;

            // The Z axis has more named positions than the X axis: strip, inject, wait, bottom mix
            // and main, besides the positions the two axes share.
            if (ControllerMotor.InitZDefaultPositions(InstrumentType.ZHome,
                                           InstrumentType.ZLoad,
                                           InstrumentType.ZMeasure,
                                           InstrumentType.ZBarcode,
                                           InstrumentType.ZStrip,
                                           InstrumentType.ZInject,
                                           InstrumentType.ZWait,
                                           InstrumentType.ZBottomMix,
                                           InstrumentType.ZMain,
                                           InstrumentType.ZMaximum))
                NeedSave = true;


            //Agitator
            if (ControllerMotor.InitAgitatorDefaultsForInstrument(InstrumentType.AgitatorDWell,
                                                       InstrumentType.AgitatorSpeed,
                                                       InstrumentType.AgitatorStrokeLength))
                NeedSave = true;

            // Injection Default Pressure
            if (ControllerInjection.InitDefaultsForInstrument(InstrumentType.InjectionTargetPressure,
                    InstrumentType.InjectionOpenTimeInMilliseconds,
                    InstrumentType.InjectionTimeoutInMilliseconds))
                NeedSave = true;

            // Position Offsets
            if (ControllerMotor.InitXDefaultPositionsOffsets(InstrumentType.XHomeOffset,
                        InstrumentType.XLoadOffset,
                        InstrumentType.XMeasureOffset,
                        InstrumentType.XBarcodeOffset))
                NeedSave = true;

            // The Z offsets match the Z positions above, except that main and maximum have no
            // offset.
            if (ControllerMotor.InitZDefaultPositionsOffsets(InstrumentType.ZHomeOffset,
                                        InstrumentType.ZLoadOffset,
                                        InstrumentType.ZMeasureOffset,
                                        InstrumentType.ZBarcodeOffset,
                                        InstrumentType.ZStripOffset,
                                        InstrumentType.ZInjectOffset,
                                        InstrumentType.ZWaitOffset,
                                        InstrumentType.ZBottomMixOffset))
                NeedSave = true;

            // Saving only on a change avoids rewriting the instrument configuration on every
            // reload when nothing changed.
            if (NeedSave)
            {
                _configurationService.SaveInstrumentConfigurationData();
            }
        }

        /// <summary> Load the Calibration steps settings that are not captured by the Calibration Method.
        /// </summary>
        public virtual bool LoadCalibrationSettings(bool forceEEPROMUpdate = false, bool saveIfNeeded = false)
        {
            // Returns true only when a stored value was changed and not saved here. That happens
            // when saveIfNeeded is false, so the caller must save.
            bool needSave = false;

            // A stored cycle count of zero or less means the stored calibration steps were never
            // set. In that case the in-memory settings are copied into the stored configuration.
            // Otherwise the stored values win and are copied into memory.
            if (InstrumentConfigurationData.Calibration.numberOfMixWaitCycles <= 0)
            {
                TraceHelper.WriteInfo("LoadCalibrationSettings; Loading from file");
                // Each field is compared before it is written, so needSave becomes true only when
                // a value really differs.
                if (InstrumentConfigurationData.Calibration.mixTimeInSeconds != _PreCalibrationStepsSettings.MixTime)
                {
                    InstrumentConfigurationData.Calibration.mixTimeInSeconds = _PreCalibrationStepsSettings.MixTime;
                    needSave = true;
                }

                if (InstrumentConfigurationData.Calibration.numberOfMixWaitCycles != _PreCalibrationStepsSettings.NumMixWaitCycles)
                {
                    InstrumentConfigurationData.Calibration.numberOfMixWaitCycles = _PreCalibrationStepsSettings.NumMixWaitCycles;
                    needSave = true;
                }

                if (InstrumentConfigurationData.Calibration.waitAfterLoadingInMilliseconds != _PreCalibrationStepsSettings.WaitAfterLoading)
                {
                    InstrumentConfigurationData.Calibration.waitAfterLoadingInMilliseconds = _PreCalibrationStepsSettings.WaitAfterLoading;
                    needSave = true;
                }
                if (InstrumentConfigurationData.Calibration.waitAfterLoadingTempAdjustmentInMilliseconds != _PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment)
                {
                    InstrumentConfigurationData.Calibration.waitAfterLoadingTempAdjustmentInMilliseconds = _PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment;
                    needSave = true;
                }
                if (InstrumentConfigurationData.Calibration.waitTimeInSeconds != _PreCalibrationStepsSettings.WaitTime)
                {
                    InstrumentConfigurationData.Calibration.waitTimeInSeconds = _PreCalibrationStepsSettings.WaitTime;
                    needSave = true;
                }
                // With saveIfNeeded false, the changes stay in memory only, and the method returns
                // true to report them.
                if (saveIfNeeded & needSave) {
                    _configurationService.SaveInstrumentConfigurationData();
                    needSave = false;
                }
            }
            else
            {
                // When the stored calibration is valid, nothing is written back, so needSave stays
                // false and the method returns false.
                _PreCalibrationStepsSettings.MixTime = InstrumentConfigurationData.Calibration.mixTimeInSeconds;
                _PreCalibrationStepsSettings.NumMixWaitCycles = InstrumentConfigurationData.Calibration.numberOfMixWaitCycles;
                _PreCalibrationStepsSettings.WaitAfterLoading = InstrumentConfigurationData.Calibration.waitAfterLoadingInMilliseconds;
                _PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment = InstrumentConfigurationData.Calibration.waitAfterLoadingTempAdjustmentInMilliseconds;
                _PreCalibrationStepsSettings.WaitTime = InstrumentConfigurationData.Calibration.waitTimeInSeconds;
            }
            return needSave;
        }

        public virtual void SaveCalibrationSettings(bool saveToEEPROM = true)
        {
            // Copies the in-memory pre-calibration settings into the stored calibration, field by
            // field. It saves only if at least one field differed.
            bool NeedSave = false;
            if (InstrumentConfigurationData.Calibration.mixTimeInSeconds != _PreCalibrationStepsSettings.MixTime)
            {
                InstrumentConfigurationData.Calibration.mixTimeInSeconds = _PreCalibrationStepsSettings.MixTime;
                NeedSave = true;
            }

            if (InstrumentConfigurationData.Calibration.numberOfMixWaitCycles != _PreCalibrationStepsSettings.NumMixWaitCycles)
            {
                InstrumentConfigurationData.Calibration.numberOfMixWaitCycles = _PreCalibrationStepsSettings.NumMixWaitCycles;
                NeedSave = true;
            }

            if (InstrumentConfigurationData.Calibration.waitAfterLoadingInMilliseconds != _PreCalibrationStepsSettings.WaitAfterLoading)
            {
                InstrumentConfigurationData.Calibration.waitAfterLoadingInMilliseconds = _PreCalibrationStepsSettings.WaitAfterLoading;
                NeedSave = true;
            }
            if (InstrumentConfigurationData.Calibration.waitAfterLoadingTempAdjustmentInMilliseconds != _PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment)
            {
                InstrumentConfigurationData.Calibration.waitAfterLoadingTempAdjustmentInMilliseconds = _PreCalibrationStepsSettings.WaitAfterLoadingTempAdjustment;
                NeedSave = true;
            }
            if (InstrumentConfigurationData.Calibration.waitTimeInSeconds != _PreCalibrationStepsSettings.WaitTime)
            {
                InstrumentConfigurationData.Calibration.waitTimeInSeconds = _PreCalibrationStepsSettings.WaitTime;
                NeedSave = true;
            }

            // The instrument configuration is saved before
            // InstrumentType.SaveCalibrationSettings(). When all five values already match,
            // neither save happens.
            if (NeedSave)
            {
                _configurationService.SaveInstrumentConfigurationData();

                InstrumentType.SaveCalibrationSettings();
            }
        }

        /// <summary>
        /// Fills the O2 data modifiers.
        /// </summary>
        /// <param name="o2DataModifiers">The o2 data modifiers.</param>
        /// <returns>Returns true to cancel if there is an error</returns>
        public virtual bool FillO2DataModifier(ref O2DataModifiers o2DataModifiers)
        {
            // A Ksv of 0 from the sensor info means none was found. Below, the default for the
            // cartridge type is used instead.
            double ksv = ControllerBarcode.KSVFromSensorInfo();

            string CartridgeType = ControllerBarcode.GetCartridgeType();

            // An empty cartridge type makes the method return true, which the caller treats as a
            // request to cancel. No other field of the modifiers is set in that case.
            if(CartridgeType.Length == 0)
                return true;    // This will cancel the assay.

            // An empty plate type from the barcode falls back to the instrument default, which the
            // base class returns as an empty string.
            string CurrentPlateType = ControllerBarcode.GetPlateType();

            if(CurrentPlateType.Length == 0)
                CurrentPlateType = GetDefaultPlateType();

            if (ksv == 0)
                o2DataModifiers.Ksv = DefaultKsvFromCartridgeType(CartridgeType);
            else
                o2DataModifiers.Ksv = ksv;

            // The AKOS and LEAP plate corrections are copied field by field into
            // o2DataModifiers.Plate. The chamber volume set here may be replaced further down by
            // the value decoded from the barcode.
            IO2PlateCorrectionData platedata = AKOSPlateInfoFromType(CurrentPlateType);
            IO2LEAPPlateCorrectionData plateLEAPdata = LEAPPlateInfoFromType(CurrentPlateType);
            o2DataModifiers.Plate.ChamberVolume = platedata.ChamberVolume;
            o2DataModifiers.Plate.TauAC = platedata.TauAC;
            o2DataModifiers.Plate.TauAW = platedata.TauAW;
            o2DataModifiers.Plate.TauC = platedata.TauC;
            o2DataModifiers.Plate.TauP = platedata.TauP;
            o2DataModifiers.Plate.TauW = platedata.TauW;

            // Add Plate LEAP data correction
            o2DataModifiers.Plate.ALams = plateLEAPdata.ALams;
            o2DataModifiers.Plate.CalFactor = plateLEAPdata.CalFactor;
            o2DataModifiers.Plate.DeltaT = plateLEAPdata.DeltaT;
            o2DataModifiers.Plate.StartTicks = plateLEAPdata.StartTicks;
            o2DataModifiers.Plate.StopTicks = plateLEAPdata.StopTicks;
            o2DataModifiers.Plate.Residues = plateLEAPdata.Residues;

            // The plate volume goes through VolumeFromType. It returns 7.0 when there is no plate
            // service.
            o2DataModifiers.PlateVolume = VolumeFromType(CurrentPlateType);

            // check for non-configured plate type with LEAP selected
            if (o2DataModifiers.O2CalculationMethod == O2CalculationMethod.XFe96InSituPLusMethod && (!PlateService.HasLeapParameters(CurrentPlateType)))
            {
                // Plate types "B" and "Z" without LEAP parameters do not cancel; they fall back to
                // XFe96InSituPLusMethod1. Any other plate type without them writes an Abort entry
                // to the audit log, shows a warning and returns true to cancel.
                if (CurrentPlateType != "B" && CurrentPlateType != "Z")
                {
                    ControllerMonitoring.XFECommunication.AddEntryToAuditLog(AuditLogEntryType.Abort,
                        "Measurement: Cancelling because Plate Type " + CurrentPlateType +
                        " is missing information or corrupted.");
                    IDialogService dialogService = ServiceLocator.Current.GetInstance<IDialogService>();
                    dialogService.ShowWarning("Error", "Cancelling the Assay because the plate file is missing information or is corrupted. Please report this to Agilent Cell Analysis Technical Support.", "Ok");
                    return true;
                }
                else
                    o2DataModifiers.O2CalculationMethod = O2CalculationMethod.XFe96InSituPLusMethod1;
                
            }

            // The assay Tag is cast to a string and used as a file path, so its extension can be
            // compared with ".xflr".
            string Extension = Path.GetExtension((string)_currentAssay.Tag);
            if (Extension == ".xflr")
            {
                // NOTE: Do not force ALAMS linear method like the PH where we change it to Exponential. Different Ksv solutions will have different
                // effects on the O2 and there is no way to detect.
            }

            // A nonzero chamber volume decoded from the plate barcode replaces the one from the
            // plate file. For example, a barcode value of 2.5 overrides the plate-type value,
            // while 0 keeps the plate-type value.
            double ChamberVolume = BarcodeDecoder.GetPlateChamberVolume(ControllerBarcode.CurrentPlateBarcode);
            if (ChamberVolume != 0)
            {
                o2DataModifiers.Plate.ChamberVolume = ChamberVolume;
            }

            // Returns false when the modifiers are filled and the assay may go on.
            return false;
        }

        /// <summary>
        /// Fills the p h data modifiers.
        /// </summary>
        /// <param name="pHDataModifiers">The p h data modifiers.</param>
        public virtual void FillpHDataModifier(ref pHDataModifiers pHDataModifiers)
        {
            // Any tray heater set point other than exactly 37.0 turns on temperature gain
            // correction. At 37.0 the flag is not written, so it keeps the value it came in with.
            if (ControllerTemperature.TrayHeaterSetTemperature != 37.0)
                pHDataModifiers.DoTemperatureGainCorrection = true;
            string CurrentPlateType = ControllerBarcode.GetPlateType();

            if (CurrentPlateType.Length == 0)
                CurrentPlateType = GetDefaultPlateType();

            // KVolume and the start and stop ticks come from the plate type. A nonzero KVolume
            // decoded from the plate barcode then replaces the plate-type value.
            IpHPlateCorrectionData platedatapH = pHPlateInfoFromType(CurrentPlateType);

            pHDataModifiers.Plate.KVolume = platedatapH.KVolume;
            pHDataModifiers.Plate.StartTicks = platedatapH.StartTicks;
            pHDataModifiers.Plate.StopTicks = platedatapH.StopTicks;

            double volume = BarcodeDecoder.GetPlateKVolume(ControllerBarcode.CurrentPlateBarcode);
            if (volume != 0)
            {
                pHDataModifiers.Plate.KVolume = volume;
            }
        }

        /// <summary>
        /// Determines whether [is cartridge compatible] [the specified cartridge type].
        /// </summary>
        /// <param name="cartridgeType">Type of the cartridge.</param>
        /// <returns>Returns false if cartridge type is NOT compatible</returns>
        public virtual bool IsCartridgeCompatible(string cartridgeType)
        {
            TraceHelper.WriteInfo("IsCartridgeCompatible; Is Called");
            TraceHelper.WriteInfo("IsCartridgeCompatible; Checking Cartridge Type " + cartridgeType);
            // The check is permissive: with no cartridge service it returns true. Both checks
            // below always run and each logs its own error, so a cartridge that fails both checks
            // is logged twice.
            bool bCompatible = true;
            if (CartridgeService == null)
            {
                TraceHelper.WriteError("IsCartridgeCompatible; CartridgeService is NULL");
                return bCompatible;
            }

            if (CartridgeService.IsCartridgeCompatibleWithInstrument(cartridgeType, InstrumentType) == false)
            {
                TraceHelper.WriteError("IsCartridgeCompatible; CartridgeService not compatible with instrument");
                bCompatible = false;
            }

            // The cartridge's probe count must equal the number of wells per analyte. For example,
            // a 24-probe cartridge on a controller with 96 wells per analyte returns false.
            if (CartridgeService.NumProbesFromCartridgeType(cartridgeType) != _controllerEO.NumWellsPerAnalyte)
            {
                TraceHelper.WriteError("IsCartridgeCompatible; CartridgeService not compatible with instrument");                
                bCompatible = false;
            }
            return bCompatible;
        }

        /// <summary>
        /// The base controller never reports a cartridge as too old. Derived controllers may
        /// override this.
        /// </summary>
        public virtual bool IsCartridgeTooOld(DateTime expirationDate)
        {
            // Time Based Expiration does not need this check so do not have a warning for base classes.
            return false;
        }

        public double DefaultKsvFromCartridgeType(string cartridgeType)
        {
            // With no cartridge service, the fixed Ksv 0.022 lets assays run without a cartridge,
            // such as in TestApp runs.
            if (CartridgeService == null)
                return 0.022;    // Help ease of testing any assays that are done with the TestApp.
            //Otherwise we cannot do any assay testing w/o a cartridge, which slows down development. We can still verify compat and expiration using the Dll proj.
            return CartridgeService.DefaultKsvFromCartridgeType(cartridgeType);
        }

        public bool CartridgeExist(string cartridgeType)
        {
            // Unlike IsCartridgeCompatible, this check returns false when there is no cartridge
            // service.
            bool bSupported = false;
            if (CartridgeService == null)
                return bSupported;

            if (CartridgeService.IsCartridgeTypeAvailable(cartridgeType))
                bSupported = true;

            return bSupported;
        }

        public bool IsCartridgeCompatibleWithAssay(string cartridgeType, List<InstructionBase> ProtocolList)
        {
            TraceHelper.WriteInfo("IsCartridgeCompatibleWithAssay; Is Called");
            TraceHelper.WriteInfo("IsCartridgeCompatibleWithAssay; Checking Cartridge Type " + cartridgeType);
            // Returns true when there is no protocol list or no cartridge service. Four-port
            // cartridges accept every protocol. For other cartridges, the injection ports used by
            // the protocol are collected.
            bool bCompatible = true;
            if (ProtocolList == null)
            {
                TraceHelper.WriteWarning("IsCartridgeCompatibleWithAssay; ProtocolList is NULL");
                return bCompatible;
            }

            if (CartridgeService == null)
            {
                TraceHelper.WriteError("IsCartridgeCompatibleWithAssay; CartridgeService is NULL");
                return bCompatible;
            }

            if (CartridgeService.NumPortsFromCartridgeType(cartridgeType) == 4)
                return bCompatible;

            // Check how many ports this protocol uses.
            List<int> PortFound = new List<int>();

            // Only InjectionInstruction entries are looked at. Ports A to D map to indices 0 to 3,
            // and an index can be added more than once.
            foreach (var instruction in ProtocolList)
            {
                if (instruction is InjectionInstruction)
                {
                    foreach (var assocport in (instruction as InjectionInstruction).AssociatedPorts)
                    {
                        if (assocport == PortLocations.A)
                            PortFound.Add(0);

                        else if (assocport == PortLocations.B)
                            PortFound.Add(1);

                        else if (assocport == PortLocations.C)
                            PortFound.Add(2);

                        else if (assocport == PortLocations.D)
                            PortFound.Add(3);
                    }
                }
            }

            // For cartridges without four ports, any injection from port B (index 1) or port C
            // (index 2) makes the assay incompatible. For example, a protocol that injects from A
            // and D passes, while one that uses B fails.
            if (PortFound.Contains(1) == true || PortFound.Contains(2) == true)
            {
                bCompatible = false;
            }

            return bCompatible;
        }

        /// <summary>
        /// Returns 0 when there is no cartridge service. Otherwise the service gives the offset for
        /// the cartridge type.
        /// </summary>
        public int HeightOffsetFromCartridge(string cartridgeType)
        {
            if (CartridgeService == null)
                return 0;
            return CartridgeService.OffsetFromCartridgeType(cartridgeType);
        }


        /// <summary>
        /// Determines whether the tray is open
        /// </summary>
        /// <returns></returns>
        public bool IsTrayOpen()
        {
            // The tray counts as open only while the monitor reports the load position. Any other
            // status returns false.
            if (_TrayMonitor.Status == DeviceStatusChangeEventType.TrayPosLoad)
                return true;

            return false;
        }

        //gets the plate type based on the instrument
        public virtual string GetDefaultPlateType()
        {
            // The base class has no default plate type and returns an empty string. Callers that
            // swap an empty type for this default therefore still pass an empty type, unless a
            // derived class overrides this method.
            return "";
        }

        public double VolumeFromType(string plateType)
        {
            // With no plate service, the fixed volume 7.0 lets assays run without a plate. The
            // empty-type fallback is applied only when the service is present.
            if (PlateService == null)
                return 7.0; // Help ease of testing any assays that are done with the TestApp.
            // Otherwise we cannot do any assay testing w/o a plate, which slows down development. We can still verify compat and expiration using the Dll proj.
            if (plateType.Length == 0)
                plateType = GetDefaultPlateType();
            return PlateService.VolumeFromPlateType(plateType);
        }

        public IpHPlateCorrectionData pHPlateInfoFromType(string plateType)
        {
            // Returns null when there is no plate service, so callers must be ready for a null
            // result.
            if (PlateService == null)
            {
                return null; // Help ease of testing any assays that are done with the TestApp.
                // Otherwise we cannot do any assay testing w/o a plate, which slows down development.
                // We can still verify compat and expiration using the Dll proj.
            }
            if (plateType.Length == 0)
                plateType = GetDefaultPlateType();

            return PlateService.pHPlateInfoFromPlateType(plateType);
        }

        public bool ValidPlateType(string plateType)
        {
            // An unknown plate service means the type cannot be validated, so the result is false
            // and an error is logged.
            if (PlateService == null)
            {
                TraceHelper.WriteError("ValidPlateType; PlateService is NULL");
                return false;
            }
            if (plateType.Length == 0)
                plateType = GetDefaultPlateType();

            return PlateService.IsPlateTypeAvailable(plateType);
        }

        public virtual bool IsPlateCompatible(string plateType)
        {
            // errorLocation records the last failed check (1 well count, 2 instrument, 3 and 4
            // assay type) only for the log. Every check runs, so a plate that fails both check 1
            // and check 2 logs reason 2.
            bool bCompatible = true;
            int errorLocation = 0;
            // An empty plate type counts as compatible. This check comes before the service null
            // check, so it applies even without a plate service.
            if (plateType.Length == 0)
                return true;

            if (PlateService == null)
            {
                TraceHelper.WriteError("IsPlateCompatible; PlateService is NULL");
                return false;
            }

            if (PlateService.NumberOfWellFromPlateType(plateType) != _controllerEO.NumWellsPerAnalyte)
            {
                errorLocation = 1;
                bCompatible = false;
            }

            if (PlateService.IsPlateCompatibleWithInstrument(plateType, InstrumentType) == false)
            {
                errorLocation = 2;
                bCompatible = false;
            }

            // Assays other than ECAR reject plate type "Q". ECAR assays accept only "Q" or "R".
            // With no current assay, neither rule applies.
            if ((CurrentAssay != null) && ((CurrentAssay as XfeAssay).AssayType != AssayType.ECAR))
            {
                if (plateType == "Q")
                {
                    errorLocation = 3;
                    bCompatible = false;
                }
            }

            if ((CurrentAssay != null) && ((CurrentAssay as XfeAssay).AssayType == AssayType.ECAR))
            {
                if (plateType != "Q" && plateType != "R")
                {
                    errorLocation = 4;
                    bCompatible = false;
                }
            }

            if (errorLocation != 0)
            {
                TraceHelper.WriteError("IsPlateCompatible; Plate is incompatible reason: " + errorLocation);
            }

            return bCompatible;
        }

        /// <summary>
        /// Returns 0 when there is no plate service. Otherwise an empty type is swapped for the
        /// default before the lookup.
        /// </summary>
        public int HeightOffsetFromPlate(string plateType)
        {
            if (PlateService == null)
                return 0;
            if (plateType.Length == 0)
                plateType = GetDefaultPlateType();
            return PlateService.OffsetFromPlateType(plateType);
        }
        /// <summary>
        /// Follows the same null-service and empty-type rules as HeightOffsetFromPlate, but returns
        /// the bottom-mix offset.
        /// </summary>
        public int BottomMixOffsetFromPlate(string plateType)
        {
            if (PlateService == null)
                return 0;
            if (plateType.Length == 0)
                plateType = GetDefaultPlateType();
            return PlateService.BottomMixOffsetFromPlateType(plateType);
        }

        /// <summary>
        /// Returns null when there is no plate service. FillO2DataModifier reads this result as its
        /// AKOS correction data.
        /// </summary>
        public IO2PlateCorrectionData AKOSPlateInfoFromType(string plateType)
        {
            if (PlateService == null)
            {
                return null; // Help ease of testing any assays that are done with the TestApp.
                // Otherwise we cannot do any assay testing w/o a plate, which slows down development.
                // We can still verify compat and expiration using the Dll proj.
            }
            if (plateType.Length == 0)
                plateType = GetDefaultPlateType();

            return PlateService.AKOSPlateInfoFromPlateType(plateType);
        }

        /// <summary>
        /// Returns null when there is no plate service. FillO2DataModifier reads this result as its
        /// LEAP correction data.
        /// </summary>
        public IO2LEAPPlateCorrectionData LEAPPlateInfoFromType(string plateType)
        {
            if (PlateService == null)
            {
                return null; // Help ease of testing any assays that are done with the TestApp.
                // Otherwise we cannot do any assay testing w/o a plate, which slows down development.
                // We can still verify compat and expiration using the Dll proj.
            }
            if (plateType.Length == 0)
                plateType = GetDefaultPlateType();

            return PlateService.LEAPPlateInfoFromPlateType(plateType);
        }

        /// <summary>
        /// Marks the controller busy for an action that EndAction will close. The name is kept only
        /// when no name is stored and the controller is not busy, so a nested or overlapping call
        /// keeps the first action's name.
        /// </summary>
        public void StartAction(string ActionName)
        {
            TraceHelper.WriteInfo("StartAction; Start Action was called {0}", ActionName);
            //Check in case error dialog is still up after (and progess dialog is killed!
            if (_actionName.Length == 0 && !(ControllerMonitoring.Busy))
            {
                //If we start the an action when we're already busy, then we have no info.  If one doesn't yet exist => we're ok.
                _actionName = ActionName;
            }
            ControllerMonitoring.Busy = true;

            // The stop flags are cleared before the wait, so a stop requested during the 500 ms
            // ends the action.
            _endAction = false;
            ControllerMotor.ForceStop = false;

            // The event is never signalled, so WaitOne always runs the full 500 ms and works as a
            // pause.
            EventWaitHandle wait = new EventWaitHandle(false, EventResetMode.ManualReset);
            wait.Reset();
            wait.WaitOne(500);   // Give time for screens to Gray out properly. Until we use a progress bar to gray out the screen

            // While a protocol runs, no AssayActionStarted event is published, because the
            // protocol itself stands for the activity.
            if (!RunningProtocol)
            {
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(
                    new SystemStatusChange(SystemStatusChangeEventType.AssayActionStarted));
            }
        }

        /// <summary>
        /// Closes an action begun by StartAction. On failure, the motors are stopped first, before
        /// the progress mode ends and the events are published.
        /// </summary>
        public void EndAction(bool Success, int errorNumber = -1)
        {
            TraceHelper.WriteInfo("EndAction; End Action was called {0} {1}", Success, errorNumber);
            if (!Success)
            {
                ControllerMotor.StopMotors();
            }

            // The ActionEngine reports the end of the action under the stored action name. Its
            // third argument is true only when neither a protocol nor a calibration is running.
            ActionEngine action = new ActionEngine(_actionName, ControllerMonitoring, _controllerLCD);
            action.EndActionProgressMode(Success, errorNumber, ((!_runningProtocol) && (!_calibrating)));

            //clear force stop setting before command to hardware
            ControllerMotor.ForceStop = false;

            // The busy flag stays set during a protocol run, and also while tests are running
            // under a test service provider. Otherwise it is cleared so that queued commands can
            // go on.
            if (!_runningProtocol)
            {
                //Allow queue commands to work
                if ((TestServiceProvider == null) || (TestServiceProvider.RunningTests == false))
                    ControllerMonitoring.Busy = false;
            }

            if (!RunningProtocol)
            {
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(
                    new SystemStatusChange(SystemStatusChangeEventType.AssayActionEnded));
            }

            // A failure also publishes an error status that carries errorNumber as text. When the
            // caller gives no number, this is "-1".
            if (!Success)
            {
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Publish(
                    new SystemStatusChange(SystemStatusChangeEventType.StatusErrorMessage, errorNumber.ToString()));
            }
        }

        /// <summary>
        /// Sends the software connection status.
        /// </summary>
        /// <param name="Connection">The connection.</param>
        /// <param name="Success">if set to <c>true</c> [success].</param>
        public virtual void doConnectionStatus(ConnectionDescriptor Connection, bool Success)
        {
            // Builds one line for the audit log and the trace log. A successful instrument
            // connection also lists the main board firmware and each EO board's firmware.
            string ProductVersion;
            string infoMessage;

            ProductVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly
                .GetExecutingAssembly().Location).ProductVersion;

            if (Connection == ConnectionDescriptor.Instrument)
            {
                infoMessage = "doConnectionStatus; " + Connection + " Version: " + ProductVersion + " Serial: " + InstrumentSerialNumber;
                if (Success)
                {
                    infoMessage = infoMessage + " Firmware: " + ControllerCommunication.FirmwareRevision;
                    // EO boards are addressed from 1, so BoardAddress(i + 1) is used. For example,
                    // with two EO boards the message gains EOBoard1 and EOBoard2 entries.
                    for (int i = 0; i < ControllerEO.NumEOBoards; i++)
                        infoMessage = infoMessage + " EOBoard" + (i + 1) + " Firmware: " + ControllerCommunication.GetEOFirmwareRevision((BoardAddress) (i + 1));
                    infoMessage = infoMessage + " Success = " + Success;
                }
                else
                    infoMessage = infoMessage + " " + Success;
            }
            else
            {
                infoMessage = "doConnectionStatus; " + Connection + " " + Success;
            }

            
            ControllerCommunication.AddEntryToAuditLog(AuditLogEntryType.Connection, infoMessage);
            TraceHelper.WriteInfo(infoMessage);
        }

        /// <summary>
        /// Fills the version info.
        /// </summary>
        /// <param name="vInfo">The v information.</param>
        public virtual void FillVersionInfo(XFeVersionInfo vInfo)
        {
            // When there is no connection, the method returns at once: vInfo is left unchanged and
            // the configuration is not saved.
            if (ControllerCommunication.Connected == false)
                return;


            // Revisions are formatted with two decimals. For example, 1.5 becomes "1.50".
            vInfo.MainBoard = ControllerCommunication.FirmwareRevision.ToString("F2");

            double ver;
            // Adds one formatted revision per EO board, for addresses 1 through
            // InstrumentType.NumEOBoards, to whatever vInfo.EOBoards already holds.
            for (int i = 1; i <= InstrumentType.NumEOBoards; i++)
            {
                ver = ControllerCommunication.GetEOFirmwareRevision((BoardAddress) i);
                vInfo.EOBoards.Add(ver.ToString("F2"));
            }

            vInfo.InstrumentSerial = InstrumentSerialNumber;

            // The stored version settings keep the main board revision and only EO1's revision,
            // plus the product version of the running assembly. They are saved on every connected
            // call.
            InstrumentConfigurationData.VersionsSettings.MainBoard = ControllerCommunication.FirmwareRevision;
            InstrumentConfigurationData.VersionsSettings.EOBoard = ControllerCommunication.GetEOFirmwareRevision(BoardAddress.EO1);

            System.Diagnostics.FileVersionInfo myFileVersionInfo =
                System.Diagnostics.FileVersionInfo.GetVersionInfo(
                    System.Reflection.Assembly.GetExecutingAssembly().Location);
            InstrumentConfigurationData.VersionsSettings.Version = myFileVersionInfo.ProductVersion;


            _configurationService.SaveInstrumentConfigurationData();
        }
        #endregion
    }
}
