/*
 * Runs a built-in test assay on the connected instrument from a dialog, shows its progress, and
 * then packages diagnostics. A run starts from RunTestAssayCommand, which builds the test assay,
 * saves it to a temp file, estimates its length from the protocol instructions, writes audit
 * entries and hands the assay to the instrument proxy. Event-aggregator events then drive
 * progress: protocol-item changes for this assay's file start a one-second timer that moves Step
 * toward Duration, calibration events raise Step, and a failure or finish request calls Done. Done
 * sends an HTML calibration summary, zips the assay, diagnostics and logs to a user-chosen path,
 * and closes the dialog; after a cancel it only closes.
 */
using Microsoft.Practices.Prism.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using CommonServiceLocator;
using Ionic.Zip;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;

namespace MIRONO.Presentation.Shell.ViewModel
{
    /// <summary>
    /// NonShared gives every import its own instance, so the run state held here (the assay, the
    /// cancelled flag, the progress guard) belongs to one dialog.
    /// </summary>
    [Export(typeof(RunTestAssayViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class RunTestAssayViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// The assay of the current run, set in ExecuteRunTestAssay; OnProtocolItemChangeEvent
        /// compares its FileName to ignore events from other assays.
        /// </summary>
        private IXfeAssay Assay;

        [Import]
        private IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }

        [Import]
        protected IXFEServiceProxy InstrumentController { get; set; }

        [Import]
        protected IXfeFileManager FileManager { get; set; }

        [Import]
        protected IXfeNotificationService NotificationService { get; set; }

        [Import]
        protected IAuditLogFileManager AuditLogFileManager { get; set; }

        /// <summary>
        /// Commands are built here, before imports are filled, so their can-execute checks must
        /// tolerate null services.
        /// </summary>
        public RunTestAssayViewModel()
        {
            RunTestAssayCommand = new RelayCommand(ExecuteRunTestAssay, CanRunTestAssay);
            CancelCommand = new RelayCommand(ExecuteCancel, CanCancel);
            _ProgressbarSet = false;
        }

        /// <summary>
        /// Creates the progress timer and subscribes to the instrument events that drive this view
        /// model; any failure is routed to the shared exception handler rather than thrown to the
        /// caller.
        /// </summary>
        protected override void InitializeEvents()
        {
            try
            {
                // System.Timers.Timer raises Elapsed on a thread-pool thread once per second after
                // Start; it is started only by the first qualifying protocol event.
                _progressTimer = new Timer
                {
                    Interval = 1000
                };
                _progressTimer.Elapsed += OnProgressTimerElapsed;

                // With a strong subscription Prism keeps this instance reachable from the
                // aggregator, so each Subscribe here must be matched by the Unsubscribe in Dispose
                // or the handlers keep firing after the dialog closes.
                var keepSubscriptionAlive = true;
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnConnected, keepSubscriptionAlive);
                EventAggregator
                    .GetEvent<AssayExecutionCompletedEvent>()
                    .Subscribe(OnAssayExecutionCompleted, ThreadOption.BackgroundThread, keepSubscriptionAlive);
                EventAggregator
                    .GetEvent<ProtocolItemChangeEvent_BG>()
                    .Subscribe(OnProtocolItemChangeEvent, ThreadOption.BackgroundThread, keepSubscriptionAlive);
                EventAggregator
                    .GetEvent<ClientAttentionRequestedEvent_BG>()
                    .Subscribe(OnClientAttentionRequestedEvent, ThreadOption.BackgroundThread, keepSubscriptionAlive);
                EventAggregator
                    .GetEvent<CalibrationEvent_BG>()
                    .Subscribe(OnCalibrationData, ThreadOption.BackgroundThread, keepSubscriptionAlive);
                EventAggregator
                    .GetEvent<CalibrationLEDSearchEvent_BG>()
                    .Subscribe(OnCalibrationLEDSearchData, ThreadOption.BackgroundThread, keepSubscriptionAlive);
                base.InitializeEvents();
            }
            catch (Exception e)
            {
                e.HandleException();
            }
        }

        /// <summary>
        /// Detaches the timer handler and every aggregator subscription made in InitializeEvents
        /// before the base cleanup.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                _progressTimer.Elapsed -= OnProgressTimerElapsed;
                EventAggregator.GetEvent<AssayExecutionCompletedEvent>().Unsubscribe(OnAssayExecutionCompleted);
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Unsubscribe(OnConnected);
                EventAggregator.GetEvent<ProtocolItemChangeEvent_BG>().Unsubscribe(OnProtocolItemChangeEvent);
                EventAggregator.GetEvent<ClientAttentionRequestedEvent_BG>().Unsubscribe(OnClientAttentionRequestedEvent);
                EventAggregator.GetEvent<CalibrationEvent_BG>().Unsubscribe(OnCalibrationData);
                EventAggregator.GetEvent<CalibrationLEDSearchEvent_BG>().Unsubscribe(OnCalibrationLEDSearchData);
                base.Dispose();
            }
            catch (Exception e)
            {
                e.HandleException();
            }
        }

        /// <summary>
        /// Stores the instrument serial reported by the status change; Done passes it to the
        /// notification service with the diagnostics.
        /// </summary>
        void OnConnected(SystemStatusChange systemStatusChange)
        {
            _serial = systemStatusChange.Serial;
            UpdateCommands();
        }

        /// <summary>
        /// Re-evaluates whether a new test run may start now that an assay has finished.
        /// </summary>
        void OnAssayExecutionCompleted(string assayName)
        {
            UpdateCommands();
        }

        /// <summary>
        /// Guards the progress setup so only the first qualifying protocol event resets Step, sets
        /// Duration and starts the timer.
        /// </summary>
        private bool _ProgressbarSet;
        /// <summary>
        /// Estimated test length in seconds, computed in ExecuteRunTestAssay as the summed
        /// instruction durations plus 30 seconds.
        /// </summary>
        private double _TestDuration;

        /// <summary>
        /// Runs on a background thread and turns protocol progress for this run's assay into
        /// progress-bar state.
        /// </summary>
        protected void OnProtocolItemChangeEvent(ProtocolItemChange obj)
        {
            try
            {
                // Events for other assays are dropped by matching the file name of the assay this
                // instance started.
                if (obj.AssayFileName != this.Assay.FileName)
                {
                    return;
                }
                TraceHelper.WriteInfo("OnProtocolItemChangeEvent; Instruction={0} Command={1} Time: {2}",
                    obj.Instruction,
                    obj.ProtocolIndex,
                    obj.TimeSinceStart.TotalMinutes);

                // The loop and measurement cases share one setup; it replaces the per-device
                // Duration set at start with _TestDuration and starts timing from now.
                switch (obj.ProtocolIndex)
                {
                    case ProtocolSubInstruction.Preloop:
                        if (!_ProgressbarSet)
                        {
                            CurrentStep = "Running test assay";
                            Duration = _TestDuration;
                            Step = 0;
                            _startTime = DateTime.Now;
                            _progressTimer.Start();
                            _ProgressbarSet = true;
                        }
                        break;
                    case ProtocolSubInstruction.MeasurementPeriodLoop:
                        if (!_ProgressbarSet)
                        {
                            CurrentStep = "Running test assay";
                            Duration = _TestDuration;
                            Step = 0;
                            _startTime = DateTime.Now;
                            _progressTimer.Start();
                            _ProgressbarSet = true;
                        }
                        break;
                    case ProtocolSubInstruction.ParallelOperation:
                        if (!_ProgressbarSet)
                        {
                            CurrentStep = "Running test assay";
                            Duration = _TestDuration;
                            Step = 0;
                            _startTime = DateTime.Now;
                            _progressTimer.Start();
                            _ProgressbarSet = true;
                        }
                        break;
                    case ProtocolSubInstruction.WithinLoop:
                        if (!_ProgressbarSet)
                        {
                            CurrentStep = "Running test assay";
                            Duration = _TestDuration;
                            Step = 0;
                            _startTime = DateTime.Now;
                            _progressTimer.Start();
                            _ProgressbarSet = true;
                        }
                        break;
                    // Calibration resets Step to zero each time so OnCalibrationData can count
                    // calibration transitions from there; it does not touch the timer or the
                    // guard.
                    case ProtocolSubInstruction.CalibrationSequence:
                        Step = 0;
                        CurrentStep = "Calibrating";
                        break;
                    case ProtocolSubInstruction.MeasurmentLoop:
                        if (!_ProgressbarSet)
                        {
                            CurrentStep = "Running test assay";
                            Duration = _TestDuration;
                            Step = 0;
                            _startTime = DateTime.Now;
                            _progressTimer.Start();
                            _ProgressbarSet = true;
                        }
                        break;
                    // These sub-instructions leave the progress display unchanged.
                    case ProtocolSubInstruction.LoopStart:
                        break;
                    case ProtocolSubInstruction.MeasumentPeriodOperation:
                        break;
                    case ProtocolSubInstruction.MeasurementPeriodLEDLevelSearch:
                        break;
                    case ProtocolSubInstruction.Measure:
                        break;
                    case ProtocolSubInstruction.PostLoop:
                        break;
                }
            }
            catch (Exception e)
            {
                e.HandleException();
            }
        }

        /// <summary>
        /// Advances Step by one for each initial-reference transition, for either the O2 or the
        /// pH-analyte variant; other calibration steps are ignored.
        /// </summary>
        private void OnCalibrationData(CalibrationEventData obj)
        {
            if (obj.Step == CalibrationStep.TransitionInitialReference ||  obj.Step == CalibrationStep.TransitionInitialReferenceAnalytePh)
            {
                try
                {
                    ++Step;
                }
                catch (Exception e)
                {
                    e.HandleException();
                }
            }
        }

        private void OnCalibrationLEDSearchData(CalibrationLEDSearchEventData obj)
        {
        }

        /// <summary>
        /// Arrives on a background thread; Done shows dialogs and closes the view, so the work is
        /// moved to the UI dispatcher first.
        /// </summary>
        void OnClientAttentionRequestedEvent(ClientAttentionRequestedEventArgs e)
        {
            if (e == null)
            {
                return;
            }
            // When a dispatch is needed the same handler is queued on the UI thread at Send
            // priority, and that second call takes the else branch.
            if (NeedInvoke)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => this.OnClientAttentionRequestedEvent(e)));
            }
            else
                switch (e.ClientAttentionRequest)
                {
                    // Failure and normal finish both end in Done, with the message text used as
                    // the path of the assay file to report on.
                    case ClientAttentionRequest.ProtocolOperationFailed:
                        Done(e.MessageText);
                        break;
                    case ClientAttentionRequest.ExecutionFinished:
                        Done(e.MessageText);
                        break;
                }
        }

        private DateTime _startTime;
        private double _duration;
        private double _step;
        private bool _isRunning;
        private string _currentStep;
        private string _operatorName;
        private string _notes;
        private bool _assayCancelled;
        /// <summary>
        /// Fires every second while a run is in progress; see OnProgressTimerElapsed for how it
        /// stops itself.
        /// </summary>
        private Timer _progressTimer;
        /// <summary>
        /// Serial last reported by a system status change; null until the first such event arrives.
        /// </summary>
        private string _serial;

        /// <summary>
        /// Sets Step to the seconds elapsed since the run began, so the bar fills as Step
        /// approaches Duration. For example, with Duration 930 the timer stops itself on the first
        /// tick at or after 930 seconds and leaves Step at its last value.
        /// </summary>
        void OnProgressTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                var elapsed = DateTime.Now - _startTime;
                if (Duration <= elapsed.TotalSeconds)
                {
                    _progressTimer.Stop();
                    return;
                }
                Step = elapsed.TotalSeconds;
            }
            catch (Exception ex)
            {
                ex.HandleException();
            }
        }

        /// <summary>
        /// Finishes a run: fills the bar, reports diagnostics and lets the user save a zip of the
        /// run's files. The finally block closes the dialog in every case, including a cancelled
        /// run and any exception.
        /// </summary>
        private void Done(string assayFile)
        {
            try
            {
                // A cancelled run skips all reporting and only reaches the dialog close in
                // finally.
                if (!_assayCancelled)
                {
                    IsRunning = false;
                    _progressTimer.Stop();
                    // Snaps the bar to full, since the timer may have stopped short of Duration.
                    Step = Duration;

                    // Both the HTML summary and the system-information file are produced before
                    // sending so the same data goes to the notification service and into the zip.
                    var assayCheck = CheckAssay(assayFile);
                    var diagnostics = GetSystemInformation();

                    NotificationService.SendDiagnostics(OperatorName, _serial, Notes, assayCheck, assayFile, diagnostics);

                    // Each file is added only if it exists, so a missing assay, diagnostics, audit
                    // or trace file yields a smaller zip rather than an error.
                    using (var zip = new ZipFile())
                    {
                        if (File.Exists(assayFile))
                        {
                            // The second argument places each entry at the root of the archive
                            // instead of under its original folder path.
                            zip.AddFile(assayFile, "\\");
                        }

                        if (File.Exists(diagnostics))
                        {
                            zip.AddFile(diagnostics, "\\");
                        }

                        if (File.Exists(AuditLogFileManager.LogFilePath))
                        {
                            zip.AddFile(AuditLogFileManager.LogFilePath, "\\");
                        }

                        // Tracing is stopped so the trace log can be read into the archive, then
                        // restarted so later code keeps logging.
                        TraceHelper.Stop();
                        if (File.Exists(TraceHelper.LogFileName))
                        {
                            zip.AddFile(TraceHelper.LogFileName, "\\");
                        }
                        TraceHelper.Initialize();

                        // An empty or whitespace name means the save dialog was dismissed.
                        var fileName = DialogService.GetSaveFileName("Diagnostic Report", "Zip|*.zip");
                        if (string.IsNullOrWhiteSpace(fileName))
                        {
                            // Answering No reopens the save dialog once; answering Yes, or
                            // dismissing the second dialog, leaves no file name and nothing is
                            // written.
                            var result = DialogService.Question("Save", "Are you sure you want to cancel?", "Yes", "No");
                            if(!result)
                            {
                                fileName = DialogService.GetSaveFileName("Diagnostic Report", "Zip|*.zip");

                            }
                        }

                        if(!string.IsNullOrWhiteSpace(fileName))
                        {
                            zip.Save(fileName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
            finally
            {
                DialogService.CloseDialog<IRunTestAssayView>();
            }
        }

        /// <summary>
        /// Opens the saved assay and builds an HTML summary of target emissions, per-well
        /// calibration results, consumable and instrument details and the command history. A file
        /// that does not open as an XfeAssay yields an empty string; an exception appends an error
        /// paragraph to whatever was built so far.
        /// </summary>
        private string CheckAssay(string assayFile)
        {
            string html = "";
            try
            {
               var assay = FileManager.Open(assayFile) as XfeAssay;
                if(assay == null)
                {
                    return html;
                }

                // Indexing the dictionary throws if either analyte is missing; the catch below
                // then reports the error in the summary.
                var o2TargetEmission = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[CalculationType.O2.ToString()].TargetEmissionValue;
                var phTargetEmission = assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[CalculationType.pH.ToString()].TargetEmissionValue;

                // Wells are read once and reused for all the O2 and pH counts below.
                var wells = LoadData(assay);

                html += string.Format("<b>O2 Target:</b> {0}<br/>", o2TargetEmission);
                html += string.Format("<b>pH Target:</b> {0}<br/>", phTargetEmission);
                // Any status other than the exact text "Good" counts as failed, including empty
                // text.
                html += string.Format("{0} Wells passed O2 calibration<br/>", wells.Count(d => d.O2Status == "Good"));
                html += string.Format("{0} Wells failed O2 calibration<br/>", wells.Count(d => d.O2Status != "Good"));
                // Failed wells are written as a tab followed by a comma-separated list, e.g.
                // "A01,B03," with the final comma removed by the Substring below to give
                // "A01,B03".
                if (wells.Count(d => d.O2Status != "Good") > 0)
                {
                    html += "\t";
                    foreach (var failedWell in wells.Where(d => d.O2Status != "Good"))
                    {
                      html += string.Format("{0},", failedWell.Well);
                    }
                    html = html.Substring(0, html.Length - 1);
                    html += "<br/>";

                }
                html += string.Format("{0} Wells passed pH calibration<br/>", wells.Count(d => d.PhStatus == "Good"));
                html += string.Format("{0} Wells failed pH calibration<br/>", wells.Count(d => d.PhStatus != "Good"));
                if (wells.Count(d => d.PhStatus != "Good") > 0)
                {
                    html += "\t";
                    foreach (var failedWell in wells.Where(d => d.PhStatus != "Good"))
                    {
                        html += string.Format("{0},", failedWell.Well);
                    }
                    html = html.Substring(0, html.Length - 1);
                    html += "<br/>";
                }


                html += string.Format("<b>Cartridge Lot:</b> {0}<br/>", assay.Cartridge.Lot);
                html += string.Format("<b>Cartridge Serial:</b> {0}<br/>", assay.Cartridge.Serial);
                html += string.Format("<b>Cartridge Type:</b> {0}<br/>", assay.Cartridge.Type);
                html += string.Format("<b>Plate Lot:</b> {0}<br/>", assay.Plate.Lot);
                html += string.Format("<b>Plate Serial:</b> {0}<br/>", assay.Plate.Serial);
                html += string.Format("<b>Plate Type:</b> {0}<br/>", assay.Plate.Type);
                html += string.Format("<b>Plate Orientation:</b> {0}<br/>", assay.Plate.Orientation);
                html += string.Format("<b>Plate Mold ID:</b> {0}<br/>", assay.Plate.MoldID);
                html += string.Format("<b>Instrument Serial Number:</b> {0}<br/>", assay.InstrumentSerialNumber);
                html += string.Format("<b>Atmospheric Pressure:</b> {0}<br/>", assay.AtmosphericPressure);

                html += "<br/><b>Command History</b><br/>";
                // One header row of five columns; each command history entry adds a row with its
                // times in the general date/time format.
                html += "<table><th width='50px'>ID</th><th width='250px'>Command</th><th width='150px'>Start</th><th width='150px'>End</th><th width='200px'>Status</th></tr>";
                foreach (var commandHistory in assay.AssayDataSet.CommandHistory)
                {
                    html += string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td></tr>",
                        commandHistory.CommandIndex,
                        commandHistory.CommandName,
                        commandHistory.StartTime.ToString("G"),
                        commandHistory.EndTime.ToString("G"),
                        commandHistory.CompletionStatus);
                }
                html += "</table>";

            }
            catch(Exception ex)
            {
                // The exception is logged and its message shown in the summary, so a partly built
                // report is still sent and saved.
                ex.HandleException();
                html += "<p/><b>ERROR CHECKING ASSAY<b><br/>" + ex.Message + "<p/>";
            }

            return html;
        }

        /// <summary>
        /// Flattens the per-well O2 and pH calibration values into one list. Returns an empty list
        /// when there is no O2 calibration, and the items gathered so far when reading fails.
        /// </summary>
        private List<CalibrationData> LoadData(XfeAssay assay)
        {
            var list = new List<CalibrationData>();
            try
            {
                // Wells are numbered in the order the loops visit them, so the first column's rows
                // come first, then the next column's; GetWellText maps that number to a label.
                var wellId = 0;
                var data = assay.AssayDataSet;
                if (!data.AnalyteCalibrationsByAnalyteName.ContainsKey(CalculationType.O2.ToString()))
                {
                    return list;
                }
                var analyteCalibration = data.AnalyteCalibrationsByAnalyteName[CalculationType.O2.ToString()];

                // The O2 calibration's LedValues decides the outer count and its LedStatusValues
                // the inner count; the other arrays and the pH calibration are indexed with the
                // same col and row.
                for (var col = 0; col < analyteCalibration.LedValues.Count; col++)
                {
                    for (var row = 0; row < analyteCalibration.LedStatusValues[col].Count; row++)
                    {
                        var item = new CalibrationData
                        {
                            Well = GetWellText(assay, wellId++)
                        };
                        item.O2Status = data.AnalyteCalibrationsByAnalyteName[CalculationType.O2.ToString()].LedStatusValues[col][row].ToString();
                        item.O2LedValue = data.AnalyteCalibrationsByAnalyteName[CalculationType.O2.ToString()].LedValues[col][row];
                        item.O2CalibrationEmissionValue = (int)data.AnalyteCalibrationsByAnalyteName[CalculationType.O2.ToString()].CalibrationEmissionValues[col][row];
                        item.O2InitialReferenceDeltaValue = data.AnalyteCalibrationsByAnalyteName[CalculationType.O2.ToString()].IntialReferenceDeltaValues[col][row];
                        // The pH values are read at the same position as O2, so a pH array shorter
                        // than the O2 shape throws and ends the list early.
                        item.PhStatus = data.AnalyteCalibrationsByAnalyteName[CalculationType.pH.ToString()].LedStatusValues[col][row].ToString();
                        item.PhLedValue = data.AnalyteCalibrationsByAnalyteName[CalculationType.pH.ToString()].LedValues[col][row];
                        item.PhCalibrationEmissionValue = (int)data.AnalyteCalibrationsByAnalyteName[CalculationType.pH.ToString()].CalibrationEmissionValues[col][row];
                        item.PhInitialReferenceDeltaValue = data.AnalyteCalibrationsByAnalyteName[CalculationType.pH.ToString()].IntialReferenceDeltaValues[col][row];

                        list.Add(item);
                    }
                }

            }
            catch (Exception ex)
            {
                ex.HandleException();
            }

            return list;
        }

        /// <summary>
        /// Returns a label made of a row letter and a two-digit column number. For example,
        /// RowIndex 1 and ColumnIndex 2 give "B03", and ColumnIndex 11 gives "A12" without padding.
        /// </summary>
        protected static string GetWellText(XfeAssay assay, int wellId)
        {
            // A missing assay or plate, or a well number beyond the plate's wells, gives an empty
            // label instead of throwing.
            if (assay == null || assay.Plate == null || assay.Plate.Wells.Count <= wellId)
            {
                return "";
            }
            var well = assay.Plate.Wells[wellId];

            return
                $"{Convert.ToChar(65 + well.RowIndex)}{(well.ColumnIndex + 1 < 10 ? "0" : string.Empty)}{well.ColumnIndex + 1}";
        }

        /// <summary>
        /// Refreshes the run command's enabled state before the base refresh.
        /// </summary>
        public override void UpdateCommands()
        {
            RunTestAssayCommand.OnCanExecuteChanged();
            base.UpdateCommands();
        }

        /// <summary>
        /// Writes running processes, the catalog and loaded modules into a new temp text file and
        /// returns its path. The path is returned even if writing failed part way.
        /// </summary>
        private string GetSystemInformation()
        {
            // Appending ".txt" to the generated temp name gives a separate path, which
            // WriteAllText creates.
            var file = Path.GetTempFileName() + ".txt";
            try
            {
                
                File.WriteAllText(file, "PROCESSES:\r\n");
                File.AppendAllText(file, ExceptionHelper.GetRunningProcesses());
                File.AppendAllText(file, "\r\n\r\nCATALOG:\r\n");
                File.AppendAllText(file, GetCatalog());
                File.AppendAllText(file, "\r\n\r\nMODULES:\r\n");
                File.AppendAllText(file, ExceptionHelper.GetModules());
            }
            catch (Exception e)
            {
                e.HandleException();
            }

            return file;
        }

        private string GetCatalog()
        {
            try
            {
                // Throws if the current application is not the App type; the catch then returns an
                // empty catalog.
                return (System.Windows.Application.Current as App).Booty.GetCatalog();
            }
            catch (Exception e)
            {
                e.HandleException();
                return "";
            }
        }

        public RelayCommand RunTestAssayCommand { get; private set; }

        /// <summary>
        /// The run command is enabled only when the user has run permission, the instrument is
        /// connected, nothing is running on it or here, and an operator name is given. An exception
        /// disables it.
        /// </summary>
        public bool CanRunTestAssay(object arg)
        {
            var ok = false;
            try
            {
                if (SecurityService == null || !SecurityService.CanDo(Permission.Run))
                {
                    return false;
                }
                if ((InstrumentController == null) || (!InstrumentController.IsConnectedToInstrument))
                {
                    return false;
                }

                // Both the instrument's and this dialog's running state are checked so a second
                // run cannot start while one is in progress.
                if (InstrumentController.IsProtocolRunning || this.IsRunning)
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(OperatorName))
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                ex.HandleException();
            }


            return ok;
        }

        /// <summary>
        /// Builds and saves the test assay, estimates its duration, sets initial progress, writes
        /// two audit entries and starts the assay on the instrument. Errors are shown to the user
        /// rather than rethrown.
        /// </summary>
        public void ExecuteRunTestAssay(object arg)
        {
            try
            {
                // Clears a cancel from a previous run so Done reports this run.
                if (_assayCancelled)
                {
                    _assayCancelled = false;
                }

                // The test assay of the connected instrument's type, as the proxy reports it.
                var service = InstrumentController.CurrentInstrument;
                Assay = service.GetTestAssay(OperatorName, Notes);
                var assayPath = Path.GetTempFileName() + ".asyd";
                FileManager.Save(Assay, assayPath);
                // The assay is saved to a temp path and closed before it is started; Done later
                // reopens that saved file through CheckAssay.
                FileManager.Close(Assay);


                var assay = Assay as XfeAssay;
                var duration = TimeSpan.FromSeconds(0);
                // Sums every instruction's estimate; e.g. one measurement period of 15 minutes
                // gives 900 seconds, and with the 30-second padding _TestDuration becomes 930.
                duration = assay.Protocol.Instructions.Aggregate(duration, (current, item) => current + GetTotalDuration(item));
                duration = duration.Add(TimeSpan.FromSeconds(30)); // padding for prepping and processing to complete
                _startTime = DateTime.Now;
                Step = 0;
                // This per-device value is what the bar shows until the first qualifying protocol
                // event replaces Duration with _TestDuration; device types not listed keep the
                // previous Duration.
                switch (service.Device)
                {
                    case InstrumentTypeID.Cyclone:
                    case InstrumentTypeID.CycloneBed:
                         Duration = 53; break;
                    case InstrumentTypeID.Hurricane:
                    case InstrumentTypeID.HurricaneBed:
                         Duration = 197; break;
                    case InstrumentTypeID.Tornado:
                    case InstrumentTypeID.TornadoBed:
                         Duration = 21; break;
                    case InstrumentTypeID.TornadoReplicator:
                         Duration = 21; break;
                    case InstrumentTypeID.X2:
                    case InstrumentTypeID.CycloneThru:
                         Duration = 197; break;
                    case InstrumentTypeID.TornadoCX:
                    case InstrumentTypeID.CycloneCX:
                         Duration = 53; break;
                }
                _TestDuration = duration.TotalSeconds;
                IsRunning = true;

                WaitCursor.Show();
                TraceHelper.WriteInfo("ExecuteRunAssay;");
                // One entry object is written twice, with the second write changing only Details,
                // so the log holds a serial line followed by an operator and notes line.
                var auditLogEntry = new AuditLogEntry();
                auditLogEntry.TimeStamp = System.DateTime.Now;
                auditLogEntry.LogType = AuditLogEntryType.StartAssay;
                auditLogEntry.ProcessItem = AuditLogEntry.AuditLogItem(AuditLogEntryType.StartAssay);
                auditLogEntry.Details = "Running Test Assay on Instrument Serial: " + InstrumentController.InstrumentSerial;
                AuditLogFileManager.AddAuditLogEntry(auditLogEntry);
                auditLogEntry.Details = "Run by: " + OperatorName + " Notes: " + Notes;
                AuditLogFileManager.AddAuditLogEntry(auditLogEntry);

                // Progress from here on arrives only through the aggregator events subscribed in
                // InitializeEvents.
                InstrumentController.StartAssay(Assay);

                UpdateCommands();
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// Estimates one instruction's run time; any other instruction type, or an exception,
        /// counts as zero.
        /// </summary>
        private static TimeSpan GetTotalDuration(IInstructionBase instruction)
        {
            var duration = new TimeSpan();
            try
            {
                if (instruction is CalibrationInstruction calibrationInstruction)
                {
                    // Counts time only when the calibration equilibrates afterwards; e.g. mix 3
                    // min, wait 2 min and 3 loops give 15 minutes, otherwise zero.
                    var runTime = calibrationInstruction.EqualibrateAfterCalibrate ?
                        TimeSpan.FromMinutes((calibrationInstruction.MixTime + calibrationInstruction.WaitTime).TotalMinutes * calibrationInstruction.LoopCount) : duration;
                    return runTime;
                }

                if (instruction is MeasurementPeriod measurementPeriodInstruction)
                {
                    // Measure, mix and wait are added per loop and multiplied by the loop count;
                    // e.g. 3 + 1 + 1 minutes over 4 loops gives 20 minutes.
                    var runTime = TimeSpan.FromMinutes(
                        (measurementPeriodInstruction.MeasureTime + measurementPeriodInstruction.MixTime + measurementPeriodInstruction.WaitTime).TotalMinutes *
                        measurementPeriodInstruction.LoopCount);
                    return runTime;
                }

                if (instruction is CustomCycleInstruction customCycleInstruction)
                {
                    // A custom cycle is the plain sum of its commands' durations.
                    var runTime = customCycleInstruction.InstrumentCommands.Aggregate(duration, (current, cmd) => current.Add(cmd.Duration));
                    return runTime;
                }
            }
            catch (Exception ex)
            {
                ex.HandleException();
            }

            return duration;
        }

        public RelayCommand CancelCommand { get; private set; }

        /// <summary>
        /// Cancel needs only the cancel permission, not a running assay, because the same command
        /// also closes an idle dialog.
        /// </summary>
        public bool CanCancel(object arg)
        {
            var can = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CancelProtocolRun))
                {
                    can = true;
                }
            }
            catch (Exception ex)
            {
                ex.HandleException();
            }
            return can;
        }

        /// <summary>
        /// While a run is in progress this asks for confirmation and cancels it on the instrument;
        /// otherwise it just closes the dialog.
        /// </summary>
        public void ExecuteCancel(object arg)
        {
            try
            {
                if (IsRunning)
                {
                    var response = DialogService.Question("Cancel Test", "Are you sure you want to cancel?", "Yes",
                        "No");
                    if (response)
                    {
                        // The flag makes the later Done call skip the report and only close the
                        // dialog.
                        _assayCancelled = true;
                        _progressTimer.Stop();
                        InstrumentController.CancelAssay();
                    }
                }
                else
                {
                    DialogService.CloseDialog<IRunTestAssayView>();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        #region Properties
        /// <summary>
        /// The maximum of the progress bar in seconds; setters here skip notification when the
        /// value is unchanged.
        /// </summary>
        public double Duration
        {
            get { return _duration; }
            set
            {
                if (_duration == value)
                {
                    return;
                }
                _duration = value;
                RaisePropertyChanged(() => Duration);
            }
        }
        /// <summary>
        /// Current progress position, compared with Duration by the timer and raised by calibration
        /// events.
        /// </summary>
        public double Step
        {
            get { return _step; }
            set
            {
                if (_step == value)
                {
                    return;
                }
                _step = value;
                RaisePropertyChanged(() => Step);
            }
        }

        /// <summary>
        /// True from the start of a run until Done; CanRunTestAssay and ExecuteCancel both depend
        /// on it.
        /// </summary>
        public bool IsRunning
        {
            get { return _isRunning; }
            set
            {
                if (_isRunning == value)
                {
                    return;
                }

                _isRunning = value;
                RaisePropertyChanged(() => IsRunning);
            }
        }
        public string CurrentStep
        {
            get { return _currentStep; }
            set
            {
                if (_currentStep == value)
                {
                    return;
                }
                _currentStep = value;
                RaisePropertyChanged(() => CurrentStep);
            }
        }

        public string OperatorName
        {
            get { return _operatorName; }
            set
            {
                if (_operatorName == value)
                {
                    return;
                }
                _operatorName = value;
                RaisePropertyChanged(() => OperatorName);
                // Run availability depends on a non-blank operator name, so each change
                // re-evaluates the commands.
                UpdateCommands();
            }
        }

        public string Notes
        {
            get { return _notes; }
            set
            {
                if (_notes == value)
                {
                    return;
                }
                _notes = value;
                RaisePropertyChanged(() => Notes);
            }
        }
        #endregion Properties
    }
}
