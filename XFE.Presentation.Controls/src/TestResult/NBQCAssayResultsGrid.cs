/*
 * A WPF results panel for a QC assay test that starts in an all-passed look and redraws itself
 * whenever ResultsInterface is assigned. The constructor shows the OK icons and the passed title
 * and message. A change to ResultsInterface runs FillResults, which writes the OCR target, decides
 * which O2 and pH outlier notes to show, and switches to the warning look when the test failed.
 * BigIcon chooses which of the two icon groups, bigicon or smallicon, is visible. Results is
 * stored as a dependency property, but its change callback does nothing after the cast.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Windows;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Presentation.Controls.TestResult
{
    /// <summary>
    /// Interaction logic for NBQCAssayResultsGrid.xaml
    /// </summary>
    public partial class NBQCAssayResultsGrid
    {
        /// <summary>
        /// Sets the passed look before any result arrives, so a panel that never receives
        /// ResultsInterface still reads as all passed.
        /// </summary>
        public NBQCAssayResultsGrid()
        {
            this.InitializeComponent();
            this.OKicon.Visibility = Visibility.Visible;
            this.Erroricon.Visibility = Visibility.Hidden;
            this.sOKicon.Visibility = Visibility.Visible;
            this.sErroricon.Visibility = Visibility.Hidden;
            this.Title.Text = "All Passed";
            this.messageText.Text = "All tests have passed QC assay. View in Analysis to open the test results in Wave Analysis SW and see more details.";
        }

        /// <summary>
        /// Default is null, and the change callback runs for each new value, including a switch
        /// back to null, which FillResults ignores.
        /// </summary>
        public static readonly DependencyProperty ResultsInterfaceProperty = DependencyProperty.Register("ResultsInterface", typeof (INBDataQCTestResult), typeof (NBQCAssayResultsGrid), new FrameworkPropertyMetadata(null, ResultsInterfacePropertyChanged));
        public INBDataQCTestResult ResultsInterface
        {
            get { return (INBDataQCTestResult)this.GetValue(ResultsInterfaceProperty); }
            set { this.SetValue(ResultsInterfaceProperty, value); }
        }
        private static void ResultsInterfacePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var control = (NBQCAssayResultsGrid)d;
                if (control == null)
                {
                    return;
                }

                // The new value is read back through the property rather than from e.NewValue,
                // which gives the same object inside this callback.
                control.FillResults(control.ResultsInterface);
            }
            catch (Exception ex)
            {
                // Errors from drawing the results go to the shared handler instead of reaching the
                // binding or property system.
                ExceptionHelper.HandleException(ex);
            }
        }

        public static readonly DependencyProperty ResultsProperty = DependencyProperty.Register(
            "Results",
            typeof(ObservableCollection<NBQCResult>),
            typeof(NBQCAssayResultsGrid),
            new FrameworkPropertyMetadata(null, ResultsPropertyChanged));

        public ObservableCollection<NBQCResult> Results
        {
            get { return (ObservableCollection<NBQCResult>)this.GetValue(ResultsProperty); }
            set { this.SetValue(ResultsProperty, value); }
        }
        private static void ResultsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var control = (NBQCAssayResultsGrid)d;
                if (control == null)
                {
                    return;
                }

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// The callback does not run for the default value true, so both icon groups keep their
        /// starting visibility until BigIcon actually changes.
        /// </summary>
        public static readonly DependencyProperty BigIconProperty = DependencyProperty.Register(
             "BigIcon",
             typeof(bool),
             typeof(NBQCAssayResultsGrid),
             new FrameworkPropertyMetadata(true, BigIconPropertyChanged));

        public bool BigIcon
        {
            get { return (bool)this.GetValue(BigIconProperty); }
            set { this.SetValue(BigIconProperty, value); }
        }
        private static void BigIconPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var control = (NBQCAssayResultsGrid)d;
                if (control == null)
                {
                    return;
                }
                // Exactly one of the two icon groups is visible after any change: true shows
                // bigicon, false shows smallicon.
                if (control.BigIcon)
                {
                    control.smallicon.Visibility = Visibility.Hidden;
                    control.bigicon.Visibility = Visibility.Visible;
                }
                else
                {
                    control.smallicon.Visibility = Visibility.Visible;
                    control.bigicon.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Returns false for a null result without touching the UI; otherwise it returns the test's
        /// own success flag after updating the text and visibilities.
        /// </summary>
        private bool FillResults(INBDataQCTestResult TestResults)
        {
            if (TestResults == null)
                return false;

            double targetOCRactivity = TestResults.TargetActivity("OCR");
            // F2 formats to two decimal places, so 12.3456 shows as 12.35, using the current
            // culture's decimal separator.
            ocrTarget.Text = targetOCRactivity.ToString("F2");

            // Both outlier notes are hidden first so that a newly assigned result does not keep
            // notes left over from the previous one.
            o2wellsmessage.Visibility = Visibility.Hidden;
            pHwellsmessage.Visibility = Visibility.Hidden;
            // Notes appear only when the combined count is 3 or more; with combined 3, O2 count 1
            // and pH count 0, only the O2 note is shown.
            if (TestResults.NumCombinedBadWellsLevel() > 2)
            {
                if (TestResults.NumBadWellsLevel("O2") > 0)
                {
                    o2wellsmessage.Visibility = Visibility.Visible;
                    O2OutlierMessage.Text = "O² values may need review. Generate Report for further details.";
                }
                if (TestResults.NumBadWellsLevel("pH") > 0)
                {
                    pHwellsmessage.Visibility = Visibility.Visible;
                    pHOutlierMessage.Text = "pH values may need review. Generate Report for further details.";
                }
            }

            // Only a failed test changes the icons and text here; a successful result leaves
            // whatever look the panel already has.
            if (!TestResults.TestSuccess)
            {
                this.OKicon.Visibility = Visibility.Hidden;
                this.Erroricon.Visibility = Visibility.Visible;
                this.sOKicon.Visibility = Visibility.Hidden;
                this.sErroricon.Visibility = Visibility.Visible;
                this.Title.Text = "Warning";
                this.messageText.Text = "Some didn't pass...";
            }

            return TestResults.TestSuccess;
        }
    }
}
