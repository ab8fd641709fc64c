/*
 * Code-behind for a user control that only loads its XAML-defined content and adds no behavior of
 * its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Xfe.View.Base.View.Conditions.AssayStrategies.Media
{
    /// <summary>
    /// Interaction logic for MediaStrategyProperties.xaml
    /// </summary>
    public partial class MediaStrategyProperties : UserControl
    {
        public MediaStrategyProperties()
        {
            InitializeComponent();
        }
    }
}
