/*
 * Immutable payload for IXFEInstrumentControllerExceptionEvent, carrying a message and an
 * XFEInstrumentControllerExceptionType, each set once in the constructor and only read afterwards.
 */
using System;

using Xfe.Instrument.Controller.Enums;

using MIRONO.Client.Domain;

public class XFEInstrumentControllerExceptionEventArgs : EventArgs, IXFEInstrumentControllerExceptionEvent
{
    public XFEInstrumentControllerExceptionEventArgs(String Message, XFEInstrumentControllerExceptionType XFEInstrumentControllerExceptionType)
    {
        _Message = Message;
        _XFEInstrumentControllerExceptionType = XFEInstrumentControllerExceptionType;
    }

    #region IXFEInstrumentControllerExceptionEvent Members
    public string Message
    {
        get { return _Message; }
    }
    #endregion IXFEInstrumentControllerExceptionEvent Members

    #region IXFEInstrumentControllerExceptionEvent Members
    /// <summary>
    /// Readers reach the type through this exact spelling, XFEInstrumentControlerExceptionType,
    /// which differs from the field and enum names; it returns the value given to the constructor.
    /// </summary>
    public XFEInstrumentControllerExceptionType XFEInstrumentControlerExceptionType
    {
        get { return _XFEInstrumentControllerExceptionType; }
    }
    #endregion IXFEInstrumentControllerExceptionEvent Members

    #region Private fields
    private string _Message;
    private XFEInstrumentControllerExceptionType _XFEInstrumentControllerExceptionType;
    #endregion Private fields
}
