/*
 * Holds the options for a plate-loading step, and every parameter is optional. new LoadPlateInfo()
 * requests LoadCellPlate with an empty message, is marked as called from a protocol, and does not
 * read the plate barcode.
 */
using MIRONO.Infrastructure.Events;

public class LoadPlateInfo 
{
   public string Message;
   public ClientAttentionRequest Request;
   public bool CalledFromProtocol;
   public bool ReadPlateBarcode;

   public LoadPlateInfo( string message = "", ClientAttentionRequest request = ClientAttentionRequest.LoadCellPlate,
   bool calledFromProtocol = true, bool readPlateBarcode = false)
   {
      Message = message;
      Request = request;
      CalledFromProtocol = calledFromProtocol;
      ReadPlateBarcode = readPlateBarcode;
   }
}
