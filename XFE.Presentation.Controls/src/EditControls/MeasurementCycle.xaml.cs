/*
 * Code-behind for a WPF user control whose constructor only loads its layout from markup.
 */
using System.Windows.Controls;

namespace MIRONO.Presentation.Controls.EditControls
{
    /// <summary>
    /// Interação lógica para MeasurementCycle.xaml
    /// </summary>
    public partial class MeasurementCycle : UserControl
    {
        public MeasurementCycle()
        {
            // Named elements from the markup stay null until this call runs.
            InitializeComponent();
        }
    }
}
