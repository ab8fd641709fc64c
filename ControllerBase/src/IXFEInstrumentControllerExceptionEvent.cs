/*
 * Declares an event contract pairing a message with an instrument controller exception type.
 */
using Xfe.Instrument.Controller.Enums;

public interface IXFEInstrumentControllerExceptionEvent
{
    string Message { get; }
    XFEInstrumentControllerExceptionType XFEInstrumentControlerExceptionType { get; }
}
