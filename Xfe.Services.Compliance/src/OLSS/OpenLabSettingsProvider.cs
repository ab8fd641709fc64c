namespace Xfe.Services.Compliance.OLSS
{
    using System.IO;
    using System.Xml;
    using MIRONO.Client.Domain.Instrument;

    public partial class OpenLabSettingsProvider
    {
        /// <summary>
        ///     Reads the instrument configuration kept on the shared services into Data, the first time only.
        /// </summary>
        public void Load()
        {
            lock (_settingsLock)
            {
                if (_initialloadcomplete) return;

                using (var stringReader = new StringReader(GetInstrumentConfiguration()))
                {
                    Data = (XfeConfigurationData)XfeConfigurationDataSerializerObj.Deserialize(
                        new XmlTextReader(stringReader) { DtdProcessing = DtdProcessing.Prohibit });
                }

                _initialloadcomplete = true;
            }
        }
    }
}
