/*
 * WPF window exported through MEF as ITestResultWindow, with a new instance per import.
 */
using System.ComponentModel.Composition;
using System.Windows;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Presentation.Controls.TestResult
{
    [Export(typeof(ITestResultWindow))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class TestResultMessageWindowView : Window, ITestResultWindow
    {
        /// <summary>
        /// Constant true, telling callers not to close this window automatically.
        /// </summary>
        public bool DoNotCloseWindowAutomatically { get { return true; } }
        public TestResultMessageWindowView()
        {
            InitializeComponent();
        }
    }
}
