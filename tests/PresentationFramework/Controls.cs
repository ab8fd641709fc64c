// Test helper: the WPF types that the foundation's converters, resources and tab control derive from, the report service's page templates, the text box the log-in view model reads, and the content and list controls of a status widget dialog, so that the foundation's types all load under Mono (Entity Framework reads them when it meets the domain's enums), for Mono runs only.
namespace System.Windows
{
    public class ResourceDictionary
    {
        public Uri Source { get; set; }

        public System.Collections.ObjectModel.Collection<ResourceDictionary> MergedDictionaries { get; } = new System.Collections.ObjectModel.Collection<ResourceDictionary>();
    }

    /// <summary>The page templates the report service (077) previews with, so that it and the QC results page load.</summary>
    public class DataTemplate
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

    /// <summary>The content and list controls a dialog of the status widget holds (the report generator update dialog).</summary>
    public class ContentControl : FrameworkElement
    {
    }

    /// <summary>The base of the program's views, which the frames look for among a region's views when they close one.</summary>
    public class UserControl : ContentControl
    {
    }

    public class ListView : FrameworkElement
    {
    }

    /// <summary>The base of the data grid (Infragistics' XamDataGrid) that the data views' event log takes in its copy methods.</summary>
    public class ItemsControl : FrameworkElement
    {
    }

    /// <summary>The text box the log-in view hands its view model: the text typed, cleared after a log in.</summary>
    public class TextBox : FrameworkElement
    {
        public string Text { get; set; } = string.Empty;

        public void Clear() => Text = string.Empty;
    }
}
