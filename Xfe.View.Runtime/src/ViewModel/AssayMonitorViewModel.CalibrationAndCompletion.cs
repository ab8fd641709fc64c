/*
 * Handles the end of an assay run in the monitor view model: calibration events, run-state
 * requests, and the optional data-quality (QC) test pass. Calibration handlers do nothing while
 * _executeEvents is false. They advance the first protocol item's step counter and record
 * per-analyte calibration quality on the primary and secondary wells.
 * OnClientAttentionRequestedEvent maps each request to calibration flags, assay state events,
 * saving, navigation, closing or disposal. For QC data, RunQCAssayTest starts the tests and
 * OnTestStatusChange counts Finish/Error reports against _dataQCTestsToRun.Count, then stores and
 * shows the results. InitDataQC must run before RunQCAssayTest, because it creates the three
 * calculators and the test list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Views;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Controls.LineChart;
using MIRONO.Infrastructure.Interfaces.Services.QC;
using DataQCTestBase;
using DataQCTest.Database;
using MIRONO.Presentation.Controls.TestResult;
using Xfe.View.Base.ViewModel;
using Xfe.View.Runtime.ViewModel.Instructions;
using System.Drawing;


namespace Xfe.View.Runtime.ViewModel
{
	public partial class AssayMonitorViewModel : AssayBaseViewModel, IXfeLineChartData, INotifyPropertyChanged, 
        IAssayMonitorViewModel, IDisposable, IViewControl, IXfePlateGrid, ISecondaryWellRateData, IPartImportsSatisfiedNotification
	{
        /// <summary>
        /// Filled by MEF composition. InitDataQC later replaces it with the instance from the
        /// common service locator.
        /// </summary>
        [Import]
        public IDataQCTestServiceProviderInterface DataQCTestServiceProvider { get; set; }

        /// <summary>
        /// Set to true when RunQCAssayTest starts and to false when the last expected test reports.
        /// OnTestStatusChange ignores every status change while it is false. A change notification
        /// is raised on every set, even when the value does not change.
        /// </summary>
        public bool IsRunningDataQCTests
        {
            get
            {
                return _isRunningDataQCTests;
            }
            set
            {
                _isRunningDataQCTests = value;
                RaisePropertyChanged(() => IsRunningDataQCTests);
            }
        }

        /// <summary>
        /// Rebuilds _dataQCTestsToRun from scratch, keeping only the calibration test and the QC
        /// assay test. Its Count is what OnTestStatusChange compares against to detect that the
        /// last test has reported, so any test added here must also report Finish or Error.
        /// </summary>
        void BuildTestList()
        {
            // Only tests whose TestId matches one of the two ids are kept. They are added in the
            // order the provider returns them, and all others are dropped.
            var availableTests = DataQCTestServiceProvider.GetAvailableTests(Assay);

            // The same list instance is reused across runs, so it is cleared before filling.
            // Otherwise a second run would append to the first run's tests and inflate the count.
            _dataQCTestsToRun.Clear();

            foreach (var test in availableTests)
            {
                if (test.TestId == CalibrationTestId)
                    _dataQCTestsToRun.Add(test);

                if (test.TestId == QCAssayTestId)
                    _dataQCTestsToRun.Add(test);
            }
        }

        void RunQCAssayTest()
        {
            // The list is rebuilt first, so _dataQCTestsToRun.Count matches this run's tests
            // before any status report is counted against it.
            BuildTestList();

            IsRunningDataQCTests = true;
            // The report counter restarts at zero for this run before the tests are started.
            _dataQCTestsReported = 0;

            // A single list instance is shared by both calculators, so an exclusion added through
            // one of them is seen by the other.
            List<int> wellsToExclude = new List<int>();
            QCCalculator.WellsToExclude = wellsToExclude;
            QCCalculatorNormalized.WellsToExclude = wellsToExclude;

            // Resets normalization to identity: factor 1.0, no values and a cleared unit. The
            // provider is also told that normalization is not available.
            QCCalculator.NormalizationFactor = 1.0;
            QCCalculator.NormalizationValues = null;
            QCCalculator.NormalizationUnit = "";
            DataQCTestServiceProvider.NormalizationIsAvailable = false;

            QCCalculatorNormalized.NormalizationFactor = 1.0;
            QCCalculatorNormalized.NormalizationValues = null;
            QCCalculatorNormalized.NormalizationUnit = "";

            // The third calculator is configured with false, unlike the other two.
            QCCalculator.ConfigureService(this.Assay, true);
            QCCalculatorNormalized.ConfigureService(this.Assay, true);
            QCCalculatorNoBackgroundCorrection.ConfigureService(this.Assay, false);

            bool isRuntime = false;

            // When StartMultipleTest returns false, the ribbon is told that no data quality test
            // is available. The update carries the assay's file name and three false flags.
            if (!DataQCTestServiceProvider.StartMultipleTest(this.Assay, QCCalculator,
                                               QCCalculatorNormalized,
                                               QCCalculatorNoBackgroundCorrection,
                                               _dataQCTestsToRun,
                                               isRuntime))
            {
                // Path.GetFileName drops the directory. This is the same form that
                // OnTestStatusChange compares against TargetAssay.
                var updateRibbonData = new DataQCUpdate(Path.GetFileName(this.Assay.FileName), false, false, false, "No Data Quality test available for this file");

                this.EventAggregator.GetEvent<RibbonUpdateDataQCEvent>().Publish(updateRibbonData);
            }
        }

        void InitDataQC()
        {
            // Overwrites the MEF-imported provider with the one from the service locator.
            DataQCTestServiceProvider = CommonServiceLocator.ServiceLocator.Current.GetInstance<IDataQCTestServiceProviderInterface>();

            // Three independent calculators are created here. RunQCAssayTest resets and
            // reconfigures them on every run.
            QCCalculator = new DataQCTestBase.DataQCCalculator();
            QCCalculatorNormalized = new DataQCTestBase.DataQCCalculator();
            QCCalculatorNoBackgroundCorrection = new DataQCTestBase.DataQCCalculator();

            _dataQCTestsToRun = new List<IDataQCTestInterface>();
        }

        void OnTestStatusChange(DataQCTestBase.DataQCTestStatusChange testStatusChange)
        {
            // Status changes that arrive with no assay loaded are ignored.
            if (Assay == null)
                return;

            // The comparison is case-insensitive and uses only the file name. For example, an
            // assay at C:\Data\Run1.dat matches a TargetAssay of "run1.DAT".
            if (string.Compare(Path.GetFileName(Assay.FileName), testStatusChange.TargetAssay, true) != 0)
                return; // the QC test refers to another assay

            if (IsRunningDataQCTests)
            {
                // Only Finish and Error count toward completion; other statuses are ignored.
                // Because a failing test counts like a finished one, an error still lets the run
                // reach its final report.
                if (testStatusChange.Status == DataQCTestStatusChangeEventType.Finish ||
                    testStatusChange.Status == DataQCTestStatusChangeEventType.Error)
                {
                    _dataQCTestsReported++;

                    // Looks up the test that sent this report by its Id. That test is used below
                    // if it is the QC assay test.
                    var qcTest = AppAndInstrumentLocator.GetDataQCTest(testStatusChange.Id);

                    // With two tests in the list, the first report makes the counter 1 and nothing
                    // happens. The second makes it 2, equal to Count, and the completion block
                    // runs.
                    if (_dataQCTestsReported == _dataQCTestsToRun.Count)
                    {
                        // A clone of the assay is handed to the results window. It is disposed at
                        // the end of this block, after the show call returns.
                        var assayCopy = XfeAssaySerializer.Clone(Assay);

                        TraceHelper.WriteInfo("OnTestStatusChange; Ending QC Test");
                        // Cleared before anything else, so any further reports for this assay are
                        // ignored by the check above.
                        IsRunningDataQCTests = false;
                        base.EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Publish(
                            new ClientAttentionRequestedEventArgs(ClientAttentionRequest.NonBioQCRunTestComplete, String.Empty, false, false));

                        // Building results to show to user
                        NonBioQCAssayTest.NonBioQCAssayTest NBQCAssayTest = (qcTest as NonBioQCAssayTest.NonBioQCAssayTest)
                            ?? _dataQCTestsToRun.OfType<NonBioQCAssayTest.NonBioQCAssayTest>().FirstOrDefault();
                        // Takes the results, here and for the results window, from the test that
                        // reported last. If that test is not a NonBioQCAssayTest, the QC assay test
                        // from the test list is used.
                        DataQCTest.Database.AssayTestResults assayTestResults = NBQCAssayTest?.GetAssayTestResults();

                        // Any exception while storing results is shown as an error dialog and
                        // written to the audit trail. Execution then continues, so the results
                        // window is still built and shown.
                        try
                        {
                            // Storing results packets to a database
                            string error = "";

                            TraceHelper.WriteInfo("OnTestStatusChange; Adding to Database");

                            // These checks write which piece is missing to the trace log.
                            if (DataQCService == null)
                            {
                                error = "DataQCService does not exists.";
                                TraceHelper.WriteError("OnTestStatusChange; DataQCService is NULL");
                            }
                            if (assayTestResults == null)
                            {
                                error += " Assay Test Results does not exists.";
                                TraceHelper.WriteError("OnTestStatusChange; Assay Test Results is NULL");
                            }

                            DataQCService.AddAssayTestResults(assayTestResults);
                        }

                        catch (Exception ex)
                        {
                            // The error dialog is shown first, then an audit trail entry records
                            // its closing together with the exception message.
                            DialogService.ShowError("QC Database Error", ex.Message + " Please contact Agilent Cell Analysis Technical Support.");
                            ComplianceService.Get<IProvideAuditTrail>().AddAuditTrailEntry("User closed QC Database Error dialog", ex.Message);
                            // note: we cannot just check "DataQCService == null" because a bad communicationn leaves the channel broken, but not null
                        }

                        // The results window model wraps the selected QC test and the cloned
                        // assay.
                        NBDataQCTestResult DataQCTestResultWin = new NBDataQCTestResult(NBQCAssayTest, assayCopy);
                        ObservableCollection<NBQCResult> results = new ObservableCollection<NBQCResult>();
                        ObservableCollection<NBQCResult> resultsLevel = new ObservableCollection<NBQCResult>();

                        // Total wells on the plate, rows times columns. For example, an 8 × 12
                        // plate gives 96, which FillResultsCollection uses to fill both
                        // collections.
                        var wellCount = Assay.Plate.RowCount * Assay.Plate.ColumnCount;

                        DataQCTestResultWin.FillResultsCollection(results, resultsLevel, wellCount);

                        // The positive and negative buttons get fixed labels, and the negative
                        // button is made visible. The owner is left unset.
                        var testResultModel = new NBQCAssayResultsWindowViewModel()
                        {
                            PositiveButtonLabel = "Wave Home",
                            NegativeButtonLabel = "Generate Report",
                            IsNegativeButtonVisible = true,
                            ResultsInterface = DataQCTestResultWin,
                            Results = results,
                            ResultsLevel = resultsLevel,
                            Owner = null
                        };

                        // StatusWidgetElement is passed to the dialog. It is set from outside
                        // through the public property below.
                        testResultModel?.ExecuteShowWidgetDialog(StatusWidgetElement);

                        assayCopy.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Set by whoever hosts the status widget. It is handed to the QC results dialog when that
        /// dialog is shown.
        /// </summary>
        public FrameworkElement StatusWidgetElement { get; set; }

		void OnCalibrationData(CalibrationEventData calibration)
		{
			// _executeEvents gates every calibration handler in this class. When it is false,
			// calibration events are dropped.
			if (!_executeEvents)
				return;

            // Called from a background thread, the method re-queues itself onto the UI thread and
            // returns, so the body runs only there.
            if (ViewModelBase.NeedInvoke)
            {
                ViewModelBase.BeginInvoke(new Action(() => OnCalibrationData(calibration)));
                return;
            }

            // Any calibration event, whatever its step, clears PreCalibrating.
            PreCalibrating = false;

            // Both O2Cal and PHCal update well calibration quality, but only O2Cal also advances
            // the protocol step.
            if (calibration.Step == CalibrationStep.O2Cal || calibration.Step == CalibrationStep.PHCal)
            {
                try
                {
                    if (calibration.Step == CalibrationStep.O2Cal)
                    {
                        // If ProtocolItems is empty, the index throws. The catch below logs the
                        // collection's size and hands the exception to ExceptionHelper.
                        var proto = ProtocolItems[0] as ProtocolInstructionBaseViewModel;
                        if (proto != null)
                            ++proto.CurrentProtocolStep;
                    }


                    // update wells calibration status
                    var wellVM = Wells.FirstOrDefault(w => (w.Channel == calibration.Channel));
                    if (wellVM != null && wellVM.CalibrationData != null)
                    {
                        var wellAnalyteData = wellVM.CalibrationData.FirstOrDefault(i => i.Analyte == calibration.Analyte);
                        if (wellAnalyteData == null)
                            wellVM.CalibrationData.Add(new AnalyteCalibrationData { Analyte = calibration.Analyte, Quality = (int)calibration.Quality });
                        else
                            wellAnalyteData.Quality = (int)calibration.Quality;
                    }

                    // update secondary wells calibration status
                    var secondaryVM = SecondaryWells.FirstOrDefault(w => (w.Channel == calibration.Channel));
                    if (secondaryVM != null && secondaryVM.CalibrationData != null)
                    {
                        var wellAnalyteData = secondaryVM.CalibrationData.FirstOrDefault(i => i.Analyte == calibration.Analyte);
                        if (wellAnalyteData == null)
                            secondaryVM.CalibrationData.Add(new AnalyteCalibrationData { Analyte = calibration.Analyte, Quality = (int)calibration.Quality });
                        else
                            wellAnalyteData.Quality = (int)calibration.Quality;
                    }
                }
                catch (Exception ex)
                {
                    TraceHelper.WriteInfo("OnCalibrationData; Exception in AssayMonitorView.OnCalibrationData. Size of ProtocolItems is " + ProtocolItems.Count.ToString());
                    TraceHelper.WriteInfo("OnCalibrationData; Exception in AssayMonitorView.OnCalibrationData " + ex.Message);
                    ExceptionHelper.HandleException(ex);
                }
            }
            else if (calibration.Step == CalibrationStep.CalibrationStarted)
            {
                try
                {
                    var proto = ProtocolItems[0] as ProtocolInstructionBaseViewModel;
                    if (proto != null)
                        ++proto.CurrentProtocolStep;
                }
                catch (Exception ex)
                {
                    TraceHelper.WriteInfo("OnCalibrationData; Exception in AssayMonitorView.OnCalibrationData. Size of ProtocolItems is " + ProtocolItems.Count.ToString());
                    TraceHelper.WriteInfo("OnCalibrationData; Exception in AssayMonitorView.OnCalibrationData " + ex.Message);
                    ExceptionHelper.HandleException(ex);
                }
            }
            else if (calibration.Step == CalibrationStep.O2CalibrationStarted)
            {
                try
                {
                    var proto = ProtocolItems[0] as ProtocolInstructionBaseViewModel;
                    if (proto != null)
                        ++proto.CurrentProtocolStep;

                }
                catch (Exception ex)
                {
                    TraceHelper.WriteInfo("OnCalibrationData; Exception in AssayMonitorView.OnCalibrationData. Size of ProtocolItems is " + ProtocolItems.Count.ToString());
                    TraceHelper.WriteInfo("OnCalibrationData; Exception in AssayMonitorView.OnCalibrationData " + ex.Message);
                    ExceptionHelper.HandleException(ex);
                }
            }
        }

		void OnCalibrationCompleted( CalibrationCompletedEventData obj)
        {
            if (!_executeEvents)
                return;

            // Runtime options are configured first. The analytes shown by the wells are then reset
            // to the current selections, and the axes are refreshed.
            ConfigureRuntimeOption();

            ShowCalibrating = false;

            foreach (IWellViewModel wellVM in Wells)
            {
                // Primary wells take the analyte of SelectedDataType, secondary wells that of
                // SelectedDataTypeAlt.
                wellVM.Analyte = SelectedDataType.Analyte;
            }

			foreach (IWellViewModel wellVM in SecondaryWells)
			{
				wellVM.Analyte = SelectedDataTypeAlt.Analyte;
			}

            UpdateXAxis();
            UpdateY1Axis(true);
            UpdateY1Axis(false);
        }

        void OnCalibrationLedSearchData(CalibrationLEDSearchEventData ledSearch)
        {
			if (!_executeEvents)
				return;

			// Only the O2 search with LEDIndex 0 and a negative SearchPosition advances the
			// protocol step. All other LED search data is ignored.
			if (ledSearch.Analyte=="O2" && ledSearch.LEDIndex == 0 && ledSearch.SearchPosition < 0)
            {
                // indicates that we are executing first O2 calibration instruction
                var proto = ProtocolItems[0] as ProtocolInstructionBaseViewModel;
                if (proto != null)
                    ++proto.CurrentProtocolStep;

                return;
            }
        }

		void OnClientAttentionRequestedEvent(ClientAttentionRequestedEventArgs e)
        {
            // A null request is ignored.
            if (e == null)
                return;
            
			if (ViewModelBase.NeedInvoke)
            {
                // Unlike the calibration handlers, this one marshals through the application
                // dispatcher at Send priority, which is the highest dispatcher priority.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => OnClientAttentionRequestedEvent(e)));
                return;
            }
                                

            switch (e.ClientAttentionRequest)
			{

			// These two completions only clear the Calibrating flag.
			case ClientAttentionRequest.O2CalibrationCompleted:
			case ClientAttentionRequest.PhCalibrationCompleted:
				Calibrating = false;
				break;

            // _calibrationNotificationIsSent makes StartAssay publish at most once across these
            // cases and PhCalComplete, for as long as the flag stays set. For example,
            // CalibrationCompleted arriving after PhCalComplete publishes nothing.
            case ClientAttentionRequest.O2CalibrationCompleted2385:
            case ClientAttentionRequest.CalibrationCompleted2385:
			case ClientAttentionRequest.CalibrationCompleted:
				if (!_calibrationNotificationIsSent)
				{
					EventAggregator.GetEvent<AssayStateChangeEvent>().Publish(
					new AssayStateChangeEventArgs { ChangeType = AssayStateChangeType.StartAssay, Assay = Assay });

					_calibrationNotificationIsSent = true;
				}
				break;
			case ClientAttentionRequest.PhCalComplete:
                if (!_calibrationNotificationIsSent)
                {
                    EventAggregator.GetEvent<AssayStateChangeEvent>().Publish(
                    new AssayStateChangeEventArgs { ChangeType = AssayStateChangeType.StartAssay, Assay = Assay });

                    _calibrationNotificationIsSent = true;
                }
                Calibrating = false;

                break;

            // On bad assay data, every protocol item is marked complete and the completion
            // estimate is refreshed. The assay state is published as Complete, and then
            // ContinueAssay(0) is sent to the service proxy.
            case ClientAttentionRequest.BadAssayData:
                TraceHelper.WriteError("OnClientAttentionRequestedEvent; !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                TraceHelper.WriteError("OnClientAttentionRequestedEvent; Assay did NOT complete Successfully");
                TraceHelper.WriteError("OnClientAttentionRequestedEvent; !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");

                foreach (var item in ProtocolItems)
                {
                    item.IsComplete = true;
                }

                RaisePropertyChanged(() => this.EstimatedTimeOfCompletion);

				EventAggregator.GetEvent<AssayStateChangeEvent>().Publish(
						new AssayStateChangeEventArgs { ChangeType = AssayStateChangeType.Complete, Assay = Assay });
				ServiceProxy.ContinueAssay(0);
				break;
            // On good assay data, the same completion steps run, but StopAssay is published and
            // ContinueAssay is not called.
            case ClientAttentionRequest.GoodAssayData:

                TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; Assay completed Successfully");
                TraceHelper.WriteInfo("OnClientAttentionRequestedEvent; !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");

                foreach (var item in ProtocolItems)
                {
                    item.IsComplete = true;
                }

                RaisePropertyChanged(() => this.EstimatedTimeOfCompletion);

                EventAggregator.GetEvent<AssayStateChangeEvent>().Publish(
                        new AssayStateChangeEventArgs { ChangeType = AssayStateChangeType.StopAssay, Assay = Assay });
				break;

            case ClientAttentionRequest.GoodO2CalibrationData:
				Calibrating = false;
				break;
              
            // On bad data, the assay is marked complete and saved unless it is a DataViewer assay.
            // The view is then closed and the view model disposed, in that order.
            case ClientAttentionRequest.BadData:
                TraceHelper.WriteError("OnClientAttentionRequestedEvent; !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                TraceHelper.WriteError("OnClientAttentionRequestedEvent; Assay did NOT complete Successfully");
                TraceHelper.WriteError("OnClientAttentionRequestedEvent; !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");

                this.AssayComplete = true;

                if (this.Assay.AssayType != AssayType.DataViewer)
                {
                    Save(true);
                }

                CloseView();
                Dispose();
                break;

            case ClientAttentionRequest.AssayCompleted:
            {
				OnAssayCompleted( e.MessageText );
                break;
            }
            // The assay is saved through OnAssayCompleted before the QC tests start. The QC run
            // therefore follows the completion save.
            case ClientAttentionRequest.NonBioQCDataReady:
                {
                    OnAssayCompleted(e.MessageText);

                    RunQCAssayTest();

                    break;
                }
            // Both buttons close and dispose the view; only "show me first" opens the file
            // beforehand.
            case ClientAttentionRequest.ButtonShowMeFirstClicked:
                {
                    PackItUpAndGo( true );
                    break;
                }
            case ClientAttentionRequest.ButtonCloseClicked:
                {
                    PackItUpAndGo( false );
                    break;
                }

            case ClientAttentionRequest.BadDataInAssay:
                TraceHelper.WriteError("OnClientAttentionRequestedEvent; -----------------------------------------------------------------------");
                TraceHelper.WriteError("OnClientAttentionRequestedEvent; Bad data in assay was found");
                TraceHelper.WriteError("OnClientAttentionRequestedEvent; -----------------------------------------------------------------------");
                // The message dialog is shown before the audit trail entry records its closing and
                // the view model is disposed.
                DialogService.ShowMessage(e.MessageText, "OK");

                ComplianceService.Get<IProvideAuditTrail>()?.AddAuditTrailEntry("User closed Bad Data in Assay dialog", e.MessageText);
                Dispose();
                break;
                            
                default:
                    break;
            }
            return;
        }

        void OnAssayCompleted(string fileName)
        {
            TraceHelper.WriteInfo("OnAssayCompleted; -----------------------------------------------------------------------");
            TraceHelper.WriteInfo("OnAssayCompleted; Assay completed Successfully");
            TraceHelper.WriteInfo("OnAssayCompleted; -----------------------------------------------------------------------");

            // AssayComplete is set before Save runs.
            this.AssayComplete = true;

            // Save the Analyze Data
            Save( true );
        }

        void PackItUpAndGo(bool showMeFirst)
        {
            if (showMeFirst)
            {
                // On the device, the file is opened in the desktop application. Otherwise the
                // analysis view is loaded inside this application.
                if (XfeSettings.IsRunningOnDevice)
                {
                    OpenFileInWaveDesktop(Assay.FileName);
                }
                else
                {
                    OpenInAnalysis(Assay.FileName);
                }
            }

            // The view is closed before disposal.
            CloseView();
            Dispose();
        }

        void OpenInAnalysis(string fileName)
        {
            // Add the appropriate view to our shell region
            var kit = Kits.FirstOrDefault(g => g.Id == Assay.AppId);

            if (kit != null)
            {
                TraceHelper.WriteDebug("OpenInAnalysis; Switching to {0} view", kit.GetAnalzeView(Assay.TemplateId));
                WaitCursor.Show();

                // Navigation parameters tell the analysis view to load this assay file in runtime
                // mode, with "y" as the runtime flag.
                var parameters = new System.Collections.Generic.Dictionary<string, string>
                {
                    {"operation", ViewOperation.LoadAssay.ToString()},
                    {"kit", Assay.AppId.ToString()},
                    {"assayFileName", fileName},  // this should be a valid path since we are in runtime
                    {"runtime", "y"},
                };

                AddView(Regions.MainRegion, kit.GetAnalzeView(Assay.TemplateId), parameters);
                return;
            }

            TraceHelper.WriteError("OpenInAnalysis; Cannot switching out of runtime view AppId {0}", Assay.AppId.ToString());
        }

		/// <summary>
		/// This triggers the AssayRuntimeViewModel to close so the window manager close method (Presenter.Close) is not called...yet.
		/// </summary>
		void CloseView()
		{
            // Called from a background thread, this re-queues itself on the UI thread and returns.
            if (ViewModelBase.NeedInvoke) {
                ViewModelBase.BeginInvoke(new Action(CloseView));
                return;
            }

			// Every view is removed from the slide-in region when any view there is active. ToList
			// takes a snapshot so the region is not modified while it is being enumerated.
			if (RegionManager.Regions[Regions.SlideInContainerRegion.ToString()].ActiveViews.Any())
			{
				foreach (var child in RegionManager.Regions[Regions.SlideInContainerRegion.ToString()].Views.ToList())
				{
					RegionManager.Regions[Regions.SlideInContainerRegion.ToString()].Remove(child);
				}
			}

            // Removing views happens first. Then assay completion is published with AssayName,
            // followed by the runtime view removal notice.
            EventAggregator.GetEvent<AssayExecutionCompletedEvent>().Publish(AssayName);
            EventAggregator.GetEvent<RuntimeViewRemovedEvent>().Publish(Empty.Value);
		}
    }
}
