/*
 * WCF service contract for remote control of an assay run: load a template, start or cancel it,
 * move the tray, load and unload the cartridge and cell plate, and read status, tray status and
 * errors as strings.
 */
using System.ServiceModel;

namespace XFeAutomationService
{
    [ServiceContract(Namespace = "XFeAutomationService")]
    public interface IAutomationService
    {
        [OperationContract]
        string GetData(int value);

        [OperationContract]
        bool LoadTemplate(string name);

        [OperationContract]
        bool Run();

        [OperationContract]
        bool OpenTray();

        [OperationContract]
        bool LoadCartridge();

        [OperationContract]
        bool LoadCellPlate();

        [OperationContract]
        bool UnloadCartridge();

        [OperationContract]
        bool CancelAssay();

        [OperationContract]
        string GetStatus();

        [OperationContract]
        string GetTrayStatus();

        [OperationContract]
        string GetErrors();
    }
}
