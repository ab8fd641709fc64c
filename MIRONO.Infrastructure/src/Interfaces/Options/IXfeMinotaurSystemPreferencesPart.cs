/*
 * Contract for a system preferences entry: header, image and label strings plus a launch
 * RelayCommand.
 */
using MIRONO.Infrastructure.Commands;

namespace MIRONO.Infrastructure.Interfaces.Options
{
    public interface IXfeMinotaurSystemPreferencesPart
    {
        string Header { get; }
        string Image { get; }
        string Label { get; }
        RelayCommand LaunchSystemPreference { get; }
    }
}
