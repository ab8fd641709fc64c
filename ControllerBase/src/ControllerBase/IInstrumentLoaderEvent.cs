/*
 * Declares a read-only event contract carrying integer Position and Count values.
 */
namespace ControllerBase
{
    public interface IInstrumentLoaderEvent
    {
        int Position { get; }
        int Count { get; }
    }
}
