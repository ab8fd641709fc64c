/*
 * Reads a versioned list of protocol events into three parallel arrays, one entry per event at the
 * same index: command ID, time and optional text.
 */
using System.Collections.Generic;

namespace Xfe.Services.XfdImport
{
    public class XFDTimeEvent
    {
        public ProtocolCommandID[] m_vCommands;
        public double[] m_vTime;
        public string[] m_vString;

        /// <summary>
        /// Throws if read before Import, because the arrays are only set there.
        /// </summary>
        public int NumEvents
        {
            get { return m_vCommands.Length; }
        }

        public void Import( XFDBinaryReader Reader )
        {
            double dVersionNumber = Reader.ReadDouble();
            long dNumEvents = Reader.ReadInt32();

            var vCommands = new List<ProtocolCommandID>();
            var vTime = new List<double>();
            var vString = new List<string>();

            for( long i = 0; i < dNumEvents; ++i )
            {
                long iCommand = Reader.ReadInt32();
                vCommands.Add( (ProtocolCommandID)iCommand );

                vTime.Add( Reader.ReadDouble() );

                string text = null;
                // Files before version 1.1 have no text block, so those entries stay null to keep
                // the three arrays the same length.
                if( dVersionNumber >= 1.1 )
                {
                    char[] tempname = new char[ 256 ];
                    tempname.Initialize();

                    tempname = Reader.ReadChars( 256 );
                    text = XFDBinaryReader.NullTrimmed( tempname );
                }
                vString.Add( text );
            }

            m_vCommands = vCommands.ToArray();
            m_vTime = vTime.ToArray();
            m_vString = vString.ToArray();
        }
    }
}
