/*
 * WPF user control whose code-behind only loads its XAML markup.
 */
namespace Xfe.View.Quick
{
    using System.Windows.Controls;

    public partial class QuickView : UserControl
    {
        #region constructor
        public QuickView()
        {
            // Builds the markup's elements; without this call the view stays empty.
            InitializeComponent();
        }
        #endregion
    }
}
