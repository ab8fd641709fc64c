using System;
using System.IO;
using System.Linq;
using System.ComponentModel.Composition;
using System.Collections.Generic;

using MIRONO.Client.Domain.Assay.Data;

using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Exceptions;

using MIRONO.Infrastructure.Interfaces;

namespace Xfe.Services.XfdImport
{
    /// <summary>
    /// Shared creation policy means one instance serves every import. Per-file state stays inside
    /// ImportXfd locals.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
	[Export(typeof(IXfeImportService))]
    public class XfdFileImportService : IXfeImportService
    {
        public string LegacyExtension { get { return ".xfd"; } }

        public string FileFilter { get { return "XF Files|*.xfd"; } }

        public IXfeAssay Convert(string fileName)
        {
            return ImportXfd(fileName);
        }

        [Import]
        protected IDialogService DialogService { get; set; }

        /// <summary>
        /// Import an XFD File
        /// </summary>
        private IXfeAssay ImportXfd(string fullInputPath)
        {
            //Check for existence of the active file
            if (!File.Exists(fullInputPath))
            {
                // A missing file fails before any stream is opened.
                throw new XfeFileNotFoundException("XFD", fullInputPath);
            }

            // Check for capital and lower case extensions
            string extensionLower = Path.GetExtension(fullInputPath).ToLower();
            // The extension is lowercased first, so ".XFD" and ".xfd" are both accepted.
            if (extensionLower != LegacyExtension)
            {
                throw new XfeInvalidFileException("XFD", fullInputPath);
            }


            //file format is reasonably correct, attempt to load it

            //get assay name from file path
            //VERY IMPORTANT, the assay name is set to the file name and appended to each chart object. 
            //If multiple assays are imported the data gets replaced from certain chart objects
            //If no name is provided to the chart object then the plate view chart data gets replaced
            string sheetNameString = Path.GetFileNameWithoutExtension(fullInputPath);

            //access the file through a FileStream object
            var fileIn = new FileStream(fullInputPath, FileMode.Open, FileAccess.Read);

            // The stream is disposed on every exit, including the unknown-magic throw.
            using (fileIn)
            {
                var reader = new XFDBinaryReader(fileIn);

                //Get the file type   
                Int64 magic = reader.ReadInt32();

                XFDToXFEMapper mapper = new XFDToXFEMapper();

                XFDImporter importer;

                //Create the XFD import object for this file type
                int o2CalibrantCount = 0;
                int o2SensorCount = 0;
                // The first int32 picks the plate format. Only these two values are accepted, and
                // anything else throws.
                switch (magic)
                {
                    case 1146640500:
                        importer = new XFD24Importer();
                        o2CalibrantCount = 4;
                        o2SensorCount = 6;
                        break;

                    case 1180194932:
                        importer = new XFD96Importer();
                        o2CalibrantCount = 8;
                        o2SensorCount = 12;
                        break;

                    default:
                        throw new XfeUnknownFileException("XFD Magic Number " + magic, fullInputPath);
                }
                //Call down to XFD read
                AssayDataSet assayDataSet = importer.Import(reader);

                //Decide what instrument we're running on
                //Note this is a bit of black magic based on how we read the data in, but we were out of header space at this point.
                if (assayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedValues.Count == 4)
                {
                    o2CalibrantCount = 4;
                    o2SensorCount = 6;
                }
                else
                {
                    o2CalibrantCount = 8;
                    o2SensorCount = 12;
                }

                //Find all wells that should not be measured for temperature based on the XFD import.
                XFDExperimentConfiguration xfdExperimentConfig = importer._ExperimentConfig;
                List<int> xfdNonMeasuredTempWellList = importer._vTemperatureCorrectionWells.Select(well => (int)well).ToList();

                MIRONO.Client.Domain.Assay.XfeAssay tempAssay = (MIRONO.Client.Domain.Assay.XfeAssay)mapper.MapXfdAssayToXfeAssay(xfdExperimentConfig, o2CalibrantCount, o2SensorCount, xfdNonMeasuredTempWellList);

                // Command history is copied onto the mapped assay so injection commands can be
                // numbered against its protocol below. The whole data set is replaced later.
                foreach (var commandItemID in assayDataSet.CommandHistory)
                {
                    tempAssay.AssayDataSet.CommandHistory.Add(commandItemID);
                }

                // Positions of injection instructions, in protocol order.
                List<int> injectionIndices = new List<int>();
                for (int i = 0; i < tempAssay.Protocol.Instructions.Count(); i++)
                {
                    if (tempAssay.Protocol.Instructions[i] is MIRONO.Client.Domain.Assay.Protocol.InjectionInstruction)
                    {
                        injectionIndices.Add(tempAssay.Protocol.Instructions[i].Position);
                    }
                }

                // The nth inject command gets the nth injection position. If there are more inject
                // commands than injection instructions, the indexer throws.
                int commandIndex = 0;
                foreach (var cmd in tempAssay.AssayDataSet.CommandHistory)
                {
                    if (cmd.CommandName == "XF - PC_Inject" || cmd.CommandName.Contains("Inject"))
                    {
                        cmd.CommandIndex = injectionIndices[commandIndex];
                        commandIndex++;
                    }
                }

                // The instrument GUID follows the calibrant count: 8 selects the first GUID and 4
                // the second.
                tempAssay.Instrument = o2CalibrantCount == 8
                    ? new Guid("{B4658CBE-352D-4F01-8DC2-0A6CDDBA2B89}")
                    : new Guid("{59522478-A66D-4CD6-BB68-3597001D7193}");

                tempAssay.AppId = Guid.Empty;

                //Name the assay
                tempAssay.Name = sheetNameString;
                tempAssay.InstrumentSerialNumber = importer.instrumentSerialNumber;

                tempAssay.AtmosphericPressure = importer.atmosphericPressure;
                assayDataSet.EnvironmentDataModifiers.AtmosphericPressure = importer.atmosphericPressure;

                tempAssay.Plate.Barcode = importer.plateBarcode;
                tempAssay.Plate.Lot = importer._ExperimentConfig.m_ConsumableInfo.m_ciPlateLot;
                tempAssay.Plate.Serial = importer._ExperimentConfig.m_ConsumableInfo.m_ciPlateSerial;
                tempAssay.Plate.Orientation = importer._ExperimentConfig.m_ConsumableInfo.m_ciPlateOrientation;
                tempAssay.Plate.Type = importer._ExperimentConfig.m_ConsumableInfo.m_ciPlateType;
                tempAssay.PlateBarcode = importer.plateBarcode;

                tempAssay.Cartridge.Barcode = importer.cartridgeBarcode;
                tempAssay.Cartridge.Lot = importer._ExperimentConfig.m_ConsumableInfo.m_ciCartridgeLot;
                tempAssay.Cartridge.Serial = importer._ExperimentConfig.m_ConsumableInfo.m_ciCartridgeSerial;
                tempAssay.Cartridge.Type = importer._ExperimentConfig.m_ConsumableInfo.m_ciCartridgeType;
                tempAssay.CartridgeBarcode = importer.cartridgeBarcode;

                tempAssay.LastRunOn = importer.whenInitiated;

                // This assignment replaces the data set whose CommandHistory was filled and
                // renumbered above.
                tempAssay.AssayDataSet = assayDataSet;


                // The version stamp of a converted XFD file is the executable version
                //  recorded in the experiment description.
                tempAssay.VersionStamp = importer._ExperimentConfig.m_ExpDescription.m_szExeVersion;

                return tempAssay;
            }
        }

    }
}
