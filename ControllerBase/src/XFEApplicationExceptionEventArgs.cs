/*
 * Immutable payload for IXFEApplicationExceptionEvent, pairing a message with an
 * XFEApplicationExceptionType; both are set once in the constructor and only read afterwards.
 */
using System;

using Xfe.Instrument.Controller.Enums;

using MIRONO.Client.Domain;

public class XFEApplicationExceptionEventArgs : EventArgs, IXFEApplicationExceptionEvent
{
    public XFEApplicationExceptionEventArgs(String Message, XFEApplicationExceptionType XFEApplicationExceptionType)
    {
        _Message = Message;
        _XFEApplicationExceptionType = XFEApplicationExceptionType;

    }

    #region IXFEApplicationExceptionEvent Members
    public string Message
    {
        get { return _Message; }
    }
    #endregion IXFEApplicationExceptionEvent Members

    #region IXFEApplicationExceptionEvent Members
    /// <summary>
    /// The property shares its name with its enum type, which C# allows, and returns the value
    /// passed to the constructor.
    /// </summary>
    public XFEApplicationExceptionType XFEApplicationExceptionType
    {
        get { return _XFEApplicationExceptionType; }
    }
    #endregion IXFEApplicationExceptionEvent Members

    #region Private fields
    private string _Message;
    private XFEApplicationExceptionType _XFEApplicationExceptionType;
    #endregion Private fields
}
