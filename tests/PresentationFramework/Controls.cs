// Test helper: the WPF types that the foundation's converters, resources and tab control derive from, so that the foundation's types all load under Mono (Entity Framework reads them when it meets the domain's enums), for Mono runs only.
namespace System.Windows
{
    public class ResourceDictionary
    {
    }
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
    }

    public interface IMultiValueConverter
    {
    }
}

namespace System.Windows.Controls
{
    public class TabControl : FrameworkElement
    {
    }
}
