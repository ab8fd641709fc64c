using System;
using System.Collections.Generic;

namespace Xfe.Services.XfdImport
{
    /// <summary>
    /// Media records and per-well layouts for the three layers, where indices 0, 1 and 2 are L, M
    /// and S.
    /// </summary>
    public class XFDMediaInfo
    {
        /// <summary>
        /// Vector of all the various predefined media (L/M/S).  Used by the commands that PC_MixMedia
        /// (RATE_SETMEDIALAYERS_STRUCTURE)
        /// </summary>
        public MediaLayoutInfo[][] m_vMediaLayout;

        /// <summary>
        /// Media Layer info.  0,1,2 are the indices for L/M/S.
        /// Used (between other things) to setup the m_vMediaLayout vector.
        /// (RATE_INSTRUMENTMEDIAINFO_FIELD_STRUCTURE).
        /// </summary>
        public MediaInfoData[][] m_vMediaInfo;

        /// <summary>
        /// Volume in each well after the pre-assay steps.  This is the MEDIA volume which is assumed to be
        /// filled to adjust for media evaporation
        /// </summary>
        public float m_miVolume;

        public XFDMediaInfo()
        {
            m_vMediaLayout = new MediaLayoutInfo[3][];
            m_vMediaInfo = new MediaInfoData[3][];
        }

        /// <summary>
        /// Allocates the layout arrays for NumWells entries. Layer 2 is four times larger, so 3
        /// wells gives 3, 3 and 12 slots, and every slot starts with media index -1.
        /// </summary>
        private void Initialize( long NumWells )
        {
            for(long i = 0; i < 3; ++i)
            {
                long Multiplier = NumWells;

                if(i == 2)
                {
                    Multiplier = Multiplier * 4;
                }

                m_vMediaLayout[i] = new MediaLayoutInfo[Multiplier];

                for (int j = 0; j < Multiplier; j++)
                {
                    //Initialize with nothings
                    m_vMediaLayout[i][j].mlMediaIndex = -1;
                    m_vMediaLayout[i][j].mlVolume = 0.0f;
                    m_vMediaLayout[i][j].mlVolumeUnit = 0;
                }
            }
        }

        public void Import(XFDBinaryReader Reader)
        {
            // The unused leading int32 keeps the version read aligned.
            int iUnused = Reader.ReadInt32();

            //XFP Version Number
            double versionNumber = Reader.ReadDouble();

            // Files before 1.2 have no record counts and are read as exactly one record per layer.
            long[] NumRecords = new long[3];
            NumRecords[0] = 1;
            NumRecords[1] = 1;
            NumRecords[2] = 1;

            if (versionNumber >= 1.3)
            {
                //Introduced in file format 1.3
                m_miVolume = Reader.ReadSingle();
            }
            else
            {
                //All consumables had a 900ul max volume pre-xfd-fileformat-1.3
                m_miVolume = 900f;
            }

            if (versionNumber >= 1.2)
            {
                NumRecords[0] = Reader.ReadInt32();
                NumRecords[1] = Reader.ReadInt32();
                NumRecords[2] = Reader.ReadInt32();
            }

            for (int k = 0; k < 3; k++)
            {
                var records = new List<MediaInfoData>();

                for (long j = 0; j < NumRecords[k]; j++)
                {
                    MediaInfoData record = new MediaInfoData();

                    char[] tempname = new char[256];
                    tempname.Initialize();

                    //Name of the media
                    tempname = Reader.ReadChars(256);
                    record.m_miName = XFDBinaryReader.NullTrimmed(tempname);

                    tempname.Initialize();
                    tempname = Reader.ReadChars(256);
                    record.m_miBaseType = XFDBinaryReader.NullTrimmed(tempname);

                    //Pre-XFD-FF-1.3 this was the media type field.
                    if (versionNumber < 1.3)
                    {
                        // Files before 1.3 hold an extra 256-char type string here, which is read
                        // and dropped.
                        tempname = Reader.ReadChars(256);
                    }

                    tempname.Initialize();
                    tempname = Reader.ReadChars(256);
                    record.m_miLotNumber = XFDBinaryReader.NullTrimmed(tempname);

                    tempname.Initialize();
                    tempname = Reader.ReadChars(256);
                    record.m_miSupplements = XFDBinaryReader.NullTrimmed(tempname);

                    tempname.Initialize();
                    tempname = Reader.ReadChars(256);
                    record.m_miPreparer = XFDBinaryReader.NullTrimmed(tempname);

                    //Pre-XFD-FF-1.3 field, no longer used.
                    if (versionNumber < 1.3)
                    {
                        double unused = Reader.ReadDouble();
                    }

                    record.m_miPreparationDate = Reader.ReadDouble();

                    //Measured from original liquid
                    record.m_miOriginalPh = Reader.ReadSingle();

                    //Measured with CO2 partial exchange
                    record.m_miDayOfUsePh = Reader.ReadSingle();

                    //Pre-XFD-FF-1.3
                    if (versionNumber < 1.3)
                    {
                        // Four legacy floats read only to advance the stream.
                        float unused1 = Reader.ReadSingle(), //bicarb
                              unused2 = Reader.ReadSingle(), //HEPES
                              unused3 = Reader.ReadSingle(), //temperature
                              unused4 = Reader.ReadSingle(); //temperature
                    }

                    //Source vendor of the media
                    if (versionNumber > 1.0)
                    {
                        tempname.Initialize();
                        tempname = Reader.ReadChars(256);
                        record.m_miSource = XFDBinaryReader.NullTrimmed(tempname);
                    }

                    // Strictly greater than 1.3, so the solvent fields are absent at exactly 1.3.
                    if (versionNumber > 1.3)
                    {
                        //Solvent of the media
                        tempname.Initialize();
                        tempname = Reader.ReadChars(256);
                        record.m_miSolvent = XFDBinaryReader.NullTrimmed(tempname);

                        //Solvent concentration of the media
                        record.m_miSolventConcentration = Reader.ReadSingle();
                        record.m_miSolventConcentrationUnit = Reader.ReadInt32();
                    }

                    if (versionNumber > 1.5)
                    {
                        record.m_miBufferCapacity = Reader.ReadDouble();
                    }

                    records.Add(record);
                }

                m_vMediaInfo[k] = records.ToArray();
            }

            if (versionNumber >= 1.2)
            {
                //Pre-XFD-FF 1.3. Now stored elsewhere.
                long hack = Reader.ReadInt32();

                var layouts = new List<MediaLayoutInfo>[3];

                for (long i = 0; i < 3; i++)
                {
                    layouts[i] = new List<MediaLayoutInfo>();
                    long layoutSize = hack;

                    //the stamps (post xfd-ff 1.3) is stored as a quadrant of the full 96-well plate.
                    // In other word, even though hack was the injector size (typically 3x dmso+2*media+1*other), post-xfd-ff 1.3
                    // it was stored as 3*4, or 12 records.
                    if (i == 2 && versionNumber > 1.3)
                    {
                        layoutSize *= 4;
                    }

                    for (long j = 0; j < layoutSize; ++j)
                    {
                        MediaLayoutInfo layout = new MediaLayoutInfo();
                        layout.mlMediaIndex = Reader.ReadInt32();
                        layout.mlVolume = Reader.ReadSingle();
                        layout.mlVolumeUnit = Reader.ReadInt32();

                        //clean up bad file data
                        if (NumRecords[i] == 0)
                        {
                            layout.mlMediaIndex = -1;
                        }

                        layouts[i].Add(layout);
                    }
                }

                // Allocated after reading so the arrays match the read counts. CopyTo needs each
                // target at least as long as its list, and for versions up to 1.3 layer 2 reads
                // fewer records than its slot count, leaving the remainder at -1.
                Initialize(hack);

                for (int i = 0; i < 3; i++)
                {
                    layouts[i].CopyTo(m_vMediaLayout[i]);
                }
            }
        }
    }
}
