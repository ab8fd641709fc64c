using System.Windows;

namespace MIRONO.Presentation.Controls.WellMap
{
    /// <summary>
    /// A window showing the image of one well; its DataContext is the well (IWellViewModel).
    /// </summary>
    public partial class ImageView : Window
    {
        public ImageView()
        {
            InitializeComponent();
        }
    }
}
