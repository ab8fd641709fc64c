/*
 * Sends assay or diagnostic messages and returns success; attachAssay defaults to true.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public interface IXfeNotificationService
    {
        bool Send(string subject, string body, IXfeAssay assay, bool attachAssay = true);

        bool SendDiagnostics(string subject, string serial, string body, string results, string assayPath, string sysInfo);
    }
}
