/*
 * Declares an event contract carrying a completion timestamp and a status string.
 */
using System;

public interface IControllerProtocolItemCompletedEvent
{
    DateTime CompletionTime { get; }
    string Status { get; }
}
