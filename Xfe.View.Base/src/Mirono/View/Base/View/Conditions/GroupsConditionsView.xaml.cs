/*
 * WPF user control whose code-behind only loads its XAML-declared content.
 */
using System.Windows.Controls;

namespace Mirono.View.Base.View.Conditions
{
    /// <summary>
    /// Interaction logic for GroupsConditionsView.xaml
    /// </summary>
    public partial class GroupsConditionsView : UserControl
    {
        public GroupsConditionsView()
        {
            // Builds the XAML elements; without this call the control stays empty.
            InitializeComponent();
        }
    }
}
