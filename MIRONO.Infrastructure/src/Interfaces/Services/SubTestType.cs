/*
 * Kinds of sub-test with fixed values 0 to 11, from Temperature through WellsAndMeasures.
 */
namespace MIRONO.Infrastructure.Interfaces.Services
{
    public enum SubTestType
    {
        Temperature = 0,
        Level = 1,
        Rate = 2,
        CellCount = 3,
        LED = 4,
        Both = 5,
        Calibration = 6,
        Measure = 7,
        Measurement = 8,
        ParameterTest = 9,
        Well = 10,
        WellsAndMeasures = 11
    }
}
