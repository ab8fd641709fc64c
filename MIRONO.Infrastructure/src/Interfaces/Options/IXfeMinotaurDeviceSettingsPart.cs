/*
 * Contract for a device settings section exposing only a header string.
 */
namespace MIRONO.Infrastructure.Interfaces.Options
{
    public interface IXfeMinotaurDeviceSettingsPart
    {
        string Header { get; }
    }
}
