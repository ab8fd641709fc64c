/*
 * Holds the instrument configuration, deserialized from an XML file in the data directory, and
 * writes it back on request. Load renames legacy element names, deserializes the text and moves
 * probe Z positions into MotorPositionsZ2. When the local file is missing or unreadable, it falls
 * back to a backup on the X: drive, and then to a default XfeConfigurationData. Construction runs
 * Load, so Data is set on every path before the constructor returns. Load and
 * SaveConfigurationData both hold the static SettingsLock and share one static XmlSerializer.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;
using XFEInstrumentControler.Configuration.Model;

namespace Xfe.Services.Configuration
{
    /// <summary>
    /// Provides XFe configuration verification to Compliance Storage Provider
    /// </summary>
    [ExportProvider(typeof(IProvideComplianceFeatures), ComplianceProvider.XFeInternal)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal class SettingsProvider : IProvideSettings, IProvideComplianceFeatures
    {
        #region Fields
        /// <summary>
        /// Appended to the data directory for the local file, and to the X: drive path for the
        /// backup.
        /// </summary>
        private const string DataFileName = "InstrumentConfiguration.xml";
        public static SettingsProvider _instance;
        #endregion

        #region Properties
        /// <summary>
        /// Load and LoadFromXDrive replace this object as a whole, and SaveConfigurationData
        /// serializes whatever it holds at the time.
        /// </summary>
        public IXfeConfigurationData Data { get; private set; }
        #endregion

        #region Constructors

        internal SettingsProvider()
        {
            Load();
        }
        #endregion

        #region Methods

        /// <summary>
        /// Serializing into memory first means a serialization error leaves the existing file
        /// untouched. Write errors are handled here and not rethrown.
        /// </summary>
        public void SaveConfigurationData()
        {
            lock (SettingsLock)
            {
                try
                {
                    using (var stringWriter = new StringWriter())
                    {
                        XfeConfigurationDataSerializerObj.Serialize(stringWriter, Data);
                        File.WriteAllText(DataFile, stringWriter.ToString());
                    }
                }
                catch (Exception e)
                {
                    ExceptionHelper.HandleException(e);
                }
            }

        }
        /// <summary>
        /// Replaces every occurrence by splitting at the first match and joining around newString,
        /// for example turning "a timeoutInSeconds b" into "a timeoutInMilliseconds b". The loop
        /// stops only when no match remains, so newString must not contain stringToReplace.
        /// </summary>
        private string ReplaceNameInString(string fullString, string stringToReplace, string newString )
        {
            var newFullString = fullString;
            while (newFullString.Contains(stringToReplace))
            {
                var indexStart = newFullString.IndexOf(stringToReplace);
                var firstHalfString = newFullString.Substring(0, indexStart);
                var secondHalfString = newFullString.Substring(indexStart + stringToReplace.Length, newFullString.Length - indexStart - stringToReplace.Length);
                newFullString = firstHalfString + newString + secondHalfString;
            }

            return newFullString;
        }
        public void Load()
        {
            lock (SettingsLock)
            {
                TraceHelper.WriteInfo("Load; Instrument Configuration Data File: {0}", DataFile);
                if (File.Exists(DataFile))
                {
                    // The renames below work on raw text, so matches inside values are renamed
                    // too. Only names change, and the numbers are kept as written.
                    string xfeconfigurationDataText = File.ReadAllText(DataFile);
                    // Rename legacy setting names used by older configuration files.
                    xfeconfigurationDataText = ReplaceNameInString(xfeconfigurationDataText, "waitAfterLoadingInSeconds", "waitAfterLoadingInMilliseconds");
                    xfeconfigurationDataText = ReplaceNameInString(xfeconfigurationDataText, "waitAfterLoadingTempAdjustmentInSeconds", "waitAfterLoadingTempAdjustmentInMilliseconds");
                    xfeconfigurationDataText = ReplaceNameInString(xfeconfigurationDataText, "openTimeInSeconds", "openTimeInMilliseconds");
                    xfeconfigurationDataText = ReplaceNameInString(xfeconfigurationDataText, "timeoutInSeconds", "timeoutInMilliseconds");

                    using (StringReader stringReader = new StringReader(xfeconfigurationDataText))
                    {
                        try
                        {
                            // With DTD processing prohibited, a file containing a DTD throws and
                            // is handled by the backup path. For migration, a Z2.Main of zero
                            // copies the old MotorPositionsZ into Z2. In every case
                            // MotorPositionsZ is then set to null, so only Z2 holds probe
                            // positions.
                            Data = (XfeConfigurationData)XfeConfigurationDataSerializerObj.Deserialize(new XmlTextReader(stringReader) { DtdProcessing = DtdProcessing.Prohibit });
                            // This one data migration code to change how XFe Celestia stores its probe coordinates.
                            if ((Data as XfeConfigurationData).MotorPositionsZ2.Main == 0)
                            {
                                (Data as XfeConfigurationData).MotorPositionsZ2.Update((Data as XfeConfigurationData).MotorPositionsZ);
                                (Data as XfeConfigurationData).MotorPositionsZ = null;
                            }
                            else // This just ensures the probe positions are being set to only the one storage variable.
                            {
                                (Data as XfeConfigurationData).MotorPositionsZ = null;
                            }
                        }
                        catch (Exception e)
                        {
                            // Any parse or migration failure, including a null MotorPositionsZ2,
                            // replaces Data from the backup.
                            TraceHelper.WriteError("Load; Error while attempting to read InstrumentConfiguration.xml. Attempting retrieval from backup.\r\n{0}", e);
                            LoadFromXDrive();
                        }
                    }
                }
                else
                {
                    LoadFromXDrive();
                }
            }

            // Runs after the lock is released, on every Load, including loads from the backup or
            // defaults.
            AuditTrailManager.AuditTrailClear("Configuration Data");
        }

        /// <summary>
        /// Uses the same XFe_Utility rule as the audit log, swapping "Desktop" for "Controller".
        /// DataFile is built from this path.
        /// </summary>
        private string DataDirectory
        {
            get
            {
                var processName = Process.GetCurrentProcess().ProcessName;
                var isUtility = false;
                if (processName == "XFe_Utility")
                {
                    isUtility = true;
                }

                var dataDirectory = XfeSettings.DataDirectory;
                if (isUtility && dataDirectory.Contains("Desktop"))
                {
                    dataDirectory = dataDirectory.Replace("Desktop", "Controller");
                }

                return dataDirectory;
            }
        }
        /// <summary>
        /// Builds the backup path by replacing the root of DataDirectory with X:\ in
        /// XfeSettings.DataDirectory, so D:\Data\ gives X:\Data\InstrumentConfiguration.xml. Legacy
        /// renames and the Z migration are not applied here. The backup overwrites the local file
        /// before it is parsed, so the local copy is replaced even if the backup then fails and
        /// defaults are used.
        /// </summary>
        private void LoadFromXDrive()
        {
            // Get the location of the backup, the X-drive of the instrument.
            var backupLocation = XfeSettings.DataDirectory.Replace(Path.GetPathRoot(DataDirectory), "X:\\") + DataFileName;

            // If no backup version exist, then we're done.
            if (!File.Exists(backupLocation))
            {
                TraceHelper.WriteError("LoadFromXDrive; No backup InstrumentConfiguration found. Operation will proceed with default configuration.");
                Data = new XfeConfigurationData();
                return;
            }

            // Copy backup into local directory.
            try
            {
                File.Copy(backupLocation, DataFile, true);

                using (var stringReader = new StringReader(File.ReadAllText(DataFile)))
                {
                    Data = (XfeConfigurationData)XfeConfigurationDataSerializerObj.Deserialize(new XmlTextReader(stringReader) { DtdProcessing = DtdProcessing.Prohibit });
                }
            }
            catch (Exception e)
            {
                TraceHelper.WriteError("LoadFromXDrive; Error while attempting to restore InstrumentConfiguration.xml from backup for use: {0} ", e);
                TraceHelper.WriteError("LoadFromXDrive; Operation will proceed with default configuration.");
                Data = new XfeConfigurationData();
            }
        }

        /// <summary>
        /// Computed on every access, so it follows the current process name.
        /// </summary>
        private string DataFile
        {
            get { return DataDirectory + DataFileName; }
        }
        #endregion

        /// <summary>
        /// Created once and reused, since building an XmlSerializer for a type is costly.
        /// </summary>
        private static readonly XmlSerializer XfeConfigurationDataSerializerObj = new XmlSerializer(typeof(XfeConfigurationData));
        /// <summary>
        /// Public and static, so every instance, and any outside code that locks on it, shares one
        /// lock with Load and SaveConfigurationData.
        /// </summary>
        public static object SettingsLock = new object();
    }
}
