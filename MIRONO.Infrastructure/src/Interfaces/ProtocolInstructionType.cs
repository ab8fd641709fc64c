/*
 * Protocol step kinds with fixed values, with calibration first at zero.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public enum ProtocolInstructionType
    {
        CalibrationInstruciton = 0,
        MeasurementInstruction = 1,
        InjectionInstruction = 2,
        CustomInstruction = 3
    }
}
