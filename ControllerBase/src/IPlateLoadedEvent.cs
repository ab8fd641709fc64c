/// <summary>
/// Declares a read-only event contract carrying a plate type string.
/// </summary>
public interface IPlateLoadedEvent
{
    string PlateType { get; }
}
