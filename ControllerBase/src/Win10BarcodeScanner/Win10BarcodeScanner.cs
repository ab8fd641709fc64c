/*
 * Defines enums for capture types, image types and USB bus modes; the first two give explicit
 * values so their numbers can be cast to and from integers.
 */
namespace Win10BarcodeScanner
{
    public enum CaptureTypes
    {
        /// <summary>
        /// A default CaptureTypes is DocCap, since it alone has the value zero.
        /// </summary>
        DocCap = 0,
        SigCap_Type2 = 0x02,
        SigCap_Type5 = 0x05,
        SigCap_Type7 = 0x07,
        SigCap_Type8 = 0x08,
        SigCap_Type9 = 0x09
    };

    public enum SsiImageTypes
    {
        Unknown = 0,
        /// <summary>
        /// No member has the value 2, so casting 2 to SsiImageTypes yields an unnamed value.
        /// </summary>
        Jpeg = 1,
        Bmp = 3,
        Tiff = 4
    };

    public enum usbBus
    {
        HID,
        IMAGE,
        BULK,
    };
}
