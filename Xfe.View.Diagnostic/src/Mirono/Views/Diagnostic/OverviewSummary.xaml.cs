/*
 * A WPF user control that serves as its own data context and exposes three bitmap properties,
 * raising a change notification each time one is given a different image so that bindings in its
 * markup refresh.
 */
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Mirono.Views.Diagnostic
{
    /// <summary>
    /// Interaction logic for OverviewSummary.xaml
    /// </summary>
    public partial class OverviewSummary : UserControl, INotifyPropertyChanged
    {
        public OverviewSummary()
        {
            InitializeComponent();
            // Setting the data context to the control itself lets bindings in its markup resolve
            // against these properties.
            DataContext = this;
        }

        private BitmapSource _kinetic;

        public BitmapSource Kinetic
        {
            get { return _kinetic; }
            set
            {
                // An equal value returns early, so no notification is raised.
                if (Equals(_kinetic, value)) return;
                _kinetic = value;
                OnPropertyChanged("Kinetic");
            }
        }

        private BitmapSource _bar;

        public BitmapSource Bar
        {
            get { return _bar; }
            set
            {
                if (Equals(_bar, value)) return;
                _bar = value;
                OnPropertyChanged("Bar");
            }
        }

        private BitmapSource _group;

        public BitmapSource Group
        {
            get { return _group; }
            set
            {
                if (Equals(_group, value)) return;
                _group = value;
                OnPropertyChanged("Group");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the handler to a local first keeps a subscriber leaving between the null
            // check and the call from causing a null invocation.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
