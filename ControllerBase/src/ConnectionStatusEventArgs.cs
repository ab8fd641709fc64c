/*
 * Immutable event payload that pairs a ConnectionDescriptor with a success flag, both fixed in the
 * constructor and read back through IConnectionStatusEvent.
 */
using System;

using MIRONO.Client.Domain;

public class ConnectionStatusEventArgs : EventArgs, IConnectionStatusEvent
{
    public ConnectionStatusEventArgs(ConnectionDescriptor Connection, bool Success)
    {
        _Success = Success;
        // The descriptor is stored as the reference passed in, with no null check.
        _Connection = Connection;
    }

    #region IConnectionStatusEvent Members

    public bool Success
    {
        get { return _Success; }
    }

    public ConnectionDescriptor Connection
    {
        get { return _Connection; }
    }

    #endregion IConnectionStatusEvent Members

    #region Private fields

    private bool _Success;
    private ConnectionDescriptor _Connection;

    #endregion Private fields
}
