/*
 * Sizes the right-hand grid of the diagnostic view from the plate layout once the control has
 * loaded.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.BarChart;
using MIRONO.Presentation.Controls.GroupList;
using MIRONO.Presentation.Controls.HeaderedContentControl;
using MIRONO.Presentation.Controls.LineChart;
using MIRONO.Presentation.Controls.WellMap;

namespace Xfe.Views.Diagnostic
{
    /// <summary>
    /// Interaction logic for DiagnosticView.xaml
    /// </summary>
    public partial class DiagnosticView : UserControl
    {
        public DiagnosticView()
        {
            InitializeComponent();
            Loaded += DiagnosticView_Loaded;
        }

        /// <summary>
        /// Width is 30 + 50 per layout column with a floor of 300, and height is 40 + 40 per row.
        /// So 4 columns give 230, raised to 300, and 3 rows give 160. Nothing changes unless
        /// DataContext is a DiagnosticViewModel, and any exception is handled rather than thrown.
        /// </summary>
        private void DiagnosticView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var vm = DataContext as Xfe.View.Diagnostic.DiagnosticViewModel;
                if (vm != null)
                {
                    int groups = vm.LayoutColumns;
                    int measurements = vm.RowCount;

                    int left = 30 + 50 * groups;
                    int top = 40 + 40 * measurements;
                    if (left < 300)
                    {
                        left = 300;
                    }

                    RightSideGridWidth.Width = new GridLength(left);
                    RightSideGridHeight.Height = new GridLength(top);
                }
            }
            catch (Exception ex)
            {
                ex.HandleException();
            }
        }
    }
}
