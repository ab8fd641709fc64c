/*
 * Value type holding one QC error entry: sub-test name, key, well and group indices, value and
 * confidence.
 */
namespace MIRONO.Infrastructure.Interfaces.Services
{
    public struct ErrorSummary
    {
        public string SubTestName;
        public string TestKey;
        public int WellIndex;
        public int GroupIndex;
        public double Value;
        public double Confidence;
    }
}
