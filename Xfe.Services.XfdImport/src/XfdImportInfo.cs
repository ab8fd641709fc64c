/*
 * Serializable value types that hold assay setup records (port, cell, cell layout, data
 * collection, well group, well, drug and media settings) as public fields, with no behaviour of
 * their own. Units and cross-record links are kept as plain long fields, so any number read in is
 * accepted as is. Copying one of these structs copies its scalar fields, but the well array in a
 * well group still refers to the same array object.
 */
namespace Xfe.Services.XfdImport
{
    [System.Serializable]
    public struct PortInfoData
    {
        #region Fields

        public long piDrugIndex;
        public float piVolume;
        /// <summary>
        /// The unit is a raw long, not an enum, so no range check applies when a value is stored
        /// here.
        /// </summary>
        public long piVolumeUnit;

        #endregion

    }

    [System.Serializable]
    public struct CellInfoData
    {
        #region Fields

        public string m_ciType;
        public string m_ciSource;
        public string m_ciLot;
        public double m_ciPurchaseDate;
        public double m_ciActivationDate;
        public float m_ciPassage;
        public float m_ciSeeding;
        public string m_ciCultureTech;
        public long m_ciCultureSize;
        public string m_ciProtocol;
        public string m_ciProtocolLocation;
        public long m_ciCultureMediaIndex;
        #endregion
    }

    [System.Serializable]
    public struct CellLayoutInfo
    {
        #region Fields

        public long clCellIndex;
        public float clCellSeedingCount;
        public float clCellEstCount;
        public float clCellActCount;

        #endregion
    }

    [System.Serializable]
    public struct DataCollectionInfo
    {
        #region Fields

        public long dcPhBoardAddress;
        public long dcO2BoardAddress;
        public long dcDwellTime;
        public long dcMeasLength;

        #endregion
    }

    [System.Serializable]
    public struct WellGroupInfoData
    {
        #region Fields

        public string m_wgiLabel;
        public long m_wgiColor;
        /// <summary>
        /// Arrays are references, so two copies of a WellGroupInfoData share one well list and see
        /// each other's edits. A default instance holds null here, not an empty array.
        /// </summary>
        public long[] m_wgiWells;
        public double m_wgiOcrTarget;
        public double m_wgiOcrRange;
        public long m_wgiSource;
        public long m_wgiCellIndex;
        public long m_wgiDrugIndex;

        #endregion
    }

    [System.Serializable]
    public struct WellInfoData
    {
        #region Fields

        public string wLabel;
        public long wType;
        public long wColor;

        #endregion
    }

    [System.Serializable]
    public struct DrugInfoData
    {
        #region Fields

        public string m_diName;
        public float m_diInitialConcentration;
        /// <summary>
        /// When this long is cast to DrugConcentrationUnit, 0 maps to DRUG_M_Moles. A
        /// zero-initialized DrugInfoData therefore reads as DRUG_M_Moles rather than DRUG_None.
        /// </summary>
        public long m_diIConcentrationUnit;
        public float m_diWorkingConcentration;
        public long m_diWConcentrationUnit;
        public float m_diVolume;

        #endregion
    }

    [System.Serializable]
    public struct MediaLayoutInfo
    {
        #region Fields

        public long mlMediaIndex;
        public float mlVolume;
        public long mlVolumeUnit;

        #endregion
    }

    [System.Serializable]
    public struct MediaInfoData
    {
        #region Fields

        public string m_miName;
        public string m_miBaseType;
        public string m_miSource;
        public string m_miLotNumber;
        public string m_miSupplements;
        public double m_miPreparationDate;
        public string m_miPreparer;
        public float m_miOriginalPh;
        public float m_miDayOfUsePh;
        public string m_miSolvent;
        public float m_miSolventConcentration;
        public long m_miSolventConcentrationUnit;
        public double m_miBufferCapacity;

        #endregion
    }

    [System.Serializable]
    public enum DrugConcentrationUnit
    {
        /// <summary>
        /// DRUG_None is -1, so it is never the default of an enum field or a zeroed long. It has to
        /// be assigned explicitly.
        /// </summary>
        DRUG_None = -1,
        DRUG_M_Moles = 0,
        DRUG_U_Moles = 1,
        DRUG_N_Moles = 2,
        DRUG_Moles = 3,
        DRUG_P_Moles = 4,
        /// <summary>
        /// The numbers are explicit, so a stored long keeps its meaning only while these
        /// assignments stay unchanged. Reordering the members is harmless, but renumbering them
        /// would remap saved values.
        /// </summary>
        DRUG_ugPerMl = 5
    }
}
