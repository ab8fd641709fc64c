/*
 * Declares an exception contract exposing a message and an instrument controller exception type.
 */
using Xfe.Instrument.Controller.Enums;

namespace Xfe.Instrument.Controller.Exceptions
{
    public interface IXFEInstrumentControlerException
    {
        string Message { get; }
        XFEInstrumentControllerExceptionType XFEInstrumentControllerExceptionType { get; }
    }
}
