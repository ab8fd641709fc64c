using System;
using Xfe.Instrument.Controller.Enums;

namespace Xfe.Instrument.Controller.Exceptions
{
    /// <summary>
    /// A failure of an operation the application asked the controller for (move, load, measure...).
    /// </summary>
    public class XFEApplicationException : Exception, IXFEApplicationException
    {
        public XFEApplicationException(string message, XFEApplicationExceptionType exceptionType)
            : base(message)
        {
            XFEApplicationExceptionType = exceptionType;
        }

        public XFEApplicationExceptionType XFEApplicationExceptionType { get; private set; }
    }
}
