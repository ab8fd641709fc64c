/*
 * Converts library elements to and from XML text with XmlSerializer, and uses that round trip to
 * copy them. Serialize writes through a StringWriter that reports UTF-8, Deserialize reads with
 * external resource resolution turned off, and Clone chains the two.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Mirono.Services.Catalog.Catalog
{
    public class CatalogSerializer
    {
        public static string GetVersionStamp()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
        }

        /// <summary>
        /// The serializer is built for T, not for the runtime type of data, so data must be a T or
        /// the call throws.
        /// </summary>
        public static string Serialize<T>(ILibraryElement data)
        {
            XmlSerializer ser = new XmlSerializer(typeof (T));
            // The Encoding override makes the XML declaration say utf-8 instead of the utf-16 a
            // plain StringWriter reports.
            StringWriterUtf8 stringData = new StringWriterUtf8();
            ser.Serialize(stringData, data);
            stringData.Close();
            return stringData.ToString();
        }

        public static T Deserialize<T>(string xml) where T : ILibraryElement
        {
            XmlSerializer ser = new XmlSerializer(typeof (T));
            StringReader stringData = new StringReader(xml);
            // A null XmlResolver keeps the reader from loading external DTDs or entities named in
            // the text.
            return (T) ser.Deserialize(new XmlTextReader(stringData) { XmlResolver = null });
        }

        public static T Clone<T>(T obj) where T : ILibraryElement
        {
            // The copy holds only what XmlSerializer writes, the public read/write members, and
            // none of the original's other state.
            return Deserialize<T>(Serialize<T>(obj));
        }
    }

    public class StringWriterUtf8 : StringWriter
    {
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
