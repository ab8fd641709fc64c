/*
 * Declares an exception contract exposing a message and an application exception type.
 */
using Xfe.Instrument.Controller.Enums;

namespace Xfe.Instrument.Controller.Exceptions
{
    public interface IXFEApplicationException
    {
        string Message { get; }
        XFEApplicationExceptionType XFEApplicationExceptionType { get; }
    }
}
