// Stand-in for Telerik's ribbon (Telerik.Windows.Controls RadRibbonView, RadRibbonTab, RadRibbonGroup, RadRibbonButton).
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    /// <summary>A ribbon: its items are the tabs.</summary>
    public class RadRibbonView : ItemsControl
    {
    }

    /// <summary>A ribbon tab: a header over groups.</summary>
    public class RadRibbonTab : HeaderedItemsControl
    {
    }

    /// <summary>A ribbon group: a header over buttons.</summary>
    public class RadRibbonGroup : HeaderedItemsControl
    {
    }

    public enum ButtonSize { Small, Medium, Large }

    public class RadRibbonButton : Button
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(RadRibbonButton), new PropertyMetadata(null, (d, e) => ((RadRibbonButton)d).Content = e.NewValue));

        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
            "Size", typeof(ButtonSize), typeof(RadRibbonButton), new PropertyMetadata(ButtonSize.Medium));

        /// <summary>The caption, shown as the button's content.</summary>
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public ButtonSize Size
        {
            get { return (ButtonSize)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }
    }
}
