/// <summary>
/// Declares an event contract that wraps one protocol item status object.
/// </summary>
public interface IControllerNextProtocolItemEvent
{
    IControllerProtocolItemStatus ProtocolItemStatus { get; }
}
