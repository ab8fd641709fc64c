namespace Xfe.Services.XfdImport
{
    /// <summary>
    /// Plating section, holding the protocol file, the technician, the time and, from 1.1 on, the
    /// protocol location.
    /// </summary>
    public class XFDPlatingInfo
    {
        public double m_platingDateTime;
        public string m_piTech;
        public string m_piProtocolFile;
        public string m_piProtocolFileLocation;

        /// <summary>
        /// Read info from an XF file
        /// </summary>
        public void Import(XFDBinaryReader Reader)
        {
            // The unused leading int32 keeps the version read aligned.
            int iUnused = Reader.ReadInt32();

            //XFD version number
            double versionNumber = Reader.ReadDouble();

            //Null terminated string file path to the xfp protocol used for this experiment
            char[] tempname = new char[256];
            tempname.Initialize();
            tempname = Reader.ReadChars(256);
            m_piProtocolFile = XFDBinaryReader.NullTrimmed(tempname);

            //Null terminated string for the tech that did the plating
            tempname.Initialize();
            tempname = Reader.ReadChars(256);
            m_piTech = XFDBinaryReader.NullTrimmed(tempname);

            //launch-time-relative plating date time (accurate?)
            m_platingDateTime = Reader.ReadDouble();

            //Intro'ed in XFD File Format 1.1
            if (versionNumber > 1.0)
            {
                tempname.Initialize();
                tempname = Reader.ReadChars(256);
                m_piProtocolFileLocation = XFDBinaryReader.NullTrimmed(tempname);
            }
            else
            {
                // Files at 1.0 or below get an empty string instead of null, so callers always
                // receive a value.
                m_piProtocolFileLocation = string.Empty;
            }
        }
    }
}
