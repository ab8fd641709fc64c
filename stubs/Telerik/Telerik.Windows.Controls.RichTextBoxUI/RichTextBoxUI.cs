// Stand-in for Telerik's rich text box UI (Telerik.Windows.Controls.RichTextBoxUI): the ribbon and status bar beside a RadRichTextBox.
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.RichTextBoxUI")]

namespace Telerik.Windows.Controls.RichTextBoxUI
{
    /// <summary>The ribbon over a rich text box; its data context is the box's commands.</summary>
    public class RadRichTextBoxRibbonUI : RadRibbonView
    {
    }

    public class RadRichTextBoxStatusBar : StatusBar
    {
        public static readonly DependencyProperty AssociatedRichTextBoxProperty = DependencyProperty.Register(
            "AssociatedRichTextBox", typeof(RadRichTextBox), typeof(RadRichTextBoxStatusBar), new PropertyMetadata(null));

        /// <summary>The rich text box this bar reports on.</summary>
        public RadRichTextBox AssociatedRichTextBox
        {
            get { return (RadRichTextBox)GetValue(AssociatedRichTextBoxProperty); }
            set { SetValue(AssociatedRichTextBoxProperty, value); }
        }
    }
}
