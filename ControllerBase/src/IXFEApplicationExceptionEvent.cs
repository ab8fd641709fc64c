/*
 * Declares an event contract pairing a message with an application exception type.
 */
using Xfe.Instrument.Controller.Enums;

public interface IXFEApplicationExceptionEvent
{
    string Message { get; }
    XFEApplicationExceptionType XFEApplicationExceptionType { get; }
}
