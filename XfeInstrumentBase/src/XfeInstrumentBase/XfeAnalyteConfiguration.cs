using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces;

namespace XfeInstrumentBase
{
    /// <summary>
    /// The analytes an instrument model measures: their names (descriptors), the board address of
    /// each, in the same order, and how many channels each analyte has.
    /// </summary>
    public class XfeAnalyteConfiguration : IXfeAnalyteConfiguration
    {
        public XfeAnalyteConfiguration(string analyteConfigurationName, int numberOfAnalytes, int numberOfChannelsPerAnalyte,
            IList<string> descriptors, IList<int> addresses)
        {
            AnalyteConfigurationName = analyteConfigurationName;
            NumberOfAnalytes = numberOfAnalytes;
            NumberOfChannelsPerAnalyte = numberOfChannelsPerAnalyte;
            Descriptors = descriptors;
            Addresses = addresses;
        }

        public string AnalyteConfigurationName { get; private set; }

        public int NumberOfAnalytes { get; private set; }

        public int NumberOfChannelsPerAnalyte { get; private set; }

        public IList<string> Descriptors { get; private set; }

        public IList<int> Addresses { get; private set; }
    }
}
