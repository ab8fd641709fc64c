/// <summary>
/// Declares a read-only event contract identifying a measurement by an integer index.
/// </summary>
public interface IControllerDeleteLastMeasurementEvent
{
    int MeasureIndex { get; }
}
