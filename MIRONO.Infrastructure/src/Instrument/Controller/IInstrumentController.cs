using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Timers;
using System.Windows;
using System.Xml.Serialization;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using log4net;
using Microsoft.Practices.Prism.Events;
using System.Xml.Linq;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using System.Windows.Controls;
using System.Management;

namespace MIRONO.Infrastructure.Instrument.Controller
{
    /// <summary>
    /// Defines the contract for instrument controllers, responsible for managing
    /// all aspects of instrument hardware and software operations.
    /// This includes communication, asset management, barcode processing,
    /// EO (optical element) control, motor control, monitoring,
    /// load cell management, temperature control, injection controller integration,
    /// and user interface LCD control.
    /// </summary>
    /// <remarks>
    /// By defining a comprehensive contract for instrument controllers, we achieve several key goals:
    /// 
    /// Polymorphism: Different instrument models or vendor-specific controller implementations
    /// can provide distinct behaviors for each exposed feature, all adhering to this common interface.
    /// 
    /// Testability: The interface allows for the creation of mock or stub controllers
    /// for testing purposes, enabling the development and validation of logic
    /// that interacts with instrument functionality without requiring the physical hardware to be present.
    /// 
    /// Extensibility: New instrument features or types of controllers can be integrated into the system
    /// by simply implementing this interface.
    /// 
    /// Abstraction: It effectively conceals the underlying complexities of instrument control and communication,
    /// allowing consumer code to treat different instrument setups uniformly.
    /// </remarks>
    public interface IInstrumentController
    {
        // All other controller interfaces are available from the instrument controller,
        // as the instrument controller "has" each of these controllers.
        // This allows other code to maintain minimal references
        // to use functionality from multiple controllers.

        // These references must be updated if the controller or its entities changes where the reference is held.

        /// <summary>
        /// Gets or sets the controller responsible for communication.
        /// </summary>
        IControllerCommunication ControllerCommunication { get; set; }
        /// <summary>
        /// Gets or sets the controller responsible for barcode operations.
        /// </summary>
        IControllerBarcode ControllerBarcode { get; set; }
        /// <summary>
        /// Gets or sets the controller responsible for barcode operations with a wand scanner.
        /// Possibly the same instance as ControllerBarcode.
        /// </summary>
        IControllerBarcode ControllerWandBarcode { get; set; }
        /// <summary>
        /// Gets or sets the controller responsible for Eo devices.
        /// </summary>
        IControllerEO ControllerEO { get; set; }
        /// <summary>
        /// Gets or sets the controller responsible for motor operations.
        /// </summary>
        IControllerMotor ControllerMotor { get; set; }
        /// <summary>
        /// Gets or sets the controller responsible for monitoring purposes.
        /// </summary>
        IControllerMonitoring ControllerMonitoring { get; set; }
        /// <summary>
        /// Gets or sets the controller responsible for temperature regulation.
        /// </summary>
        IControllerTemperature ControllerTemperature { get; set; }
        /// <summary>
        /// Gets or sets the controller responsible for injection operations.
        /// </summary>
        IControllerInjection ControllerInjection { get; set; }
        /// <summary>
        /// Gets or sets the controller responsible for LCD operations.
        /// </summary>
        IControllerLCD ControllerLCD { get; set; }
        /// <summary>
        /// Gets or sets the controller responsible for Loader operations.
        /// </summary>
        IControllerLoader ControllerLoader { get; set; }

        /// <summary>
        /// Retrieves the result of the last cartridge load operation.
        /// </summary>
        XFELoadCartridgeResultType LastLoadCartridgeResult { get; }

        /// <summary>
        /// Retrieves the result of the last cartridge strip operation.
        /// </summary>
        XFEStripCartridgeResultType LastStripCartridgeResult { get; }

        /// <summary>
        /// Retrieves the result of the last plate load operation.
        /// </summary>
        XFELoadPlateResultType LastLoadPlateResult { get; }

        /// <summary>
        /// Retrieves the result of the last instrument movement operation.
        /// </summary>
        XFEMoveResultType LastMoveResult { get; }

        /// <summary>
        /// Gets the duration needed for auto-zero calibration.
        /// </summary>
        TimeSpan AutozeroCalibrationDuration { get; }

        /// <summary>
        /// Gets the duration needed for coarse auto-LED calibration.
        /// </summary>
        TimeSpan CoarseCalibrationDuration { get; }

        /// <summary>
        /// Gets the duration needed for fine auto-LED calibration.
        /// </summary>
        TimeSpan FineCalibrationDuration { get; }

        /// <summary>
        /// Gets a value indicating whether the initial auto-zero calibration is valid.
        /// </summary>
        bool InitialAutozeroValid { get; }

        /// <summary>
        /// Short name of the instrument eg X1
        /// </summary>
        string Name { get; }

        /// <summary>
        /// This flag need to be true if the running assay/program is XFE24.
        /// This flag is true when Loading or Preloading the XFE24 program and
        /// set to false when disconnecting.
        /// </summary>
        /// <remarks>
        /// The reason for this flag is because the XFE24 program include the
        /// use of O2 Cartridges with the instruments.  We need the Instrument Controller
        /// to behave like an X1 with O2 cartridge when we are testing an XFE24.
        /// </remarks>
        bool SwitchToXFeCalibrationEngine { get; set; }

        /// <summary>
        /// True when the cell plate is loaded
        /// </summary>
        bool CellPlateLoaded { get; set; }

        /// <summary>
        /// Gets the configuration for the calibration process.
        /// </summary>
        IXFECalibrationConfiguration CalibrationConfig { get; }

        /// <summary>
        /// Gets the type of the instrument being controlled.
        /// </summary>
        IInstrumentType InstrumentType { get; }

        /// <summary>
        /// Gets or sets the light level (in ADC counts) below which an Optics Module (OM) is considered to be removed from its position,
        /// or the cartridge is otherwise not properly seated. This parameter is primarily used in XFe instruments, particularly XFe24.
        ///
        /// The microcontroller's TSL Module is expected to read a value lower than this threshold when no cartridge or optics module is detected (ambient light conditions).
        ///
        /// This has the same functionality as DetectCartridge in the X1.x controller.
        /// </summary>
        long CartridgeDetectionOFF { get; set; }

        /// <summary>
        /// Gets or sets the light level (in ADC counts) above which an Optics Module (OM) is considered to be properly positioned
        /// in its position, or a cartridge is determined to be seated. This parameter is used in XFe instruments, particularly XFe24,
        /// especially when lower cartridge detection values are observed, such as when the Optics Module (OM) has no cells or no medium.
        ///
        /// The microcontroller's TSL Module is expected to read a value higher than this threshold when the Optics Module (OM)
        /// is present and properly positioned.
        ///
        /// This has the same functionality as DetectCartridge in the X1.x controller.
        /// </summary>
        long CartridgeDetectionON { get; set; }

        /// <summary>
        /// Gets or sets the ratio to determine whether the Optics Module (OM) is in a suspected no-cell condition.
        /// The MCU detects whether the OM is properly positioned as a fallback mechanism, based on the detected light level (in cartridge validation mode).
        ///
        /// This ratio is used to determine
        /// whether the current reading falls within an acceptable range relative to a reference value.
        /// The reference value is obtained from the Light Readings in Duct 71,
        /// This value is recorded before switching to the new calibration engine.
        ///
        /// The primary purpose of this ratio is to account for
        /// the deviation in light levels that occurs when the Optics Module (OM) has no cells or no medium.
        /// This fallback mechanism allows the system
        /// to differentiate between a properly positioned Optics Module and one that is physically present but lacks the necessary components.
        /// </summary>
        double CartridgeDetectionRatio { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the calibration debug file should be generated when running calibration.
        /// </summary>
        bool CreateCalibrationDebugFile { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the instrument controller (X1 or XFe) is currently running or simulating a protocol for
        /// an analyzer desktop run.
        /// </summary>
        bool RunningProtocol { get; set; }

        /// <summary>
        /// Gets a value indicating whether the test service is currently using this controller instance.
        /// </summary>
        bool RunningTests { get; }

        /// <summary>
        /// Gets a value indicating whether a barcode wand device is connected to the instrument.
        /// </summary>
        bool BarcodeWandConnected { get; }

        /// <summary>
        /// Gets a value indicating whether the barcode wand should be active.
        /// </summary>
        bool BarcodeWandEnabled { get; set; }

        /// <summary>
        /// Gets the current running instruction during an analyzer desktop run.
        /// </summary>
        object RunningInstruction { get; }

        /// <summary>
        /// Gets or sets the wait time after sample loading before pre-calibration starts, in seconds.
        /// </summary>
        int PreCalibrationWaitTime { get; set; }

        /// <summary>
        /// Gets or sets the duration of sample manual mixing before pre-calibration starts, in seconds.
        /// </summary>
        int PreCalibrationMixTime { get; set; }

        /// <summary>
        /// Gets or sets the number of manual mixing cycles performed before pre-calibration starts.
        /// </summary>
        int PreCalibrationNumCycles { get; set; }

        /// <summary>
        /// Gets or sets the wait time between sample load and pre-calibration start by internal
        /// logic, in seconds.
        /// </summary>
        int PreCalibrationWaitAfterLoading { get; set; }

        /// <summary>
        /// Gets or sets the additional wait time between sample load and pre-calibration start,
        /// in seconds.
        /// </summary>
        int PreCalibrationWaitAfterLoadingAdjustment { get; set; }

        /// <summary>
        /// Saves all current instrument settings to EEPROM.
        /// Only settings loaded by LoadAllSettingsFromEEPROM will be saved.
        /// </summary>
        void SaveAllSettingsToEEPROM();

        /// <summary>
        /// Updates all current instrument settings from EEPROM.
        /// If this instrument's EEPROM is not already loaded, some settings will be loaded.
        /// </summary>
        /// <param name="forceEEPROMUpdate">If true, forces all settings to be loaded from EEPROM.</param>
        void ReadAllSettingsFromEEPROM(bool forceEEPROMUpdate = false);

        /// <summary>
        /// Read a setting from EEPROM.
        /// </summary>
        /// <param name="Name">Name of the setting.</param>
        /// <returns>Value of the setting as an object.</returns>
        object ReadSettingFromEEPROM(string Name);

        /// <summary>
        /// Saves a setting to the instrument's EEPROM.
        /// </summary>
        /// <param name="Name">Name of the setting.</param>
        /// <param name="Value">Value of the setting.</param>
        void SaveSettingToEEPROM(string Name, object Value);

        /// <summary>
        /// Sets or retrieves the current assay associated with the instrument.
        /// This is usually a read-only property, but can be set under certain conditions
        /// that need to be examined before enabling.
        /// </summary>
        /// <remarks>The CurrentAssay property is usually read-only, primarily for security purposes.
        /// However, there are specific conditions under which it can be set.
        /// These conditions must be investigated before enabling the setter for this property.</remarks>
        object CurrentAssay { get; set; }

        /// <summary>
        /// Gets or sets the serial number of the instrument
        /// </summary>
        string InstrumentSerialNumber { get; set; }

        /// <summary>
        /// Gets the serial number stored in EEPROM
        /// </summary>
        string InstrumentSerialNumberEEPROM { get; set; }

        /// <summary>
        /// Determines if the specified serial number is valid for this controller.
        /// If no serial number is specified, the <see cref="InstrumentSerialNumberEEPROM"/> is used.
        /// </summary>
        /// <param name="serialNumber">Optional serial number to check. If omitted, use <see cref="InstrumentSerialNumberEEPROM"/>.</param>
        /// <param name="forceDouble0">Flag indicates if the serial number should begin with "00". Defaults to false.</param>
        /// <returns>True if valid.</returns>
        bool IsSerialNumberValid(string serialNumber = null, bool forceDouble0 = false);

        /// <summary>
        /// Determines if the specified serial number is valid for this controller.
        /// If no serial number is specified, the <see cref="InstrumentSerialNumberEEPROM"/> is used.
        /// </summary>
        /// <param name="errorMessage">Description of invalid serial number.</param>
        /// <param name="serialNumber">Optional serial number to check. If omitted, use <see cref="InstrumentSerialNumberEEPROM"/>.</param>
        /// <param name="forceDouble0">Flag indicates if the serial number should begin with "00". Defaults to false.</param>
        /// <returns>True if valid.</returns>
        bool IsSerialNumberValidWithMessage(out string errorMessage, string serialNumber = null, bool forceDouble0 = false);

        /// <summary>
        /// Gets the instrument descriptor associated with a serial number.
        /// </summary>
        /// <param name="serial">Serial number of the instrument.</param>
        /// <returns>InstrumentDescriptor object if found.</returns>
        InstrumentDescriptor InstrumentDescriptorFromSerial(string serial);

        /// <summary>
        /// Gets the instrument serial number of the inventory of simulated instruments.
        /// </summary>
        /// <returns>Serial number of a simulated instrument.</returns>
        string GetSimulationInstrumentSerial();

        /// <summary>
        /// Gets or sets a value indicating whether cartridge detection should be used before every calibration.
        /// </summary>
        bool UseCartridgeDetection { get; set; }

        /// <summary>
        /// Gets a value indicating whether a cartridge is detected.
        /// </summary>
        bool CartridgeDetected { get; }

        /// <summary>
        /// Verifies if a cartridge is loaded and installed.
        ///
        /// This method is used to detect whether a cartridge is loaded and installed.
        /// It ensures that the cartridge is detected before proceeding with further operations.
        /// It also checks if auto-zero calibration is valid before proceeding with further operations.
        /// If auto-zero calibration is invalid, it replaces the critical error with a warning error and proceeds with further operations.
        /// This is the only time the auto-zero calibration is checked.
        ///
        /// For X1, this method is inherited from ConnectionAvailableCheck.
        /// In XFE controllers, this functionality exists without calling the base method.
        /// </summary>
        /// <param name="Analyte">The optional analyte for which to check the cartridge.
        ///
        /// The default value is "O2", which is ideal for XFe instruments.
        ///
        /// This will be ignored during the instrument's disconnection process.</param>
        /// <param name="Row">The row index of the cartridge.</param>
        /// <param name="Column">The column index of the cartridge.</param>
        /// <param name="CheckAutozero">A boolean value indicating whether to check for autozero calibration.
        ///
        /// This parameter is not processed in the XFe and X1 controllers.</param>
        /// <param name="LEDPower">An integer value representing the LED power.</param>
        /// <param name="Threshold">A double value representing the threshold for detection. The default value is 120.</param>
        /// <returns>A boolean value indicating whether a cartridge is loaded and installed.</returns>
        bool DetectCartridge(string Analyte = "O2", int Row = 0, int Column = 0, bool CheckAutozero = false, int LEDPower = 5000, double Threshold = 120);

        /// <summary>
        /// Gets a value indicating whether a cartridge was loaded.
        /// </summary>
        bool CartridgeWasLoaded { get; set; }

        /// <summary>
        /// Continues an action.
        /// </summary>
        /// <param name="Abort">Optional to abort the action.</param>
        void ContinueAction(bool Abort = false);

        /// <summary>
        /// Set the condition for continuing an action.
        /// </summary>
        /// <param name="Condition">Condition for continuing the action.</param>
        void SetContinueCondition(int Condition);

        /// <summary>
        /// Pause the assay currently running.
        /// </summary>
        void PauseAssay();

        /// <summary>
        /// Gets or sets the calibration validity threshold, expressed as a percentage.
        /// This value determines whether a calibration result is considered valid.
        /// The percentage reflects the extent to which a calibration data point is within acceptable bounds.
        /// A valid calibration is typically characterized by having an acceptable percentage of AQ points
        /// that are not classified as central maximum, central minimum, or edge data points.
        /// </summary>
        double CalibrationValidityPercentage { get; set; }

        /// <summary>
        /// Gets or sets the maximum LED percentage allowed for calibration.
        /// </summary>
        int CalibrationMaximumLED { get; set; }

        /// <summary>
        /// The controller stores a default atmospheric pressure in case the user does not connect a sensor,
        /// or the controller cannot read one from the instrument.
        /// </summary>
        double DefaultAtmPressure { get; set; }

        /// <summary>
        /// Gets a value indicating whether the instrument's plate is loaded on the thermal tray.
        /// This flag is loaded in the constructor.
        /// </summary>
        bool PlateOnTray { get; }

        /// <summary>
        /// Provides information about an instrument.
        /// </summary>
        InstrumentDescriptor Descriptor { get; }

        /// <summary>
        /// Gets a value indicating whether this is a simulated instrument.
        /// </summary>
        bool SimulationMode { get; }

        /// <summary>
        /// Initiates the process of stripping the cartridge from the inserted plate.
        /// </summary>
        /// <param name="SeperatedThread">Optional parameter to determine if it runs on a separate thread. The default value is true.</param>
        /// <param name="NeedUser">Optional parameter to determine if user interaction is needed. The default value is true.</param>
        /// <param name="EjectPlate">Optional parameter to determine if the plate will be ejected after stripping. The default value is true.</param>
        /// <param name="Message">Optional parameter for a custom message to be displayed to the user. If not provided, a default message is used.</param>
        /// <param name="Request">Optional parameter to specify the type of client attention request. The default value is ClientAttentionRequest.RemoveUsedPlateAndCartridge.</param>
        /// <param name="AskForUtilityPlate">Optional parameter to determine if the user should be prompted for a utility plate.The default value is false.</param>
        /// <returns>Returns a boolean indicating if the operation was successful.</returns>
        bool DoStripCartridge(bool SeperatedThread = true, bool NeedUser = true, bool EjectPlate = true, string Message = "Please remove the plate and cartridge from the thermal tray. Press OK when it is done.", ClientAttentionRequest Request = ClientAttentionRequest.RemoveUsedPlateAndCartridge, bool CloseDoorIfAbort = false, bool ReportErrors = true, bool AskForUtilityPlate = false);

        /// <summary>
        /// Performs the loading of a cartridge onto a plate.
        /// </summary>
        /// <param name="ReadBarcode">Flag whether to read and return the barcode of the cartridge.</param>
        /// <param name="AskCalibrant">Flag whether the calibration needs to be done after loading the cartridge.</param>
        /// <param name="SeperatedThread">Flag indicating whether the operation should be run on a separate thread.</param>
        /// <param name="NeedUser">Flag indicating whether user interaction is needed during the operation.</param>
        /// <param name="EjectSupportPlate">Flag indicating whether the support plate should be ejected after loading.</param>
        /// <param name="Message">Custom message to display to the user during the operation.</param>
        /// <param name="Request">User attention request type.</param>
        /// <param name="DoPreload">Flag indicating whether preload actions should be performed on controller.</param>
        /// <param name="CloseDoorIfAbort">Flag to close door if later part of this operation is aborted.</param>
        /// <param name="ReportErrors">Flag to report errors if true.</param>
        /// <param name="BarcodeImage">Image of the cartridge barcode, if available already</param>
        /// <param name="FailOnBarcode">Flag to fail operation if barcode image is unavailable and hardware read courd not be performed.</param>
        /// <returns>Boolean indicating if the task was successful.</returns>
        bool DoLoadCartridge(bool ReadBarcode, bool AskCalibrant, bool SeperatedThread = true, bool NeedUser = true, bool EjectSupportPlate = false, string Message = "", ClientAttentionRequest Request = ClientAttentionRequest.LoadCartridgeAndCalibrantPlate, bool DoPreload = true, bool CloseDoorIfAbort = true, bool ReportErrors = true, string BarcodeImage = "", bool FailOnBarcode = true);

        /// <summary>
        /// Perform a protocol.
        /// </summary>
        /// <param name="Protocol">List of instructions in the protocol (Ribbon or TrCloneListBoxItems) to execute.</param>
        /// <param name="initializeDelegates">Should delegates be set up before executing the protocol.</param>
        /// <param name="AnalytesSet">List of analytes to use in the protocol.</param>
        /// <param name="SeperatedThread">Flag indicating whether the operation should be run on a separate thread.</param>
        /// <param name="KeepLoadedCartridge">Indicates whether the loaded (stripped or cartridge) to the plate during the protocol execution should be kept</param>
        /// <returns>Boolean indicating if the task was successful.</returns>
        bool DoProtocol(List<object> Protocol, bool initializeDelegates = true, IList<string> AnalytesSet = null, bool SeperatedThread = true, bool KeepLoadedCartridge = false);

        /// <summary>
        /// Performs the controller's injection operation.
        /// </summary>
        /// <param name="PortList">List of ports where to inject, 1-4.</param>
        /// <param name="SeperatedThread">Flag indicating whether the operation should be run on a separate thread.</param>
        /// <returns>Boolean true if the operation was completed.</returns>
        bool DoInject(List<int> PortList, bool SeperatedThread = true);

        /// <summary>
        /// Performs a calibration based on the provided parameters.
        /// </summary>
        /// <param name="AnalytesToCalibrate">List of analytes to calibrate.</param>
        /// <param name="DoOffset">Flag specifying whether to calibrate offset(Auto-zero).</param>
        /// <param name="DoLED">Flag specifying whether to calibrate LED.</param>
        /// <param name="LoadCartridge">Flag specifying whether to load the cartridge before calibrating.</param>
        /// <param name="ReadBarcode">Flag specifying whether to read cartridge lot number from its barcode.</param>
        /// <param name="ManualAutozero">Indicates if manual auto-zero is enabled. If activated, it bypasses the automatic cartridge detection and performs a check on the auto-zero integration readings.
        /// It then issues a warning or error in the test results without requiring user interaction.
        ///
        /// Flag specifying whether the operation should be performed on a separate manual thread.</param>
        /// <param name="ManualLED">Indicates if manual LED control is enabled. If activated, it bypasses the automatic cartridge detection and performs a check on the LED integration readings.
        /// It then issues a warning or error in the test results without requiring user interaction.
        ///
        /// Flag specifying whether the operation should be performed on a separate manual thread.</param>
        /// <param name="SeperatedThread">Flag to indicate if the calibration should be performed on a separate thread.</param>
        /// <param name="AddToCurrentAssay">Flag specifying whether to add to current assay.</param>
        /// <param name="UseNewCalibration">Flag to indicate if new calibration should be performed</param>
        /// <param name="DoPreCalibration">Flag to indicate if pre-calibration should be performed.</param>
        /// <returns>Returns a boolean indicating the success of the calibration.</returns>
        bool DoCalibration(IList<string> AnalytesToCalibrate, bool DoOffset = true, bool DoLED = true, bool LoadCartridge = false, bool ReadBarcode = false, bool ManualAutozero = false, bool ManualLED = false, bool SeperatedThread = true, bool AddToCurrentAssay = true, bool UseNewCalibration = false, bool DoPreCalibration = false);

        /// <summary>
        /// Performs the loading of a firmware on a specified board.
        /// </summary>
        /// <param name="Board">Board to load the firmware on.</param>
        /// <param name="FileName">Filename of the file to load.</param>
        /// <returns></returns>
        bool DoLoadFirmwareOnBoard(BoardAddress Board, string FileName);

        /// <summary>
        /// Performs the measuring action by asking the instrument to take points from specified analytes.
        /// </summary>
        /// <param name="AnalytesToMeasure">List of analytes from which to take points.</param>
        /// <param name="NumPoints">Number of points to get from each of the analytes.</param>
        /// <returns>Boolean indicating if the task was successful.</returns>
        bool DoMeasure(IList<string> AnalytesToMeasure, int NumPoints);

        /// <summary>
        /// Performs an action to move thermal tray to a specific position.
        /// </summary>
        /// <param name="Info">Info passed to the method.</param>
        /// <param name="SeperatedThread">Flag indicating whether the operation should be run on a separate thread.</param>
        /// <returns>Boolean indicating if the action was performed successfully.</returns>
        bool DoMoveTray(object Info, bool SeperatedThread = true);

        /// <summary>
        /// Performs an action to move the probe tip to a specific position.
        /// </summary>
        /// <param name="Info">Info passed to the method.</param>
        /// <param name="SeperatedThread">Flag indicating whether the operation should be run on a separate thread.</param>
        /// <returns>Boolean indicating if the action was performed successfully.</returns>
        bool DoMoveProbes(object Info, bool SeperatedThread = true);

        /// <summary>
        /// Performs the loading of a plate.
        /// </summary>
        /// <param name="SeperatedThread">Flag indicating whether the operation should be run on a separate thread.</param>
        /// <param name="Message">Custom message to display to the user during the operation.</param>
        /// <param name="Request">User attention request type.</param>
        /// <param name="readPlateBarcode">if true the barcode of the plate will be read</param>
        /// <returns>Boolean indicating if the plate was loaded successfully.</returns>
        bool DoLoadPlate(bool SeperatedThread = true, string Message = "", ClientAttentionRequest Request = ClientAttentionRequest.LoadCartridgeAndCalibrantPlate, bool readPlateBarcode = false);

        /// <summary>
        /// Performs the ejection of a plate.
        /// </summary>
        /// <param name="SeperatedThread">Flag indicating whether the operation should be run on a separate thread.</param>
        /// <param name="Message">Custom message to display to the user during the operation.</param>
        /// <param name="Request">User attention request type.</param>
        /// <returns>Boolean indicating if the plate was ejected successfully.</returns>
        bool DoEjectPlate(bool SeperatedThread = true, string Message = "", ClientAttentionRequest Request = ClientAttentionRequest.RemoveUsedPlateAndCartridge);

        /// <summary>
        /// Performs the action of setting the agitation status. When set to True, the motor will start oscillating the thermal tray
        /// </summary>
        /// <param name="Status">New status</param>
        /// <param name="useSettingsFromPlateFile">Boolean flag indicating so settting comes from plate file or motor device settings.</param>
        /// <returns>True if operation was successful.</returns>
        bool DoSetAgitateStatus(bool Status, bool useSettingsFromPlateFile);

        /// <summary>
        /// Aborts the currently executing action.
         /// This method is called to interrupt an ongoing process or operation in the instrument controller.
         ///It ensures that any further steps in the current action are cancelled, allowing for immediate response
         /// to abort conditions such as user cancellations or instrument faults.
         ///
         /// For X1, this method is inherited from ConnectionAvailableCheck.
         ///In XFE controllers, this functionality exists without calling the base method.
        /// </summary>
        void AbortAction();

        /// <summary>
        /// Informs the currently executing action to ignore the error encountered.
        ///
        /// This method is used to inform the current action, which is a calibration action, to ignore the encountered error and continue with the execution.
        /// The error condition is expected to be a calibration failure.
        /// </summary>
        void IgnoreErrorInAction();

        /// <summary>
        /// Enables manual input of barcode
        /// </summary>
        void EnableManualBarcodeInput();

        /// <summary>
        /// Opens or closes the thermal tray for a barcode reading.
        /// The tray will be automatically closed if it isn't closed already before reading a barcode.
        /// If the tray is open when opening it, the openings will beep to inform the user that it was open.
        /// </summary>
        /// <param name="open">Flag if the tray should be open or not.</param>
        /// <returns>Operation result.</returns>
        bool SetOpenTrayForBarcode(bool open);

        /// <summary>
        /// Submits a barcode result for awaiting action.
        /// </summary>
        /// <param name="Barcode">The barcode to be submitted.</param>
        /// <returns>A boolean value indicating if the barcode was successfully submitted.</returns>
        bool SetBarcodeAndContinueAction(string Barcode);

        /// <summary>
        /// Gets the current temperature from the thermal tray.
        /// </summary>
        /// <returns>The temperature as <see cref="double"/>.</returns>
        double GetCurrentTrayTemperature();

        /// <summary>
        /// Gets the current status of the temperature alarm, i.e. if the temperature alarm is active.
        /// </summary>
        /// <returns>True if the hardware alarm is active.</returns>
        bool GetCurrentTemperatureAlarmStatus();

        /// <summary>
        /// Resets the temperature alarm. The proper beeping should stop soon after command is issued.
        /// </summary>
        void ResetTemperatureAlarm();

        /// <summary>
        /// Determines whether the current temperature is valid or not.
        /// </summary>
        /// <returns>True if temperature is valid or uninitialized.</returns>
        bool IsCurrentTemperatureValid();

        /// <summary>
        /// Checks if the instrument’s tray is open or closed.
        /// </summary>
        /// <returns>True if the thermal tray is open.</returns>
        bool IsTrayOpen();

        /// <summary>
        /// Sets the LED target value for a specific analyte.
        /// </summary>
        /// <param name="AnalyteName">Name of the analyte.</param>
        /// <param name="Target">Target value to set.</param>
        void SetLEDTarget(string AnalyteName, long Target);

        /// <summary>
        /// Sets the target value for a dark offset.
        /// </summary>
        /// <param name="Target">Target value to set.</param>
        void SetDarkOffsetTarget(long Target);

        /// <summary>
        /// Returns the current default offset.
        /// </summary>
        /// <returns>Default offset value as <see cref="long"/>.</returns>
        long GetDefaultOffsetTarget();

        /// <summary>
        /// Sets the default offset target to the specified value.
        /// </summary>
        /// <param name="Default">The new default value to set.</param>
        void SetDefaultOffsetTarget(int Default, int Min = 0, int Max = 0);

        /// <summary>
        /// Saves the LED settings to the service.
        /// </summary>
        void SaveLEDSettingsToService();

        /// <summary>
        /// Returns the LED target for a specific analyte name.
        /// </summary>
        /// <param name="AnalyteName">The name of the analyte.</param>
        /// <returns>The LED target as a <see cref="long"/>.</returns>
        long GetLEDTarget(string AnalyteName);

        /// <summary>
        /// Returns the dark offset target for a specific analyte name.
        /// </summary>
        /// <param name="AnalyteName">The name of the analyte.</param>
        /// <returns>The dark offset target as a <see cref="long"/>.</returns>
        long GetDarkOffsetTarget(string AnalyteName);

        /// <summary>
        /// Sets the LED value in the specified calibration point.
        /// </summary>
        /// <param name="AnalyteName">Analyte name.</param>
        /// <param name="Row">Row the well is in.</param>
        /// <param name="Column">Column the well is in.</param>
        /// <param name="LedValue">LED value to set.</param>
        void SetLedValueInCalibration(string AnalyteName, int Row, int Column, int LedValue);

        /// <summary>
        /// Sets the offset value in the specified calibration point.
        /// </summary>
        /// <param name="AnalyteName">Analyte name</param>
        /// <param name="Channel">Channel of the offset to set. Values from 0-3.</param>
        /// <param name="Value">DarkOffset value to set.</param>
        void SetOffsetInCalibration(string AnalyteName, int Channel, int Value);

        /// <summary>
        /// Gets the value of a calibration point.
        /// </summary>
        /// <param name="AnalyteName">Analyte name</param>
        /// <param name="Name">Name of the calibration point. Valid values are: Slope, Intercept, R2, KSV</param>
        /// <param name="Index">Optional index of the calibration point.</param>
        /// <returns>Current calibration value as an object.</returns>
        object GetCurrentCalibrationValue(string AnalyteName, string Name, int Index = 0);

        /// <summary>
        /// Loads the firmware on a specified board.
        /// </summary>
        /// <param name="Board">Specified electronics board.</param>
        /// <param name="FileName">Name of the firmware file containing the firmware revision.</param>
        /// <param name="ForcePowerCycle">Flag if the instrument power should be fully cycled.</param>
        /// <param name="askUserInput">Flag to indicate if firmware compatibility check should ask for user input.</param>
        /// <returns>Operation result.</returns>
        bool LoadFirmwareOnBoard(BoardAddress Board, string FileName, bool ForcePowerCycle = false, bool askUserInput = true);

        /// <summary>
        /// Save calibration settings to EEPROM after performing a factory calibration
        /// </summary>
        /// <param name="saveToEEPROM">Indicates whether to save to EEPROM</param>
        void SaveCalibrationSettings(bool saveToEEPROM = true);

        /// <summary>
        /// Sets information on the instrument's thermal tray.
        /// </summary>
        /// <param name="HeaterStatus">Heat is on if <c>true</c>.</param>
        /// <param name="Active">True if temperature monitoring should be active.</param>
        /// <param name="TemperatureDrift">Drift from the set tray temperature.</param>
        /// <param name="TemperatureTarget">Target tray temperature.</param>
        void SetTemperatureMonitoringInfo(bool HeaterStatus, bool Active, double TemperatureDrift, double TemperatureTarget);

        /// <summary>
        /// Adjusts the LED values for controling sensor's responsivity. LED values are set directly as percents 0-100.
        /// The lower the value the lower the sensor responsivity is.  For the XFe96 the starting
        /// value will be 100%, the measured value will be increased until it reaches the current target,
        /// in other words the LED will be dialed down.
        /// The LED should only be dialed down on the XFe96, unlike the 'X' it has no mechanical way to
        /// adjust the responsivity up.
        /// </summary>
        /// <param name="AnalyteName">Analyte name</param>
        /// <param name="Acq">Point 0 to 3 whose LED value we are changing.</param>
        /// <param name="Status">LED Status Off = False = 0%, On = True = 100%</param>
        void SetAcqLEDStatus(string AnalyteName, int Acq, bool Status);

        /// <summary>
        /// Returns true or false as to whether the current assay is compatible with the
        /// connected instrument.
        /// </summary>
        /// <param name="theAssay">Assay being checked</param>
        /// <returns>true if compatible</returns>
        bool IsAssayCompatible(IXfeAssay theAssay);

        /// <summary>
        /// Ask the instrument for the temperature of the tray.
        /// </summary>
        /// <returns>Temperature in celcius as <see cref="double"/>.</returns>
        double MonitorTemperature();

        /// <summary>
        /// Monitors the door status and checks for too long opened thermal tray.
        /// </summary>
        /// <returns>True if an error occured (too long opened tray).</returns>
        bool MonitorDoor();

        /// <summary>
        /// Read the 4 positions of the cartridge detection sensors and decides if there is a cartridge
        /// present which covers the sensors.
        /// </summary>
        /// <returns><c>False</c> if a cartridge is present.</returns>
        bool MonitorCover();

        /// <summary>
        /// Takes a sample of all the instrument measuring points.
        /// </summary>
        /// <param name="ReadTemperature">Optional bool if monitoring should measure temperature.</param>
        /// <returns>True if no error occured on the instrument.</returns>
        bool MonitorInstrument(bool ReadTemperature = true);

        /// <summary>
        /// Check with the instrument if it is ready to change the current instruction in the
        /// protocol currently running.
        /// Used by LoadProtocol service to ask the instrument it is ok to proceed.
        /// </summary>
        /// <param name="RequestedChange">Type of changed requested for the protocol.</param>
        /// <returns>Service code indicating result of test.</returns>
        short AskForProtocolChange(object RequestedChange);

        /// <summary>
        /// Determines if a specific protocol instruction can be deleted from execution.
        /// </summary>
        /// <param name="InstructionPosition">Position of the instruction in the protocol.</param>
        /// <returns>True if it can be deleted.</returns>
        bool CanDeleteInstruction(int InstructionPosition);

        /// <summary>
        /// Determines if a specific protocol instruction can be modified.
        /// </summary>
        /// <param name="InstructionPosition">Position of the instruction in the protocol.</param>
        /// <returns>True if it can be modified.</returns>
        bool CanModifyInstruction(int InstructionPosition);

        /// <summary>
        /// Determines if an instruction can be inserted at a specific position in the protocol.
        /// </summary>
        /// <param name="InstructionPosition">Position of the instruction in the protocol.</param>
        /// <returns>True if an instruction can be inserted at the given position.</returns>
        bool CanInsertInstruction(int InstructionPosition);

        /// <summary>
        /// Gets the index of the current instruction in the currently running protocol.
        /// This is used to determine ranges of instructions from which can be safely deleted or changed.
        /// </summary>
        /// <returns>Index of the current instruction in the current protocol.</returns>
        int GetCurrentInstructionPosition();

        /// <summary>
        /// Resets the instrument's internal timer for door.
        /// We count the amount of time the tray has been open.
        /// The instrument will beep after 5 mins if the thermal tray was not closed.
        /// Instrument estimates a thermal tray is open if over 20% of LED's light coming into a light sensor.
        /// </summary>
        void ResetDoorTimer();

        /// <summary>
        /// Initializes the controller's core components and services.
        /// This method sets up the controller with necessary configurations,
        /// services for configuration settings, cartridge and plate operations,
        /// and barcode handling. It's essential for the controller's proper functioning,
        /// ensuring that all dependencies are correctly set up before use..
        /// </summary>
        /// <param name="calibConfig">The configuration to use for the calibration.</param>
        /// <param name="configurationService">The configuration service for retrieving instrument default settings.</param>
        /// <param name="cartridgeService">The service for handling cartridge-related operations.</param>
        /// <param name="plateService">The service for handling plate-related operations.</param>
        /// <param name="cartridgeBarcodeService">The service for handling cartridge barcode processing.</param>
        /// <param name="plateBarcodeService">The service for handling plate barcode processing.</param>
        /// <param name="appAndInstrumentLocator">Locator service for retriving related services.</param>
        /// <param name="calibrationFileManager">The calibration data log file manager.</param>
        /// <param name="eventAggregator">The event aggregator instance to push messages to the whole software.</param>
        /// <param name="fileManager">The file manager service for handling file operations.</param>
        /// <param name="auditLogManager">The audit log file manager.</param>
        /// <param name="testServiceProvider">Test provider interface to obtain types of various service and analyzers in the ControllerEvents class.</param>
        /// <param name="kitBarcodeServiceProvider">The service for handling kit barcode processing.</param>
        void InitController(IXFECalibrationConfiguration calibConfig,
                            IConfigurationService configurationService,
                            IXfeCartridgeService cartridgeService,
                            IXfePlateService plateService,
                            ICartridgeBarcodeCacheProvider cartridgeBarcodeService,
                            IPlateBarcodeCacheProvider plateBarcodeService,
                            IAppAndInstrumentLocator appAndInstrumentLocator,
                            ICalibrationDataFileManager calibrationFileManager,
                            IEventAggregator eventAggregator,
                            IXfeFileManager fileManager,
                            IAuditLogFileManager auditLogManager,
                            ITestServiceProvider testServiceProvider,
                            IKitBarcodeCacheProvider kitBarcodeServiceProvider = null,
                            bool runningFromUtility = false);

        /// <summary>
        /// Establishes a connection with the specified instrument.
        /// </summary>
        /// <param name="Instrument">The instrument to connect to.
        ///
        /// In the X1 controller, this will be null when performing the default connecting procedures.
        ///
        /// In the XFe controller, we will be connecting to a specific instrument, and this cannot be null.</param>
        /// <param name="CheckSerialNumber"><c>True</c> if serial number check should be performed on connect.</param>
        /// <returns>True if operation was successful.</returns>
        bool Connect(IInstrumentType Instrument, bool CheckSerialNumber = true);

        /// <summary>
        /// Completes a connection with the specified instrument.
        ///
        /// X1 doesn't use this method in any calls, so it could be a no-op.
        /// </summary>
        /// <param name="CheckSerialNumber"><c>True</c> if serial number check should be performed on connect.</param>
        /// <returns>True if operation was successful.</returns>
        bool AfterConnect(bool CheckSerialNumber = true);

        /// <summary>
        /// Reconnects with the specified instrument.
        /// </summary>
        /// <returns>True if operation was successful.</returns>
        bool ReConnect();

        /// <summary>
        /// Connects to a specific instrument base board.
        /// </summary>
        /// <param name="Instrument">The instrument to connect to.</param>
        /// <returns>True if operation was successful.</returns>
        bool ConnectBaseBoard(IInstrumentType Instrument);

        /// <summary>
        /// Disconnects from the connected instrument.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Executes a measure operation.
        /// </summary>
        /// <param name="MeasureDataObject">Measure object</param>
        void ExecuteMeasure(object MeasureDataObject);

        /// <summary>
        /// Retrieves version information for various instrument boards and parameters.
        /// </summary>
        /// <param name="versionInfo">The version info of the connected instrument</param>
        void FillVersionInfo(XFeVersionInfo versionInfo);

        /// <summary>
        /// Gets the minimum required revision for a given hardware board.
        /// </summary>
        /// <param name="Board">The hardware board to get the required revision for.</param>
        /// <returns>Minimum required revision.</returns>
        /// <remarks>The implementation should query the implementing object for known required versions.</remarks>
        double GetMinimumFirmware(BoardAddress Board);

        /// <summary>
        /// Retrieves the revision number from an S19 firmware file.
        /// </summary>
        /// <param name="FileName">The filename of the S19 file.</param>
        /// <returns>The revision number as a double.</returns>
        double GetRevisionFromS19File(string FileName);

        /// <summary>
        /// Parses the revision number from an S19 firmware filename.
        /// </summary>
        /// <param name="FileName">The filename of the S19 file.</param>
        /// <returns>The revision number as a double.</returns>
        double GetRevisionFromS19FileName(string FileName);

        /// <summary>
        /// Parses the part number from an S19 firmware filename.
        /// </summary>
        /// <param name="FileName">The filename of the S19 file.</param>
        /// <returns>The part number as a sting. Null if the string is not found. </returns>
        string GetPartNumberFromS19FileName(string FileName);

        /// <summary>
        /// Gets the contents of an S19 firmware file.
        /// </summary>
        /// <param name="FileName">The filename of the S19 file.</param>
        /// <param name="askUserInput">Flag to indicate if firmware compatibility check should ask for user input.</param>
        /// <returns>True if the operation was successful.</returns>
        bool LoadFirmwareFile(string FileName, bool askUserInput = true);

        /// <summary>
        /// Checks if the firmware is compatible with the specified board.
        /// </summary>
        /// <param name="FileName">The filename of the firmware file.</param>
        /// <param name="Board">The board to check compatibility with.</param>
        /// <returns>True if the firmware is compatible, false otherwise.</returns>
        bool IsFirmwareCompatible(string FileName, BoardAddress Board);

        /// <summary>
        /// Determines if the EO board has a compatible firmware
        /// </summary>
        /// <param name="DisplayMessage">if true display a message if mismatch found</param>
        /// <returns>True if the EO board has a compatible firmware</returns>
        bool IsEOFirmwareCompatible(bool DisplayMessage = false);

        /// <summary>
        /// Reads all values from the instrument's EEPROM into local properties of the controller.
        /// </summary>
        /// <param name="reload">If true, performs a full instrument reset.</param>
        void ReloadEEPROMDefaults(bool reload = false);

        /// <summary>
        /// Saves the instrument's power settings.
        /// </summary>
        /// <param name="saveToEEPROM">Flag if the info should be saved to EEPROM.</param>
        void SavePowerSettings(bool saveToEEPROM = true);

        /// <summary>
        /// Reload all configuration settings from the configuration service.
        /// </summary>
        void ReloadConfigurationSettings();

        /// <summary>
        /// Pauses the current action until the attention is handled.
        /// </summary>
        /// <param name="Message">The message to be displayed to the user.</param>
        /// <param name="Cancel">Flag to indicate if the action is cancellable.</param>
        /// <param name="Type">The type of attention request.</param>
        /// <param name="Qualifier">Optional qualifier for the request.</param>
        /// <param name="Wait">Flag to indicate if the system should wait for a response before continuing.</param>
        void WaitForUserAction(string Message, bool Cancel, ClientAttentionRequest Type, string Qualifier = "", bool Wait = true);

        /// <summary>
        /// Sets the parameters for autozero calibration.
        /// </summary>
        /// <param name="DefaultOffset">The default offset value.</param>
        /// <param name="TargetEmission">The target emission value.</param>
        void SetAutozeroParameters(int DefaultOffset, int TargetEmission);

        /// <summary>
        /// Close connections & clean up resources related to the instrument controller.
        /// </summary>
        void Close();

        /// <summary>
        /// Clear the calibration data stored in RAM.
        /// </summary>
        void ClearCalibration();

        /// <summary>
        /// Gets the current continue condition.
        /// </summary>
        /// <returns>Current continue condition.</returns>
        int GetContinueCondition();

        /// <summary>
        /// Turns on the status LED with a specific color.
        /// </summary>
        /// <param name="color">Color of the LED to turn on.</param>
        /// <param name="publishEvent">Flags if LED color change should publish an event.</param>
        /// <returns></returns>
        LEDColor StatusLEDOn(LEDColor color, bool publishEvent = true);

        /// <summary>
        /// Sets the first use flag for the instrument.
        /// </summary>
        /// <param name="status">Status of the flag.</param>
        void SetFirstUseFlag(bool status);

        /// <summary>
        /// Sets the gain value in a the specified calibration.
        /// </summary>
        /// <param name="AnalyteName">Analyte name.</param>
        /// <param name="Row">Row to update.</param>
        /// <param name="Column">Column to update.</param>
        /// <param name="Value">Gain value (0-127).</param>
        void SetGainValueInCalibration(string AnalyteName, int Row, int Column, int Value);    }
}
