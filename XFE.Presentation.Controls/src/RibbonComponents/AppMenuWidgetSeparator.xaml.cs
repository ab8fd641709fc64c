/*
 * Provides a separator widget for the application menu. MEF exports it as a shared IRootNavigation
 * part for the home region with order key "8", and its constructor only loads the XAML.
 */
using Infragistics.Windows.Ribbon;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Presentation.Abstraction;

namespace MIRONO.Presentation.Controls.RibbonComponents
{
    [Export]
    [RegionAttribute(Regions.HomeRegion)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IRootNavigation))]
    [ExportOrderMap("8")]
    public partial class AppMenuWidgetSeparator : IRootNavigation
    {
        public AppMenuWidgetSeparator()
        {
            InitializeComponent();
        }

    }
}
