/*
 * Reads one experiment configuration from a binary XFD stream into public fields, field by field
 * in the exact order the stream stores them. The version number, read second, decides which
 * sections exist and how older encodings are converted. Sections no longer kept are still read and
 * thrown away, so the reader stays aligned with the next section. After the protocol commands are
 * read, the private Clear, Insert and Add helpers repair the command list so it holds a Calibrate
 * preceded by LoadProbes and followed by LoadPlate, keeping loop back-references consistent.
 * Arrays grow with EnsureCapacity while being read and are then trimmed to the count the stream
 * gives.
 */
using System;
using System.Linq;

namespace Xfe.Services.XfdImport
{
    /// <summary>
    /// Representation of an XFD configuration
    /// </summary>
    public class XFDExperimentConfiguration
    {
        /// <summary>description</summary>
        public XFDExperimentDescription m_ExpDescription;
        /// <summary>Sequence of recipe items (base unit for experiment definition)</summary>
        public ProtocolCommand[] m_vvProtocolCommands;
        /// <summary>Name of sequence</summary>
        public string[] m_vvProtocolCommandsName;
        /// <summary>Type of plate this sequence is meant for</summary>
        public long m_plateType;
        /// <summary>Style and formatting information</summary>
        public XFDDisplay m_pDidplayProfile;
        /// <summary>Description (plate layout) of well type designation</summary>
        public WellInfoData[] m_vvWellInfo;
        /// <summary>The description of a "Group": a collection of wells for obtaining averaged measurements</summary>
        public WellGroupInfoData[] m_vvWellGroupInfo;
        /// <summary>
        /// Read as the first value of the data-collection section, which exists only above version
        /// 1.3.
        /// </summary>
        public long m_measurementType;
        /// <summary>
        /// Filled only for versions from 2.5 on.
        /// </summary>
        public DataCollectionInfo m_DataCollectionInfo;
        /// <summary>
        /// Average, offset and technique come from versions above 1.7, the volume from above 1.8,
        /// the buffer capacity from above 2.9 and the delta from above 3.5.
        /// </summary>
        public RateCalculationInfo m_O2RateCalculationInfo;
        /// <summary>
        /// pH, CO2 and PPR are each read as one six-value block, above versions 3.5, 3.9 and 4.7
        /// respectively. All four rate infos get a low-level threshold above version 5.0 and its
        /// on/off flag above 5.1.
        /// </summary>
        public RateCalculationInfo m_PHRateCalculationInfo;
        public RateCalculationInfo m_CO2RateCalculationInfo;
        public RateCalculationInfo m_PPRRateCalculationInfo;
        /// <summary>cell handling</summary>
        public XFDPlatingInfo m_PlatingInfo;
        /// <summary>
        /// Each of these imports itself from the reader when the version allows. Cell and compound
        /// info need a version above 2.0, media above 2.1, plating above 2.2 and consumables above
        /// 2.3.
        /// </summary>
        public XFDCellInfo m_CellInfo;
        public XFDCompoundInfo m_DrugInfo;
        public XFDMediaInfo m_MediaInfo;
        public XFDConsumableInfo m_ConsumableInfo;
        /// <summary>
        /// Baseline source and rates exist only above version 3.1.
        /// </summary>
        public long m_baseLineSource;
        public long[] m_baseLineRate;
        public bool[] m_baseLineRatePort;
        /// <summary>
        /// The pH bounds and the buffer-capacity table exist only above version 4.7.
        /// </summary>
        public float m_minBCTablePH;
        public float m_maxBCTablePH;
        public double[] m_vBCTable;

        public long lMagicNumber;
        public double dVersionNumber;

        /// <summary>
        /// Import configuration from XfdBinaryReader
        /// </summary>
        public void Import(XFDBinaryReader Reader)
        {
            // Sub-objects are recreated before reading. Those whose section the stream's version
            // lacks stay as newly constructed.
            m_ExpDescription = new XFDExperimentDescription();
            m_CellInfo = new XFDCellInfo();
            m_DrugInfo = new XFDCompoundInfo();
            m_PlatingInfo = new XFDPlatingInfo();
            m_MediaInfo = new XFDMediaInfo();
            m_ConsumableInfo = new XFDConsumableInfo();
            m_pDidplayProfile = new XFDDisplay();

            // now read teh configuration
            //
            this.lMagicNumber = Reader.ReadInt32();
            // Every branch below compares this value against fixed version thresholds, so it must
            // be read before anything else in the configuration.
            this.dVersionNumber = Reader.ReadDouble();// get the version number

            // description
            this.m_ExpDescription.Import(Reader);

            // protocol commands
            long nbrPc = Reader.ReadInt32();
            // Both arrays start empty, grow by doubling as entries arrive and are trimmed to
            // exactly nbrPc at the end. A count of 0 leaves them empty.
            m_vvProtocolCommands = new ProtocolCommand[0];
            m_vvProtocolCommandsName = new string[0];
            for (int i = 0; i < nbrPc; i++)
            {
                EnsureCapacity(ref m_vvProtocolCommands, i);
                EnsureCapacity(ref m_vvProtocolCommandsName, i);
                ProtocolCommandID newID = (ProtocolCommandID)Reader.ReadInt32();
                m_vvProtocolCommands[i].pcID = newID;
                this.m_vvProtocolCommands[i].pcTime = Reader.ReadInt32();
                this.m_vvProtocolCommands[i].pcSpeed = Reader.ReadInt32();
                // Files below version 2.8 get -1 as the speed of every Measure command.
                if (this.dVersionNumber < 2.8)
                    if (this.m_vvProtocolCommands[i].pcID == ProtocolCommandID.PC_Measure)
                        this.m_vvProtocolCommands[i].pcSpeed = -1;
                // Below version 3.9, a non-negative TimeDelay speed is an exponent of two and is
                // expanded here. Example: a stored speed of 3 becomes 1 << 3 = 8.
                if (this.dVersionNumber < 3.9)
                {
                    if ((this.m_vvProtocolCommands[i].pcSpeed >= 0) &&
                            (this.m_vvProtocolCommands[i].pcID == ProtocolCommandID.PC_TimeDelay))
                    {
                        long timeDelay = 0;
                        timeDelay = 1 << (int)this.m_vvProtocolCommands[i].pcSpeed;
                        this.m_vvProtocolCommands[i].pcSpeed = timeDelay;
                    }
                }

                int lExtra1 = Reader.ReadInt32();
                int lExtra2 = Reader.ReadInt32();
                this.m_vvProtocolCommands[i].pcExtra1 = lExtra1;
                this.m_vvProtocolCommands[i].pcExtra2 = lExtra2;
                // For files up to version 5.2, pcExtra1 of Calibrate commands is reset to 0 after
                // reading, so the stored value is never kept.
                if ((this.dVersionNumber <= 5.2) && (this.m_vvProtocolCommands[i].pcID == ProtocolCommandID.PC_Calibrate))
                    this.m_vvProtocolCommands[i].pcExtra1 = 0;
                // Names exist only above version 4.9, as 256-character fields cleaned by
                // NullTrimmed. In older files every name stays unset.
                if (this.dVersionNumber > 4.9)
                {
                    char[] vName = new char[256];
                    vName.Initialize();
                    vName = Reader.ReadChars(256);
                    this.m_vvProtocolCommandsName[i] = XFDBinaryReader.NullTrimmed(vName);
                }
            }
            // Trims the doubled capacity back to the exact count. Example: five commands grow the
            // arrays to lengths 1, 2, 4 and 8, and this cuts them to 5.
            Array.Resize<ProtocolCommand>(ref m_vvProtocolCommands, (int)nbrPc);
            Array.Resize<string>(ref m_vvProtocolCommandsName, (int)nbrPc);
            //check protocol command must insert LoadPlate/LoadProbe and Calibrate
            ProtocolCommand pcLoadProbes;
            // Template commands with every other field zero, inserted below wherever the protocol
            // lacks them.
            pcLoadProbes.pcID = ProtocolCommandID.PC_LoadProbes;
            pcLoadProbes.pcExtra1 = 0;
            pcLoadProbes.pcExtra2 = 0;
            pcLoadProbes.pcSpeed = 0;
            pcLoadProbes.pcTime = 0;

            ProtocolCommand pcLoadPlate;
            pcLoadPlate.pcID = ProtocolCommandID.PC_LoadPlate;
            pcLoadPlate.pcExtra1 = 0;
            pcLoadPlate.pcExtra2 = 0;
            pcLoadPlate.pcSpeed = 0;
            pcLoadPlate.pcTime = 0;
            ProtocolCommand pcCalibrate;
            pcCalibrate.pcID = ProtocolCommandID.PC_Calibrate;
            pcCalibrate.pcExtra1 = 0;
            pcCalibrate.pcExtra2 = 0;
            pcCalibrate.pcSpeed = 0;
            pcCalibrate.pcTime = 0;

            // Finds the first Calibrate; -1 means none was read.
            int iCalibrateIndex = -1;
            for (int i = 0; i < nbrPc; i++)
            {
                if (m_vvProtocolCommands[i].pcID == ProtocolCommandID.PC_Calibrate)
                {
                    iCalibrateIndex = i;
                    break;
                }
            }
            // Without a Calibrate, one is put at position 1, and an empty protocol is first reset
            // to a lone Start so that position exists. Example: zero commands become Start, then
            // Start, Calibrate, and after the steps below Start, LoadProbes, Calibrate, LoadPlate.
            if (iCalibrateIndex < 0)
            {
                if (nbrPc == 0)
                {
                    ClearProtocolCommands(false);
                    // From here nbrPc tracks the list length by hand, counting the Start just
                    // added. It is not read again after the LoadPlate checks.
                    nbrPc++;
                }
                InsertProtocolCommand(1, pcCalibrate);
                iCalibrateIndex = 1;
                nbrPc++;
            }
            // A LoadProbes is inserted right before Calibrate unless one is already there, which
            // moves Calibrate one place on. A Calibrate at position 0 gets neither this nor the
            // LoadPlate insert below, since both checks need an index of at least 1.
            if (iCalibrateIndex >= 1 && m_vvProtocolCommands[iCalibrateIndex - 1].pcID != ProtocolCommandID.PC_LoadProbes)
            {
                InsertProtocolCommand(iCalibrateIndex, pcLoadProbes);
                iCalibrateIndex++;
                nbrPc++;
            }
            // When Calibrate is last, LoadPlate is appended after it. The element at
            // iCalibrateIndex + 1 then exists for the check that follows.
            if (iCalibrateIndex == nbrPc - 1)
            {
                AddProtocolCommand(pcLoadPlate);
            }
            // Otherwise LoadPlate is inserted right after Calibrate, unless it is already there.
            if (iCalibrateIndex >= 1 && m_vvProtocolCommands[iCalibrateIndex + 1].pcID != ProtocolCommandID.PC_LoadPlate)
            {
                InsertProtocolCommand(iCalibrateIndex + 1, pcLoadPlate);
            }

            // protocol mark

            if (this.dVersionNumber > 1.0)
            {
                // Protocol marks exist above version 1.0 and are read only to move past them:
                // three integers and four 256-character fields each.
                long nbrPrm = Reader.ReadInt32();
                for (int i = 0; i < nbrPrm; i++)
                {
                    Reader.ReadInt32();
                    Reader.ReadInt32();
                    Reader.ReadInt32();
                    Reader.ReadChars(256);
                    Reader.ReadChars(256);
                    Reader.ReadChars(256);
                    Reader.ReadChars(256);
                }
            }

            long numWells;
            // well info
            if (this.dVersionNumber > 1.1)
            {
                // Well info exists above version 1.1. Before version 3.7 the well count is not
                // stored and is taken as 24.
                if (this.dVersionNumber >= 3.7)
                {
                    numWells = Reader.ReadInt32();
                }
                else
                {
                    numWells = 24;
                }
                this.m_vvWellInfo = new WellInfoData[0];
                for (int i = 0; i < numWells; i++)
                {
                    EnsureCapacity(ref this.m_vvWellInfo, i);
                    this.m_vvWellInfo[i].wType = Reader.ReadInt32();
                    this.m_vvWellInfo[i].wColor = Reader.ReadInt32();
                    char[] vLabel = new char[256];
                    vLabel.Initialize();
                    vLabel = Reader.ReadChars(256);
                    this.m_vvWellInfo[i].wLabel = XFDBinaryReader.NullTrimmed(vLabel);
                }
                Array.Resize<WellInfoData>(ref this.m_vvWellInfo, (int)numWells);
                // actualWgi keeps the group count from the stream and drives the reading, while
                // nbrPwgi becomes the array size.
                long nbrPwgi = Reader.ReadInt32();
                long actualWgi = nbrPwgi;
                // The group array is at least 12 long, and exactly 12 with 24 wells. Example: 8
                // groups give 12 slots, with the last four filled by defaults below. 20 groups
                // with 96 wells give 20 slots. 16 groups with 24 wells give 12 slots, and the last
                // four groups are read and dropped.
                if ((nbrPwgi > 12) && (numWells == 24) || (nbrPwgi < 12)) nbrPwgi = 12;
                this.m_vvWellGroupInfo = new WellGroupInfoData[nbrPwgi];
                // Every group the stream holds is read, even one without a slot, so the reader
                // stays at the right position. The i < Length checks decide only whether the
                // values are stored.
                for (int i = 0; i < actualWgi; i++)
                {
                    char[] vwgiLabel = new char[256];
                    vwgiLabel.Initialize();
                    vwgiLabel = Reader.ReadChars(256);
                    if (i < this.m_vvWellGroupInfo.Length)
                        this.m_vvWellGroupInfo[i].m_wgiLabel = XFDBinaryReader.NullTrimmed(vwgiLabel);
                    // Group colours are stored above version 1.9; older groups get colour 0.
                    if (this.dVersionNumber > 1.9)
                    {
                        if (i < this.m_vvWellGroupInfo.Length)
                            this.m_vvWellGroupInfo[i].m_wgiColor = Reader.ReadInt32();
                        else
                            Reader.ReadInt32();
                    }
                    else
                    {
                        if (i < this.m_vvWellGroupInfo.Length)
                            this.m_vvWellGroupInfo[i].m_wgiColor = 0;
                    }
                    if (this.dVersionNumber >= 3.3)
                    {
                        // From version 3.3, each group has a counted list of well numbers, grown
                        // and trimmed like the other arrays. Older files store no well list.
                        long nbrLWells = Reader.ReadInt32();
                        if (i < this.m_vvWellGroupInfo.Length)
                            this.m_vvWellGroupInfo[i].m_wgiWells = new long[0];
                        for (int ii = 0; ii < nbrLWells; ii++)
                        {
                            long well = Reader.ReadInt32();
                            if (i < this.m_vvWellGroupInfo.Length)
                            {
                                EnsureCapacity(ref this.m_vvWellGroupInfo[i].m_wgiWells, ii);
                                this.m_vvWellGroupInfo[i].m_wgiWells[ii] = well;
                            }
                        }
                        if (i < this.m_vvWellGroupInfo.Length)
                            Array.Resize<long>(ref this.m_vvWellGroupInfo[i].m_wgiWells, (int)nbrLWells);
                        // OCR target, range and source exist above version 5.3, with the cell and
                        // compound indexes added later. A stored group without those indexes gets
                        // -1 for both. A dropped group reads the same fields into nothing to stay
                        // aligned.
                        if (this.dVersionNumber > 5.3)
                        {
                            if (i < this.m_vvWellGroupInfo.Length)
                            {
                                this.m_vvWellGroupInfo[i].m_wgiOcrTarget = Reader.ReadDouble();
                                this.m_vvWellGroupInfo[i].m_wgiOcrRange = Reader.ReadDouble();
                                this.m_vvWellGroupInfo[i].m_wgiSource = Reader.ReadInt32();
                                if (this.dVersionNumber >= 5.5)
                                {
                                    this.m_vvWellGroupInfo[i].m_wgiCellIndex = Reader.ReadInt32();
                                    this.m_vvWellGroupInfo[i].m_wgiDrugIndex = Reader.ReadInt32();
                                }
                                else
                                {
                                    this.m_vvWellGroupInfo[i].m_wgiCellIndex = -1;
                                    this.m_vvWellGroupInfo[i].m_wgiDrugIndex = -1;
                                }
                            }
                            else
                            {
                                Reader.ReadDouble();
                                Reader.ReadDouble();
                                Reader.ReadInt32();
                                if (this.dVersionNumber > 5.4)
                                {
                                    Reader.ReadInt32();
                                    Reader.ReadInt32();
                                }
                            }
                        }
                        else
                        {
                            // Files from version 3.3 up to 5.3 get neutral defaults: zero OCR
                            // target and range, and -1 for the source and both indexes.
                            if (i < this.m_vvWellGroupInfo.Length)
                            {
                                this.m_vvWellGroupInfo[i].m_wgiOcrTarget = 0;
                                this.m_vvWellGroupInfo[i].m_wgiOcrRange = 0; ;
                                this.m_vvWellGroupInfo[i].m_wgiSource = -1;
                                this.m_vvWellGroupInfo[i].m_wgiCellIndex = -1;
                                this.m_vvWellGroupInfo[i].m_wgiDrugIndex = -1;
                            }
                        }
                    }
                }
                // Make certain arrays of size 12, regardless of desired size
                if (actualWgi < 12)
                {
                    // Slots beyond the groups the stream held are filled with numbered defaults.
                    // Example: with 9 groups read, slots 9, 10 and 11 become Group 10, Group 11
                    // and Group 12.
                    for (int ng = (int)actualWgi; ng < 12; ng++)
                    {
                        int n = ng + 1;
                        this.m_vvWellGroupInfo[ng].m_wgiLabel = "Group " + n.ToString();
                        this.m_vvWellGroupInfo[ng].m_wgiColor = 0;
                        this.m_vvWellGroupInfo[ng].m_wgiOcrTarget = 0;
                        this.m_vvWellGroupInfo[ng].m_wgiOcrRange = 0;
                        this.m_vvWellGroupInfo[ng].m_wgiSource = -1;
                        this.m_vvWellGroupInfo[ng].m_wgiCellIndex = -1;
                        this.m_vvWellGroupInfo[ng].m_wgiDrugIndex = -1;
                    }
                }
            }
            // original design for Group
            if (this.dVersionNumber > 1.2)
            {
                // Four legacy group blocks above version 1.2 are read and discarded: two floats
                // and two 256-character fields each.
                for (int i = 0; i < 4; i++)
                {
                    Reader.ReadSingle();
                    Reader.ReadSingle();
                    Reader.ReadChars(256);
                    Reader.ReadChars(256);
                }
            }
            // data collection
            if (this.dVersionNumber > 1.3)
            {
                this.m_measurementType = Reader.ReadInt32();
                // Files below version 2.5 hold two counted lists of four-integer records followed
                // by three integers, all skipped. Example: a count of 3 skips 12 integers.
                if (this.dVersionNumber < 2.5)
                {
                    long nptr = Reader.ReadInt32();
                    for (int i = 0; i < nptr * 4; i++)
                        Reader.ReadInt32();
                    nptr = Reader.ReadInt32();
                    for (int i = 0; i < nptr * 4; i++)
                        Reader.ReadInt32();
                    Reader.ReadInt32();
                    Reader.ReadInt32();
                    Reader.ReadInt32();
                }
                else
                {
                    m_DataCollectionInfo.dcPhBoardAddress = Reader.ReadInt32();
                    m_DataCollectionInfo.dcO2BoardAddress = Reader.ReadInt32();
                    m_DataCollectionInfo.dcDwellTime = Reader.ReadInt32();
                    m_DataCollectionInfo.dcMeasLength = Reader.ReadInt32();
                    // Files from version 2.5 up to 2.7 carry trailing values here: exactly 2.5 has
                    // two integers, and later ones have 24 pairs. All of them are skipped.
                    if (this.dVersionNumber < 2.7)
                    {
                        if (this.dVersionNumber == 2.5)
                        {
                            Reader.ReadInt32();
                            Reader.ReadInt32();
                        }
                        else
                        {
                            for (int i = 0; i < 24; i++)
                            {
                                Reader.ReadInt32();
                                Reader.ReadInt32();
                            }
                        }
                    }
                }
            }
            // plate type
            if (this.dVersionNumber > 1.4)
            {
                // Plate type exists above version 1.4; for older files m_plateType is not touched.
                this.m_plateType = Reader.ReadInt32();
            }
            // display profile
            if (this.dVersionNumber > 1.5)
            {
                this.m_pDidplayProfile.Import(Reader);
            }
            // One integer present only between versions 1.6 and 2.5 is skipped.
            if ((this.dVersionNumber > 1.6) && (this.dVersionNumber < 2.5))
            {
                Reader.ReadInt32();
            }
            //rate calculation for O2
            if (this.dVersionNumber > 1.7)
            {
                m_O2RateCalculationInfo.RateAverage = Reader.ReadInt32();
                m_O2RateCalculationInfo.RateOffset = Reader.ReadInt32();
                m_O2RateCalculationInfo.RateTechnique = Reader.ReadInt32();
            }
            if (this.dVersionNumber > 1.8)
            {
                m_O2RateCalculationInfo.RateVolume = Reader.ReadSingle();
            }
            if (this.dVersionNumber > 2.0)
            {
                m_CellInfo.Import(Reader);
                m_DrugInfo.Import(Reader);
            }
            if (this.dVersionNumber > 2.1)
            {
                m_MediaInfo.Import(Reader);
            }
            if (this.dVersionNumber > 2.2)
            {
                m_PlatingInfo.Import(Reader);
            }
            if (this.dVersionNumber > 2.3)
            {
                m_ConsumableInfo.Import(Reader);
            }
            if (this.dVersionNumber > 2.9)
            {
                m_O2RateCalculationInfo.RateBufferCapacity = Reader.ReadDouble();
            }
            if (this.dVersionNumber > 3.1)
            {
                this.m_baseLineSource = Reader.ReadInt32();
                // Below version 3.4 only one baseline rate is stored, and the other three slots
                // are set to -1. Later files hold a count, and only the first four rates are
                // stored in place; the rest are read past.
                if (this.dVersionNumber < 3.4)
                {
                    this.m_baseLineRate = new long[4];
                    this.m_baseLineRate[0] = Reader.ReadInt32();
                    this.m_baseLineRate[1] = -1;
                    this.m_baseLineRate[2] = -1;
                    this.m_baseLineRate[3] = -1;
                }
                else
                {
                    long n = Reader.ReadInt32();
                    this.m_baseLineRate = new long[0];
                    for (int i = 0; i < n; i++)
                    {
                        long tmp = Reader.ReadInt32();
                        if (i < 4)
                        {
                            EnsureCapacity(ref this.m_baseLineRate, i);
                            this.m_baseLineRate[i] = tmp;
                        }
                    }
                    Array.Resize<long>(ref this.m_baseLineRate, (int)n);
                }
            }
            // Always four entries. They are false unless the version is above 3.4 and the stream
            // supplies them.
            m_baseLineRatePort = new bool[4];
            if (this.dVersionNumber > 3.4)
            {
                for (int i = 0; i < 4; i++)
                {
                    this.m_baseLineRatePort[i] = Reader.ReadBoolean();
                }
            }
            if (this.dVersionNumber > 3.5)
            {
                m_O2RateCalculationInfo.RateDelta = Reader.ReadDouble();
                m_PHRateCalculationInfo.RateAverage = Reader.ReadInt32();
                m_PHRateCalculationInfo.RateOffset = Reader.ReadInt32();
                m_PHRateCalculationInfo.RateTechnique = Reader.ReadInt32();
                m_PHRateCalculationInfo.RateVolume = Reader.ReadSingle();
                m_PHRateCalculationInfo.RateBufferCapacity = Reader.ReadDouble();
                m_PHRateCalculationInfo.RateDelta = Reader.ReadDouble();
            }
            if (this.dVersionNumber > 3.9)
            {
                m_CO2RateCalculationInfo.RateAverage = Reader.ReadInt32();
                m_CO2RateCalculationInfo.RateOffset = Reader.ReadInt32();
                m_CO2RateCalculationInfo.RateTechnique = Reader.ReadInt32();
                m_CO2RateCalculationInfo.RateVolume = Reader.ReadSingle();
                m_CO2RateCalculationInfo.RateBufferCapacity = Reader.ReadDouble();
                m_CO2RateCalculationInfo.RateDelta = Reader.ReadDouble();
            }

            if (this.dVersionNumber > 4.7)
            {
                m_PPRRateCalculationInfo.RateAverage = Reader.ReadInt32();
                m_PPRRateCalculationInfo.RateOffset = Reader.ReadInt32();
                m_PPRRateCalculationInfo.RateTechnique = Reader.ReadInt32();
                //convert old ppr rate technique to current technique
                //ppr average 5=>3, 6=>4
                if (m_PPRRateCalculationInfo.RateTechnique == 5) m_PPRRateCalculationInfo.RateTechnique = 3;
                else if (m_PPRRateCalculationInfo.RateTechnique == 6) m_PPRRateCalculationInfo.RateTechnique = 4;
                else if (m_PPRRateCalculationInfo.RateTechnique < 3) m_PPRRateCalculationInfo.RateTechnique = 3;
                // After the remap above, no PPR technique below 3 remains; techniques 3, 4 and 7
                // or higher pass through unchanged.
                m_PPRRateCalculationInfo.RateVolume = Reader.ReadSingle();
                m_PPRRateCalculationInfo.RateBufferCapacity = Reader.ReadDouble();
                m_PPRRateCalculationInfo.RateDelta = Reader.ReadDouble();
            }

            // The buffer-capacity table is a counted list of doubles, read only above version 4.7
            // together with its two pH bounds. A count of 0 gives an empty table.
            if (this.dVersionNumber > 4.7)
            {
                this.m_minBCTablePH = Reader.ReadSingle();
                this.m_maxBCTablePH = Reader.ReadSingle();
                long numBCTable = Reader.ReadInt32();
                m_vBCTable = new double[0];
                for (int i = 0; i < numBCTable; i++)
                {
                    EnsureCapacity(ref this.m_vBCTable, i);
                    this.m_vBCTable[i] = Reader.ReadDouble();
                }
                Array.Resize<double>(ref this.m_vBCTable, (int)numBCTable);
            }

            if (this.dVersionNumber > 5.0)
            {
                m_CO2RateCalculationInfo.LowLevelThreshold = Reader.ReadDouble();
                m_PHRateCalculationInfo.LowLevelThreshold = Reader.ReadDouble();
                m_O2RateCalculationInfo.LowLevelThreshold = Reader.ReadDouble();
                m_PPRRateCalculationInfo.LowLevelThreshold = Reader.ReadDouble();
            }

            // Above version 5.1 the four flags are read with ReadBOOL, in the same CO2, pH, O2,
            // PPR order as the thresholds. Older files turn all four off.
            if (this.dVersionNumber > 5.1)
            {
                m_CO2RateCalculationInfo.ApplyLowLevelThreshold = Reader.ReadBOOL();
                m_PHRateCalculationInfo.ApplyLowLevelThreshold = Reader.ReadBOOL();
                m_O2RateCalculationInfo.ApplyLowLevelThreshold = Reader.ReadBOOL();
                m_PPRRateCalculationInfo.ApplyLowLevelThreshold = Reader.ReadBOOL();
            }
            else
            {
                m_CO2RateCalculationInfo.ApplyLowLevelThreshold = false;
                m_PHRateCalculationInfo.ApplyLowLevelThreshold = false;
                m_O2RateCalculationInfo.ApplyLowLevelThreshold = false;
                m_PPRRateCalculationInfo.ApplyLowLevelThreshold = false;
            }
        }


        /// <summary>
        /// Grows items so that index is valid, at least doubling the length so repeated growth
        /// stays cheap. Callers trim with Array.Resize once the final count is known. Example:
        /// length 4 and index 4 give length 8, and length 0 and index 0 give 1.
        /// </summary>
        private static void EnsureCapacity<T>(ref T[] items, int index)
        {
            if (index < items.Length) return;
            Array.Resize<T>(ref items, Math.Max(index + 1, items.Length * 2));
        }

        /// <summary>
        /// Replaces the whole protocol with a lone Start, or with Start followed by Calibrate when
        /// AddCalibrate is true. The names array is resized to match, so every name is reset.
        /// </summary>
        private void ClearProtocolCommands(bool AddCalibrate)
        {
            Array.Resize<ProtocolCommand>(ref m_vvProtocolCommands, 0);
            Array.Resize<string>(ref m_vvProtocolCommandsName, 0);

            ProtocolCommand vCommand;
            vCommand.pcID = ProtocolCommandID.PC_Start;
            vCommand.pcSpeed = 0;
            vCommand.pcTime = 0;
            vCommand.pcExtra1 = 0;
            vCommand.pcExtra2 = 0;

            if (AddCalibrate)
            {
                Array.Resize<ProtocolCommand>(ref m_vvProtocolCommands, 2);
                Array.Resize<string>(ref m_vvProtocolCommandsName, 2);
            }
            else
            {
                Array.Resize<ProtocolCommand>(ref m_vvProtocolCommands, 1);
                Array.Resize<string>(ref m_vvProtocolCommandsName, 1);
            }
            m_vvProtocolCommands[0] = vCommand;

            // The Calibrate entry reuses the Start command's zeroed fields, with only the ID
            // changed.
            vCommand.pcID = ProtocolCommandID.PC_Calibrate;
            vCommand.pcExtra1 = 0;

            if (AddCalibrate)
            {
                m_vvProtocolCommands[1] = vCommand;
            }
        }
        /// <summary>
        /// Inserts pcCommand at index while keeping the protocol's rules, and returns without any
        /// change when a rule forbids it. The names array is shifted together with the commands, so
        /// both stay the same length.
        /// </summary>
        private void InsertProtocolCommand(int index, ProtocolCommand pcCommand)
        {
            if (pcCommand.pcID == ProtocolCommandID.PC_MediaChange) return;

            int size = m_vvProtocolCommands.Length;
            int loopAdjust = 1;
            int i;

            // MediaChange is never inserted, and position 0 takes only Start. An index equal to
            // the length appends through AddProtocolCommand, and an index outside the array is
            // ignored. When position 1 already holds Calibrate, only LoadProbes may go in front of
            // it.
            if (index == 0 && pcCommand.pcID != ProtocolCommandID.PC_Start)
                return;
            else if (size == index)
            {
                AddProtocolCommand(pcCommand);
                return;
            }
            else if (index > size || index < 0)
                return;
            else if (index == 1 && m_vvProtocolCommands[1].pcID == ProtocolCommandID.PC_Calibrate &&
                pcCommand.pcID != ProtocolCommandID.PC_MediaChange && pcCommand.pcID != ProtocolCommandID.PC_LoadProbes)
                return;
            else if (pcCommand.pcID == ProtocolCommandID.PC_LoopStart)
            {
                // A LoopStart becomes a pair: LoopStart at index, and a LoopEnd at index + 1 whose
                // pcSpeed holds its LoopStart's position. A loopAdjust of 2 tells the fix-up loop
                // that two places were taken.
                loopAdjust = 2;
                Array.Resize<ProtocolCommand>(ref m_vvProtocolCommands, size + 2);
                Array.Resize<string>(ref m_vvProtocolCommandsName, size + 2);
                for (i = size - 1; i >= index; i--)
                {
                    m_vvProtocolCommands[i + 2] = m_vvProtocolCommands[i];
                    m_vvProtocolCommandsName[i + 2] = m_vvProtocolCommandsName[i];
                }
                m_vvProtocolCommands[index] = pcCommand;
                pcCommand.pcID = ProtocolCommandID.PC_LoopEnd;
                pcCommand.pcSpeed = index;
                m_vvProtocolCommands[index + 1] = pcCommand;
            }
            else if (pcCommand.pcID == ProtocolCommandID.PC_Start)
            {
                // Start is allowed only once, and only at position 0.
                for (i = 0; i < size; i++)
                {
                    if (m_vvProtocolCommands[i].pcID == ProtocolCommandID.PC_Start) return;
                }
                if (index != 0) return;
                Array.Resize<ProtocolCommand>(ref m_vvProtocolCommands, size + 1);
                Array.Resize<string>(ref m_vvProtocolCommandsName, size + 1);
                for (i = size - 1; i >= index; i--)
                {
                    m_vvProtocolCommands[i + 1] = m_vvProtocolCommands[i];
                    m_vvProtocolCommandsName[i + 1] = m_vvProtocolCommandsName[i];
                }
                m_vvProtocolCommands[index] = pcCommand;
            }
            else if (pcCommand.pcID == ProtocolCommandID.PC_Calibrate)
            {
                // Calibrate is allowed only once, at position 1, or at 2 when position 1 holds
                // MediaChange.
                for (i = 0; i < size; i++)
                {
                    if (m_vvProtocolCommands[i].pcID == ProtocolCommandID.PC_Calibrate)
                        return;
                }
                if (index > 2) return;
                if (index == 2 && m_vvProtocolCommands[1].pcID != ProtocolCommandID.PC_MediaChange) return;
                Array.Resize<ProtocolCommand>(ref m_vvProtocolCommands, size + 1);
                Array.Resize<string>(ref m_vvProtocolCommandsName, size + 1);
                for (i = size - 1; i >= index; i--)
                {
                    m_vvProtocolCommands[i + 1] = m_vvProtocolCommands[i];
                    m_vvProtocolCommandsName[i + 1] = m_vvProtocolCommandsName[i];
                }
                m_vvProtocolCommands[index] = pcCommand;
            }
            else if (pcCommand.pcID == ProtocolCommandID.PC_Equilibrate)
            {
                // Equilibrate must directly follow Calibrate, Interrupt, Start or MediaChange.
                // Here index is at least 1, since index 0 returned above for every command but
                // Start.
                if (m_vvProtocolCommands[index - 1].pcID != ProtocolCommandID.PC_Calibrate &&
                    m_vvProtocolCommands[index - 1].pcID != ProtocolCommandID.PC_Interrupt &&
                    m_vvProtocolCommands[index - 1].pcID != ProtocolCommandID.PC_Start &&
                    m_vvProtocolCommands[index - 1].pcID != ProtocolCommandID.PC_MediaChange)
                    return;
                Array.Resize<ProtocolCommand>(ref m_vvProtocolCommands, size + 1);
                Array.Resize<string>(ref m_vvProtocolCommandsName, size + 1);
                for (i = size - 1; i >= index; i--)
                {
                    m_vvProtocolCommands[i + 1] = m_vvProtocolCommands[i];
                    m_vvProtocolCommandsName[i + 1] = m_vvProtocolCommandsName[i];
                }
                m_vvProtocolCommands[index] = pcCommand;
            }
            else if (pcCommand.pcID == ProtocolCommandID.PC_Inject)
            {
                // Refuses an Inject that would sit inside a loop. Scanning from index, a LoopEnd
                // met before any LoopStart closes a loop that opened before index. Example: in
                // Start, LoopStart, Measure, LoopEnd, inserting at 2 meets the LoopEnd first and
                // returns.
                long loopEnds = 0;
                for (i = index; i < size; i++)
                {
                    if (m_vvProtocolCommands[i].pcID == ProtocolCommandID.PC_LoopStart)
                    {
                        loopEnds++;
                        continue;
                    }
                    if (m_vvProtocolCommands[i].pcID == ProtocolCommandID.PC_LoopEnd)
                    {
                        if (loopEnds == 0) return;
                        loopEnds--;
                    }
                }

                // pcSpeed picks one of four slots, and each slot may hold only one Inject in the
                // whole protocol.
                bool[] injects = new bool[4];
                for (i = 0; i < size; i++)
                {
                    if (m_vvProtocolCommands[i].pcID == ProtocolCommandID.PC_Inject)
                    {
                        injects[m_vvProtocolCommands[i].pcSpeed] = true;
                    }
                }
                if (injects[pcCommand.pcSpeed] == true) return;
                Array.Resize<ProtocolCommand>(ref m_vvProtocolCommands, size + 1);
                Array.Resize<string>(ref m_vvProtocolCommandsName, size + 1);
                for (i = size - 1; i >= index; i--)
                {
                    m_vvProtocolCommands[i + 1] = m_vvProtocolCommands[i];
                    m_vvProtocolCommandsName[i + 1] = m_vvProtocolCommandsName[i];
                }
                m_vvProtocolCommands[index] = pcCommand;
            }
            else
            {
                Array.Resize<ProtocolCommand>(ref m_vvProtocolCommands, size + 1);
                Array.Resize<string>(ref m_vvProtocolCommandsName, size + 1);
                for (i = size - 1; i >= index; i--)
                {
                    m_vvProtocolCommands[i + 1] = m_vvProtocolCommands[i];
                    m_vvProtocolCommandsName[i + 1] = m_vvProtocolCommandsName[i];
                }
                m_vvProtocolCommands[index] = pcCommand;
            }

            // Every later LoopEnd whose pcSpeed points at or past index is moved on by loopAdjust,
            // because its LoopStart moved too. Example: a LoopStart at 5 with its LoopEnd at 7
            // (pcSpeed 5) sits at 6 after an insert at 3, and its LoopEnd, now at 8, holds 6.
            // Starting at index + loopAdjust leaves a just-inserted LoopEnd unchanged.
            for (i = index + loopAdjust; i < size + loopAdjust; i++)
            {
                if (m_vvProtocolCommands[i].pcID == ProtocolCommandID.PC_LoopEnd &&
                    m_vvProtocolCommands[i].pcSpeed >= index)
                {
                    m_vvProtocolCommands[i].pcSpeed += loopAdjust;
                }
            }
        }
        /// <summary>
        /// Appends pcCommand under the same rules as InsertProtocolCommand, checked against the end
        /// of the list, and does nothing when a rule forbids it. New name slots are left unset.
        /// </summary>
        private void AddProtocolCommand(ProtocolCommand pcCommand)
        {
            int size = m_vvProtocolCommands.Length;
            if (pcCommand.pcID == ProtocolCommandID.PC_MediaChange) return;

            // A LoopStart is appended together with its LoopEnd, whose pcSpeed is the LoopStart's
            // position.
            if (pcCommand.pcID == ProtocolCommandID.PC_LoopStart)
            {
                Array.Resize<ProtocolCommand>(ref m_vvProtocolCommands, size + 2);
                Array.Resize<string>(ref m_vvProtocolCommandsName, size + 2);
                m_vvProtocolCommands[size] = pcCommand;
                pcCommand.pcID = ProtocolCommandID.PC_LoopEnd;
                pcCommand.pcSpeed = size;
                m_vvProtocolCommands[size + 1] = pcCommand;
                return;
            }

            if (pcCommand.pcID == ProtocolCommandID.PC_Start)
            {
                for (int i = 0; i < size; i++)
                {
                    if (m_vvProtocolCommands[i].pcID == ProtocolCommandID.PC_Start)
                        return;
                }
                // Start can only be the first command of an empty list.
                if (size != 0)
                    return;
                Array.Resize<ProtocolCommand>(ref m_vvProtocolCommands, size + 1);
                Array.Resize<string>(ref m_vvProtocolCommandsName, size + 1);
                m_vvProtocolCommands[size] = pcCommand;
                return;
            }

            if (pcCommand.pcID == ProtocolCommandID.PC_Calibrate)
            {
                for (int i = 0; i < size; i++)
                {
                    if (m_vvProtocolCommands[i].pcID == ProtocolCommandID.PC_Calibrate)
                        return;
                }
                // Calibrate is appended only while the list has at most two commands, and with two
                // only when the second is MediaChange.
                if (size > 2) return;
                if (size == 2 && m_vvProtocolCommands[1].pcID != ProtocolCommandID.PC_MediaChange) return;
                Array.Resize<ProtocolCommand>(ref m_vvProtocolCommands, size + 1);
                Array.Resize<string>(ref m_vvProtocolCommandsName, size + 1);
                m_vvProtocolCommands[size] = pcCommand;
                return;
            }

            if (pcCommand.pcID == ProtocolCommandID.PC_Equilibrate)
            {
                // The predecessor check is skipped when exactly one command is present, so
                // Equilibrate may always follow a single first command.
                if (size != 1 && m_vvProtocolCommands[size - 1].pcID != ProtocolCommandID.PC_Calibrate &&
                    m_vvProtocolCommands[size - 1].pcID != ProtocolCommandID.PC_Interrupt &&
                    m_vvProtocolCommands[size - 1].pcID != ProtocolCommandID.PC_Start &&
                    m_vvProtocolCommands[size - 1].pcID != ProtocolCommandID.PC_MediaChange)
                    return;
                Array.Resize<ProtocolCommand>(ref m_vvProtocolCommands, size + 1);
                Array.Resize<string>(ref m_vvProtocolCommandsName, size + 1);
                m_vvProtocolCommands[size] = pcCommand;
                return;
            }

            if (pcCommand.pcID == ProtocolCommandID.PC_Inject)
            {
                // Unlike insertion, appending applies no loop check; only the rule of one Inject
                // per slot applies.
                bool[] injects = new bool[4];
                for (int i = 0; i < size; i++)
                {
                    if (m_vvProtocolCommands[i].pcID == ProtocolCommandID.PC_Inject)
                    {
                        injects[m_vvProtocolCommands[i].pcSpeed] = true;
                    }
                }
                if (injects[pcCommand.pcSpeed] == true) return;

                Array.Resize<ProtocolCommand>(ref m_vvProtocolCommands, size + 1);
                Array.Resize<string>(ref m_vvProtocolCommandsName, size + 1);
                m_vvProtocolCommands[size] = pcCommand;
                return;
            }
            // Any other command is appended unconditionally.
            Array.Resize<ProtocolCommand>(ref m_vvProtocolCommands, size + 1);
            Array.Resize<string>(ref m_vvProtocolCommandsName, size + 1);
            m_vvProtocolCommands[size] = pcCommand;
        }
    }

}
