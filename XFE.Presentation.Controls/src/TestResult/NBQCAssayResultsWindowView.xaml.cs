/*
 * WPF window exported through MEF as INBQCTestResultWindow; NonShared creation gives each import
 * its own instance, built from its XAML.
 */
using System.ComponentModel.Composition;
using System.Windows;
using MIRONO.Infrastructure.Interfaces;


namespace MIRONO.Presentation.Controls.TestResult
{
    /// <summary>
    /// Interaction logic for NBQCAssayResultsWindowView.xaml
    /// </summary>
    [Export(typeof(INBQCTestResultWindow))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class NBQCAssayResultsWindowView : Window, INBQCTestResultWindow
    {
        public NBQCAssayResultsWindowView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Always returns true, telling users of the interface that this window should not be
        /// closed automatically.
        /// </summary>
        public bool DoNotCloseWindowAutomatically
        {
            get
            { return true; }
        }
    }
}
