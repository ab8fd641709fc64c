/*
 * Holds the options for a cartridge-loading step; only readBarcode and askCalibrant are required.
 */
using MIRONO.Infrastructure.Events;

public class LoadCartridgeInfo
{
   public bool ReadBarcode;
   public bool AskCalibrant;
   public bool NeedUser;
   public bool EjectSupportPlate;
   public string Message;
   public ClientAttentionRequest Request;
   public bool DoPreload;
   public bool CloseDoorIfAbort;
   public bool ReportErrors;
   public string BarcodeImage;
   public bool FailOnBarcode;

   /// <summary>
   /// The positional order is readBarcode, askCalibrant, then needUser, so a call like (true,
   /// false) sets AskCalibrant to false, not NeedUser. With the defaults, Message and BarcodeImage
   /// are empty strings, a user is needed, and the LoadCartridgeAndCalibrantPlate request is used.
   /// </summary>
   public LoadCartridgeInfo(bool readBarcode, bool askCalibrant, bool needUser = true, bool ejectSupportPlate = false, 
      string message = "", ClientAttentionRequest request = ClientAttentionRequest.LoadCartridgeAndCalibrantPlate,
      bool doPreload = true, bool closeDoorIfAbort = false, bool reportErrors = true, string barcodeImage = "",
      bool failOnBarcode = true)
   {
      ReadBarcode = readBarcode;
      NeedUser = needUser;
      AskCalibrant = askCalibrant;
      EjectSupportPlate = ejectSupportPlate;
      Message = message;
      Request = request;
      DoPreload = doPreload;
      CloseDoorIfAbort = closeDoorIfAbort;
      ReportErrors = reportErrors;
      BarcodeImage = barcodeImage;
      FailOnBarcode = failOnBarcode;
   }
}
