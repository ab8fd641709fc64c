/*
 * Holds the options for removing a used plate and cartridge; only needUser is required.
 */
using MIRONO.Infrastructure.Events;

public class StripCartridgeInfo 
{
   public bool NeedUser;
   public bool EjectPlate;
   public ClientAttentionRequest Request;
   public string Message;
   public bool DoHomeIfAbort;
   public bool ReportErrors;
   public bool AskForUtilityPlate;
      
   /// <summary>
   /// With only needUser given, EjectPlate and ReportErrors are true and DoHomeIfAbort and
   /// AskForUtilityPlate are false. The default message and the RemoveUsedPlateAndCartridge request
   /// ask the user to clear the tray.
   /// </summary>
   public StripCartridgeInfo(bool needUser,
      bool ejectPlate = true, 
      string message = "Please Remove the used plate and cartridge from the tray.",
      ClientAttentionRequest request = ClientAttentionRequest.RemoveUsedPlateAndCartridge,
      bool doHomeIfAbort = false,
      bool reportErrors = true, bool askForUtilityPlate = false)
   {
       NeedUser = needUser;
       EjectPlate = ejectPlate;
       Message = message;
       Request = request;
       DoHomeIfAbort = doHomeIfAbort;
       ReportErrors = reportErrors;
       AskForUtilityPlate = askForUtilityPlate;
   }
}
