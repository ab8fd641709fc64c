using System;


namespace Xfe.Services.XfdImport
{
    /// <summary>
    /// Reads one experiment-description record from the binary stream. Fields are read strictly in
    /// file order and gated by version, so the reads must stay in this sequence or every later
    /// field comes out shifted.
    /// </summary>
    public class XFDExperimentDescription
    {

        /// <summary>
        /// Name of the Assay.
        /// </summary>
        public string m_szAssayName;

        /// <summary>
        /// Name of the Project the experiment was part of.
        /// </summary>
        public string m_szProjectName;

        /// <summary>
        /// Number of the project the experiment was part of.
        /// </summary>
        public string m_szProjectNumber;

        /// <summary>
        /// Lab tech PID name.
        /// </summary>
        public string m_szLabTech;

        /// <summary>
        /// Name of result file for this experiment.
        /// </summary>
        public string m_szResultFileName;

        /// <summary>
        /// Notes.  Freeform (within reason, obviously).
        /// </summary>
        public string m_szNotes;

        /// <summary>
        /// PI name.
        /// </summary>
        public string m_szPrincipalInvestigator;

        /// <summary>
        /// Group the experiment was being run for.
        /// </summary>
        public string m_szDepartment;

        /// <summary>
        /// Bar code of the plate
        /// </summary>
        public string m_szPlateId;

        /// <summary>
        /// Instrument on which this experiment was run
        /// </summary>
        public string m_szInstrumentId;

        /// <summary>
        /// Company Name
        /// </summary>
        public string m_szCompanyName;

        /// <summary>
        /// .EXE version of this file
        ///  Only available since XFP file specification v2.2
        /// </summary>
        public string m_szExeVersion;

        /// <summary>
        /// First XF Assay DLL version of this file
        ///  Only available since XFP file specification v2.2
        /// </summary>
        public string m_szDLL1Version;

        /// <summary>
        /// Second XF Assay DLL version of this file
        ///  Only available since XFP file specification v2.2
        /// </summary>
        public string m_szDLL2Version;

        /// <summary>
        /// Intruments's PCB version
        ///  Only available since XFP file specification v2.2
        /// </summary>
        public float m_boardVersion;

        /// <summary>
        /// Version of the Oxygen Sensor
        ///  Only available since XFP file specification v2.2
        /// </summary>
        public float m_o2Version;

        /// <summary>
        /// Version of the Ph Sensor
        ///  Only available since XFP file specification v2.2
        /// </summary>
        public float m_phVersion;

        /// <summary>
        /// Version of the CO2 Sensor
        ///  Only available since XFP file specification v2.2
        /// </summary>
        public float m_co2Version;

        /// <summary>
        /// Run Number of the Plate
        /// </summary>
        public long m_lPlateRun;

        public void Import(XFDBinaryReader Reader)
        {
            // A leading 32-bit value precedes the version number. It must be consumed so that the
            // version double is read from the right offset.
            int iUnused = Reader.ReadInt32();

            char[] tempname = new char[256];
            tempname.Initialize();

            // Each threshold below compares this version with >=, > or <. Moving a field across a
            // boundary changes the byte layout that older files expect.
            double versionNumber = Reader.ReadDouble();
            if (versionNumber >= 1.1)
            {
                //These are ALL Null character terminated STRINGS

                //Security PID ID of the Lab Tech
                tempname = Reader.ReadChars(256);
                m_szLabTech = XFDBinaryReader.NullTrimmed(tempname);

                //Name of the Project experiment is part of
                tempname.Initialize();
                tempname = Reader.ReadChars(256);
                m_szProjectName = XFDBinaryReader.NullTrimmed(tempname);

                //Number of the Project the experiment is part of
                tempname.Initialize();
                tempname = Reader.ReadChars(256);
                m_szProjectNumber = XFDBinaryReader.NullTrimmed(tempname);

                //Assay name
                tempname.Initialize();
                tempname = Reader.ReadChars(256);
                m_szAssayName = XFDBinaryReader.NullTrimmed(tempname);
                // An empty assay name becomes "No Name", so this field is never empty after a 1.1+
                // read.
                if (m_szAssayName.Length == 0)
                {
                    m_szAssayName = "No Name";
                }

                //Removed in file format 1.6
                //Macro programming junk used to show up here
                if (versionNumber < 1.6)
                {
                    // Files before 1.6 hold a 1280-byte block here. It is skipped unread so the
                    // notes field lines up.
                    Reader.ReadBytes(1280);
                }

                //Notes!  Really long!
                tempname = new char[16384];
                tempname.Initialize();
                // Notes take a fixed 16384-char slot instead of the 256-char slot every other
                // string uses.
                tempname = Reader.ReadChars(16384);
                m_szNotes = XFDBinaryReader.NullTrimmed(tempname);
            }

            //Removed in file format 1.6
            if (versionNumber >= 1.2 && versionNumber < 1.6)
            {
                // Files from 1.2 up to, but not including, 1.6 carry another 512-byte block that
                // is skipped.
                Reader.ReadBytes(512);
            }

            if (versionNumber >= 1.3)
            {
                //Name of the PI for this Experiment
                tempname = Reader.ReadChars(256);
                m_szPrincipalInvestigator = XFDBinaryReader.NullTrimmed(tempname);

                //Name of the Department this Experiment belongs to
                tempname = Reader.ReadChars(256);
                m_szDepartment = XFDBinaryReader.NullTrimmed(tempname);
            }

            if (versionNumber >= 1.4)
            {
                //Null Terminated String
                tempname = Reader.ReadChars(256);
                m_szPlateId = XFDBinaryReader.NullTrimmed(tempname);
                m_lPlateRun = Reader.ReadInt32();
            }

            if (versionNumber >= 1.5)
            {
                //Null Terminated String
                tempname = Reader.ReadChars(256);
                m_szInstrumentId = XFDBinaryReader.NullTrimmed(tempname);
            }

            // Company name (>= 2.1) sits before the result file name (>= 2.0) in the stream. The
            // blocks are ordered by layout, not by version, so do not reorder them.
            if (versionNumber >= 2.1)
            {
                tempname = Reader.ReadChars(256);
                m_szCompanyName = XFDBinaryReader.NullTrimmed(tempname);
            }

            if (versionNumber >= 2.0)
            {
                tempname = Reader.ReadChars(256);
                m_szResultFileName = XFDBinaryReader.NullTrimmed(tempname);
            }

            // Strictly greater than 2.1, so a file at exactly 2.1 has none of the version strings
            // or sensor floats.
            if (versionNumber > 2.1)
            {
                tempname = Reader.ReadChars(256);
                m_szExeVersion = XFDBinaryReader.NullTrimmed(tempname);

                tempname = Reader.ReadChars(256);
                m_szDLL1Version = XFDBinaryReader.NullTrimmed(tempname);

                tempname = Reader.ReadChars(256);
                m_szDLL2Version = XFDBinaryReader.NullTrimmed(tempname);

                m_boardVersion = Reader.ReadSingle();
                m_o2Version = Reader.ReadSingle();
                m_phVersion = Reader.ReadSingle();
                m_co2Version = Reader.ReadSingle();
            }
        }
    }
}
