using System.Windows.Controls;

namespace MIRONO.Presentation.Controls.Output
{
    /// <summary>
    /// The four header lines of a printed or exported view: the data shown, the assay, when it
    /// ran and the measurement.
    /// </summary>
    public partial class OutputHeader : UserControl
    {
        public OutputHeader()
        {
            InitializeComponent();
        }

        public string Title
        {
            get { return title.Text; }
            set { title.Text = value; }
        }

        public string Subtitle
        {
            get { return subtitle.Text; }
            set { subtitle.Text = value; }
        }

        public string Trititle
        {
            get { return trititle.Text; }
            set { trititle.Text = value; }
        }

        public string Quadtitle
        {
            get { return quadtitle.Text; }
            set { quadtitle.Text = value; }
        }
    }
}
