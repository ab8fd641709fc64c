/*
 * Mutable value type for one QC outcome: a rate or tick number, a confidence, a test value and
 * text.
 */
namespace MIRONO.Infrastructure.Interfaces.Services
{
    public struct QCResult
    {
        public int RateOrTick;
        public double Confidence;
        public double TestValue;
        public string TestText;
    }
}
