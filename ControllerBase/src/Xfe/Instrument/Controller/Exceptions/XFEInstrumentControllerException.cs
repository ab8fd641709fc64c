using System;
using Xfe.Instrument.Controller.Enums;

namespace Xfe.Instrument.Controller.Exceptions
{
    /// <summary>
    /// A failure of the instrument itself or of the link to it (lost communication, bad message...).
    /// </summary>
    public class XFEInstrumentControllerException : Exception, IXFEInstrumentControlerException
    {
        public XFEInstrumentControllerException(string message, XFEInstrumentControllerExceptionType exceptionType)
            : base(message)
        {
            XFEInstrumentControllerExceptionType = exceptionType;
        }

        public XFEInstrumentControllerExceptionType XFEInstrumentControllerExceptionType { get; private set; }
    }
}
