/*
 * Progress steps with explicit values: Failure is -1, Start 0, Download 1, StartProcess 80 and
 * Complete 100. The Rm-prefixed steps take 101 to 105, above Complete.
 */
namespace MIRONO.Infrastructure.Interfaces.Services
{
    public enum ProgressStep
    {
        Failure = -1,
        Start = 0,
        Download = 1,
        StartProcess = 80,
        Complete = 100,
        RmNegotiatingSession = 101,
        RmTvConnected = 102,
        RmTvDownload = 103,
        RmTvError = 104,
        RmTvStarting = 105
    }
}
