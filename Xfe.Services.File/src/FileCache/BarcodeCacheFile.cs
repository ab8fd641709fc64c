using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;

namespace Xfe.Services.File.FileCache
{
    /// <summary>
    /// The XML file in which the cartridge and kit barcode caches keep their entries by key.
    /// </summary>
    internal static class BarcodeCacheFile<TInfo>
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(SerializableDictionary<string, TInfo>));

        /// <summary>
        /// Gives the file's entries, or none when there is no file. False, with no entries, when the
        /// file can't be read.
        /// </summary>
        public static bool Read(string path, string cacheName, out SerializableDictionary<string, TInfo> entries)
        {
            entries = new SerializableDictionary<string, TInfo>();
            if (!System.IO.File.Exists(path))
            {
                return true;
            }

            try
            {
                using (var reader = new XmlTextReader(new StringReader(System.IO.File.ReadAllText(path))) { DtdProcessing = DtdProcessing.Prohibit })
                {
                    entries = (SerializableDictionary<string, TInfo>)Serializer.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                TraceHelper.WriteError("Load; Exception Error while attempting to read {0} barcode cache provider file. Operation will proceed with empty cache.\r\n{1}", cacheName, e);
                return false;
            }

            return true;
        }

        public static void Write(string path, SerializableDictionary<string, TInfo> entries)
        {
            using (var tw = new StringWriter())
            {
                Serializer.Serialize(tw, entries);
                System.IO.File.WriteAllText(path, tw.ToString());
            }
        }
    }
}
