/*
 * Looks up plate type definitions, with the definitions path settable and LoadDefinitions taking a
 * path. Most queries take a plate type string and return one setting, such as rows, volume,
 * agitation, OCR or ECAR targets, or compatibility. Grouped correction values come back as
 * IO2PlateCorrectionData, IO2LEAPPlateCorrectionData and IpHPlateCorrectionData, and
 * PlateFromString builds a whole IXfePlate.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Model; 

namespace MIRONO.Infrastructure.Interfaces.Services
{
	public interface IXfePlateService
	{
        List<string> AvailableTypes { get; }
        string DefinitionsPath { get; set; }
		bool IsPlateTypeAvailable(string plateType);
		int NumRowFromPlateType(string plateType);
		int NumColumnsFromPlateType(string plateType);
        int OffsetFromPlateType(string plateType);
        int BottomMixOffsetFromPlateType(string plateType);
		int DwellTimeFromPlateType(string plateType);
		double VolumeFromPlateType(string plateType);
        /// <summary>
        /// KVolumeFromPlateType and KVolume below share the same shape: a plate type string in, a
        /// double out.
        /// </summary>
        double KVolumeFromPlateType(string plateType);
        IpHPlateCorrectionData pHPlateInfoFromPlateType(string plateType);
		int NumberOfWellFromPlateType(string plateType);
		int StrokeLengthFromPlateType(string plateType);
		int AgitateSpeedFromPlateType(string plateType);
        IO2PlateCorrectionData AKOSPlateInfoFromPlateType(string plateType);
        IO2LEAPPlateCorrectionData LEAPPlateInfoFromPlateType(string plateType);
        double OcrTargetMin(string plateType);
        double OcrTargetMax(string plateType);
        double EcarTargetMin(string plateType);
        double EcarTargetMax(string plateType);
        double KVolume(string plateType);
        bool PerAvailability(string plateType);
        bool ValidForDataQC(string plateType);
        bool NeedToPushRing(string plateType);
        bool RemoveSiliconeInsert(string plateType);
		string PlateName(string plateType);
        double PlateFileVersion(string plateType);
        void LoadDefinitions(string path);
        /// <summary>
        /// Supplies the IConfigurationService through a method call rather than a constructor.
        /// </summary>
        void SetConfigurationService(IConfigurationService configurationService);
        bool HasLeapParameters(string plateType);
        string InstrumentsCompatibility(string plateType);
        /// <summary>
        /// Checks compatibility against an IInstrumentType, whereas InstrumentsCompatibility
        /// returns the raw string.
        /// </summary>
        bool IsPlateCompatibleWithInstrument(string plateType, IInstrumentType instrumentType);
        IConfigurationFile GetConfigurationFileForPlateType(string plateType);

        /// <summary>
        /// Converts Plate String to Plate Object
        /// </summary>
        IXfePlate PlateFromString(string plateString);
	}
}
