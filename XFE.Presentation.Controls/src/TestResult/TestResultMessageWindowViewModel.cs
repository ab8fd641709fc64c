/*
 * Backs a modal dialog shown at the end of a test run, and its Status decides what each of its
 * three response buttons does. The constructor sets up a single OK button with the OK icon, and
 * the public labels and visibility flags let the view be reshaped for each status. The response
 * handlers set Continue on the choices that proceed and close the dialog through
 * ExecuteCloseWidgetDialog. For some statuses a button first calls SaveResults. SaveResults writes
 * a diagnostic zip through SaveDiagnosticFiles with monitoring paused, then rewrites the title,
 * message, icons and buttons in place so the next positive press closes the dialog.
 */
using System;
using System.Linq.Expressions;
using System.IO;
using System.IO.Packaging;
using System.ComponentModel.Composition;
using System.Linq;
using Ionic.Zip;
using System.Windows;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Prism.Modularity;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Instrument.Controller;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Timers;
using Ionic.Zlib;




namespace MIRONO.Presentation.Controls.TestResult
{
    /// <summary>
    /// Widget view model for ITestResultWindow. Most public properties raise PropertyChanged
    /// through the base RaisePropertyChanged, but IsAssayDialog, NumberOfTestsToInclude, Name and
    /// the command properties do not.
    /// </summary>
    public class TestResultMessageWindowViewModel : WidgetViewModelBase<ITestResultWindow>
    {
        private bool _showOKIcon;
        private bool _showErrorIcon;
        private bool _showWarningIcon;
        private bool _showQuestionIcon;
        private bool _displayPorts;
        private bool _portA;
        private bool _portB;
        private bool _portC;
        private bool _portD;
        private bool _showMessage;
        private bool _showSecondMessage;
        private string _positiveButtonLabel;
        private string _positive2ButtonLabel;
        private string _negativeButtonLabel;
        private bool _isassaydialog = true;
        /// <summary>
        /// Status is set first, then the four commands and the default layout: one visible positive
        /// button labelled OK, the OK icon, the first message shown, ports hidden and Continue
        /// false. Continue only becomes true when a handler sets it.
        /// </summary>
        public TestResultMessageWindowViewModel(TestResultType status)
        {
            this.Status = status;
            this.PositiveResponseCommand = new RelayCommand(ExecutePositiveResponse, CanPositiveResponse);
            this.Positive2ResponseCommand = new RelayCommand(ExecutePositive2Response, CanPositive2Response);

            this.NegativeResponseCommand = new RelayCommand(ExecuteNegativeResponse, CanNegativeResponse);

            // CloseCommand's can-execute check is CanClose, so the command reports itself disabled
            // while _saving is true.
            this.CloseCommand = new RelayCommand(new Action<object>(ExecuteCloseCommand),
                                        new Func<object, bool>(CanClose));

            
            
            this.PositiveButtonLabel = "OK";
            this.Positive2ButtonLabel = "OK";
            this.NegativeButtonLabel = "Cancel";
            IsNegativeButtonVisible = false;
            IsPositiveButtonVisible = true;
            IsPositive2ButtonVisible = false;
            

            this.IsModal = true;
            this.ShowMessage = true;
            this.ShowSecondMessage = false;
            this.ShowOKIcon = true;
            this.ShowErrorIcon = false;
            this.ShowWarningIcon = false;
            this.ShowQuestionIcon = false;
            this.Continue = false;
            this.DisplayPorts = false;
            this.PortA = false;
            this.PortB = false;
            this.PortC = false;
            this.PortD = false;
            this.IsFirstUsageWindow = true;
        }

        /// <summary>
        /// These flag setters raise PropertyChanged on every assignment, even when the value is
        /// unchanged. The string, Status and button-visibility setters below skip equal values
        /// instead.
        /// </summary>
        public bool ShowOKIcon
        {
            get { return _showOKIcon; }
            set { _showOKIcon = value; this.RaisePropertyChanged(() => ShowOKIcon); }
        }
        public bool ShowErrorIcon
        {
            get { return _showErrorIcon; }
            set { _showErrorIcon = value; this.RaisePropertyChanged(() => ShowErrorIcon); }
        }
        public bool ShowWarningIcon
        {
            get { return _showWarningIcon; }
            set { _showWarningIcon = value; this.RaisePropertyChanged(() => ShowWarningIcon); }
        }
        public bool ShowQuestionIcon
        {
            get { return _showQuestionIcon; }
            set { _showQuestionIcon = value; this.RaisePropertyChanged(() => ShowQuestionIcon); }
        }
        public bool DisplayPorts
        {
            get { return _displayPorts; }
            set { _displayPorts = value; this.RaisePropertyChanged(() => DisplayPorts); }
        }
        public bool PortA
        {
            get { return _portA; }
            set { _portA = value; this.RaisePropertyChanged(() => PortA); }
        }
        public bool PortB
        {
            get { return _portB; }
            set { _portB = value; this.RaisePropertyChanged(() => PortB); }
        }
        public bool PortC
        {
            get { return _portC; }
            set { _portC = value; this.RaisePropertyChanged(() => PortC); }
        }
        public bool PortD
        {
            get { return _portD; }
            set { _portD = value; this.RaisePropertyChanged(() => PortD); }
        }
        public bool ShowMessage
        {
            get { return _showMessage; }
            set { _showMessage = value; this.RaisePropertyChanged(() => ShowMessage); }
        }

        public bool ShowSecondMessage
        {
            get { return _showSecondMessage; }
            set { _showSecondMessage = value; this.RaisePropertyChanged(() => ShowSecondMessage); }
        }


        private TestResultType _status;

        public TestResultType Status
        {
            get { return _status; }
            set
            {
                // The response handlers read Status when a button is pressed, so changing it after
                // construction changes what each button does.
                if (_status == value) return;
                _status = value;


                this.RaisePropertyChanged(() => Status);
            }
        }

        [Import]
        private IXfeDriveManager DriveManager { get; set; }

        private IAppAndInstrumentLocator _instrLocator;
        [Import]
        private IAppAndInstrumentLocator AppAndInstrumentLocator
        {
            // On first read with nothing injected, this falls back to the common service locator
            // and caches the result in _instrLocator; an assigned value replaces it.
            get { return _instrLocator ?? (_instrLocator = CommonServiceLocator.ServiceLocator.Current.GetInstance<IAppAndInstrumentLocator>()); }
            set { _instrLocator = value; }
        }

        private IXFEServiceProxy _serviceProxy;

        [Import]
        protected IXFEServiceProxy ServiceProxy
        {
            // Uses the same lazy fallback and caching as AppAndInstrumentLocator, held in
            // _serviceProxy.
            get { return _serviceProxy ?? (_serviceProxy = CommonServiceLocator.ServiceLocator.Current.GetInstance<IXFEServiceProxy>()); }
            set { _serviceProxy = value; }
        }

        public override string Name
        {
            get { return string.Empty; }
        }

        private string _title;
        public string Title
        {
            get { return _title; }
            set
            {
                if (_title != value)
                {
                    _title = value;
                    this.RaisePropertyChanged(() => Title);
                }
            }
        }

        private string _message;
        public string Message
        {
            get { return _message; }
            set
            {
                if (_message != value)
                {
                    _message = value;
                    this.RaisePropertyChanged(() => Message);
                }
            }
        }

        private string _icon;
        public string Icon
        {
            get { return _icon; }
            set
            {
                if (!Object.Equals(_icon, value))
                {
                    _icon = value;
                    this.RaisePropertyChanged(() => Icon);
                }
            }
        }

        private bool _continue;
        public bool Continue
        {
            get { return _continue; }
            set
            {
                // Starts false from the constructor. Handlers only ever set it to true, on the
                // choices that proceed, and none sets it back to false.
                if (!Object.Equals(_continue, value))
                {
                    _continue = value;
                    this.RaisePropertyChanged(() => Continue);
                }
            }
        }

        public string PositiveButtonLabel
        {
            get { return _positiveButtonLabel; }
            set
            {
                // PositiveButtonLabel is more than display text. ExecutePositiveResponse compares
                // it exactly and case-sensitively with "Save" and "Continue", and SaveResults sets
                // it to "Continue", so renaming these strings changes behaviour.
                if (_positiveButtonLabel == value) return;
                _positiveButtonLabel = value;
                this.RaisePropertyChanged(() => PositiveButtonLabel);
            }
        }

        public string Positive2ButtonLabel
        {
            get { return _positive2ButtonLabel; }
            set
            {
                if (_positive2ButtonLabel == value) return;
                _positive2ButtonLabel = value;
                this.RaisePropertyChanged(() => Positive2ButtonLabel);
            }
        }

        public string NegativeButtonLabel
        {
            get { return _negativeButtonLabel; }
            set
            {
                if (_negativeButtonLabel == value) return;
                _negativeButtonLabel = value;
                this.RaisePropertyChanged(() => NegativeButtonLabel);
            }
        }

        private bool _isNegativeButtonVisible;
        public bool IsNegativeButtonVisible
        {
            get { return _isNegativeButtonVisible; }
            set
            {
                if (_isNegativeButtonVisible == value) return;
                _isNegativeButtonVisible = value;
                this.RaisePropertyChanged(() => IsNegativeButtonVisible);
            }
        }

        private bool _isPositiveButtonVisible;
        public bool IsPositiveButtonVisible
        {
            get { return _isPositiveButtonVisible; }
            set
            {
                if (_isPositiveButtonVisible == value) return;
                _isPositiveButtonVisible = value;
                this.RaisePropertyChanged(() => IsPositiveButtonVisible);
            }
        }

        private bool _isPositive2ButtonVisible;
        public bool IsPositive2ButtonVisible
        {
            get { return _isPositive2ButtonVisible; }
            set
            {
                if (_isPositive2ButtonVisible == value) return;
                _isPositive2ButtonVisible = value;
                this.RaisePropertyChanged(() => IsPositive2ButtonVisible);
            }
        }

        private bool _isFirstUsageWindow;
        public bool IsFirstUsageWindow
        {
            get { return _isFirstUsageWindow; }
            set
            {
                if (_isFirstUsageWindow == value) return;
                _isFirstUsageWindow = value;
                this.RaisePropertyChanged(() => IsFirstUsageWindow);
            }
        }

        /// <summary>
        /// Starts true. The setter raises no change notification, so later changes are not pushed
        /// to bindings.
        /// </summary>
        public bool IsAssayDialog
        {
            get { return _isassaydialog; }
            set { _isassaydialog = value; }
        }

        private int _NumberOfTestsToInclude;
        /// <summary>
        /// Caps how many test files SaveDiagnosticFiles puts in the zip. With the default 0, or any
        /// negative value, Take adds none.
        /// </summary>
        public int NumberOfTestsToInclude
        {
            get { return _NumberOfTestsToInclude; }
            set { _NumberOfTestsToInclude = value; }
        }
        /// <summary>
        /// After the base refresh, re-queries CanExecute for the three response commands.
        /// </summary>
        protected override void UpdateCommands()
        {
            base.UpdateCommands();
            this.PositiveResponseCommand.OnCanExecuteChanged();
            this.Positive2ResponseCommand.OnCanExecuteChanged();
            this.NegativeResponseCommand.OnCanExecuteChanged();
        }


        public RelayCommand Positive2ResponseCommand { get; private set; }

        /// <summary>
        /// Returns true for any argument, and so do CanPositiveResponse and CanNegativeResponse.
        /// None of the three response buttons is ever disabled by its own command.
        /// </summary>
        public virtual bool CanPositive2Response(object arg)
        {
            bool retVal = false;

            try
            {
                retVal = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return retVal;
        }

        public virtual void ExecutePositive2Response(object arg)
        {
            try
            {
                bool close = false;
                // Only OpticsWarning and QCTestWarning act here: they set Continue and close. For
                // any other Status this button does nothing and the dialog stays open.
                switch (Status)
                {
                    case TestResultType.OpticsWarning:
                    case TestResultType.QCTestWarning:
                        {
                            Continue = true;
                            close = true;

                            break;
                        }
                }

                if (close)
                {
                    ExecuteCloseWidgetDialog(null);
                }

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand PositiveResponseCommand { get; private set; }

        public virtual bool CanPositiveResponse(object arg)
        {
            bool retVal = false;

            try
            {
                retVal = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return retVal;
        }

        public virtual void ExecutePositiveResponse(object arg)
        {
            try
            {
                bool close = false;
                // The pass statuses (NoFailures, QCTestPassed, Success) set Continue and close.
                // Cancelled, Error, UpdateFailed and the two abort statuses close without touching
                // Continue, so it keeps its earlier value. Any other status leaves the dialog
                // open.
                switch (Status)
                {
                    case TestResultType.NoFailures:
                    case TestResultType.QCTestPassed:
                    case TestResultType.Success:
                        {
                            Continue = true;
                            close = true;

                            break;
                        }
                    case TestResultType.OpticsWarning:
                    case TestResultType.QCTestWarning:
                        {
                            // For the warning statuses the label selects a two-step flow. With
                            // "Save", the press saves and sets Continue but keeps the dialog open.
                            // SaveResults then relabels the button "Continue", so the next press
                            // takes the second branch and closes. Any other label does nothing.
                            if (PositiveButtonLabel == "Save")
                            {
                                SaveResults(Status);

                                Continue = true;
                            }
                            else if (PositiveButtonLabel == "Continue")
                            {
                                close = true;
                            }
                            break;
                        }
                    case TestResultType.Cancelled:
                    {
                        close = true;
                        break;
                    }
                    case TestResultType.Error:
                    case TestResultType.UpdateFailed:
                        {
                            close = true;
                            break;
                        }
                    case TestResultType.AbortTestsFailed:
                    case TestResultType.AbortTestsCompleted:
                        {
                            close = true;
                            break;
                        }
                }

                // Closing happens once, after the switch, so each case only decides whether to
                // close.
                if (close)
                {
                    ExecuteCloseWidgetDialog(null);
                }

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand NegativeResponseCommand { get; private set; }

        public virtual bool CanNegativeResponse(object arg)
        {
            bool retVal = false;

            try
            {
                retVal = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return retVal;
        }

        public RelayCommand CloseCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Closes whatever the Status and leaves Continue unchanged.
        /// </summary>
        public virtual void ExecuteCloseCommand(object arg)
        {
            try
            {
              
                ExecuteCloseWidgetDialog(null);

            }

            catch (Exception ex)
            {
              
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// True while SaveResults or SaveDiagnosticFiles runs. CanClose returns its negation, which
        /// gates CloseCommand.
        /// </summary>
        bool _saving = false;
        private bool CanClose(object arg)
        {
            
            return !_saving;
        }
        public virtual void ExecuteNegativeResponse(object arg)
        {
            try
            {
                // NoFailures and QCTestPassed save without closing. SaveResults then hides this
                // button and relabels the positive one "Continue", whose handler closes for those
                // statuses with Continue true. Cancelled, Error, UpdateFailed and the abort
                // statuses set Continue true and close, unlike the positive button for the same
                // statuses. Success and the warning statuses do nothing here.
                switch (Status)
                {
                    case TestResultType.NoFailures:
                    case TestResultType.QCTestPassed:
                        {
                            SaveResults(Status);

                            break;
                        }

                    case TestResultType.Cancelled:
                        {
                            Continue = true;
                            ExecuteCloseWidgetDialog(null);

                            break;
                        }

                    case TestResultType.AbortTestsFailed:
                    case TestResultType.AbortTestsCompleted:
                        {
                            Continue = true;
                            ExecuteCloseWidgetDialog(null);
                            break;
                        }
                    case TestResultType.Error:
                        {
                            Continue = true;
                            ExecuteCloseWidgetDialog(null);
                            break;
                        }
                    case TestResultType.UpdateFailed:
                        {
                            Continue = true;
                            ExecuteCloseWidgetDialog(null);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Reassigned from the locator on each SaveDiagnosticFiles call, and read only there to get
        /// the serial number.
        /// </summary>
        private IInstrumentController _controller;

        /// <summary>
        /// Shows the outcome in the same dialog rather than opening another. Success gives the OK
        /// icon and a done title, and failure gives the warning icon and a failed title. Status
        /// selects the message, and statuses outside the switch keep the earlier Message.
        /// </summary>
        private void SaveResults(TestResultType Type)
        {
            // Set before the zip work so CanClose reports false in the meantime.
            // SaveDiagnosticFiles also sets and clears it itself.
            _saving = true;

            
            // Takes the success branch only when SaveDiagnosticFiles returns true, which happens
            // only if zip.Save completed without an exception.
            if (SaveDiagnosticFiles(true) == true)
            {
                Title = "Save Results Done";
                ShowOKIcon = true;
                ShowErrorIcon = false;
                ShowWarningIcon = false;
                switch (Status)
                {
                        case TestResultType.OpticsWarning:
                        case TestResultType.QCTestWarning:
                        {
                            Message = "Results Saved. Please send the report to Contoso Technical Support.";
                            break;
                        }
                        case TestResultType.QCTestPassed:
                        {
                            Message = "Results Saved. Continue to the Home Screen.";
                            break;
                        }
                        case TestResultType.NoFailures:
                        {
                            Message = "Results Saved. See the Help tab to Send System Files.";
                            break;
                        }
                        default:
                        {
                            
                            break;
                        }
                }
            }
            else
            {
                Title = "Failed to save Results";
                ShowOKIcon = false;
                ShowErrorIcon = false;
                ShowWarningIcon = true;
                // The failure branch covers the same status cases as the success branch. Only the
                // text differs, telling the user the results were not saved.
                switch (Status)
                {
                        case TestResultType.OpticsWarning:
                        case TestResultType.QCTestWarning:
                        {
                            Message = "Results were not Saved.";
                            break;
                        }
                        case TestResultType.QCTestPassed:
                        {
                            Message = "Results were not Saved. Continue to the Home Screen.";
                            break;
                        }
                        case TestResultType.NoFailures:
                        {
                            Message = "Results were not Saved. Continue to the Consumables Check.";
                            break;
                        }
                        default:
                        {
                        
                            
                            break;
                        }
                }
            } 

            // Whatever the outcome, only the positive button stays, labelled "Continue", and the
            // second message area replaces the first. This relabel is what lets
            // ExecutePositiveResponse close a warning dialog on the next press.
            IsPositive2ButtonVisible = false;
            IsNegativeButtonVisible = false;
            PositiveButtonLabel = "Continue";

            ShowMessage = false;
            ShowSecondMessage = true;
                
            _saving = false;
        }

        /// <summary>
        /// This writes a zip of recent test files plus the top-level files in the _sh folder to the
        /// parent of the application data folder. Monitoring is paused while it runs, and it
        /// returns true unless an exception occurred. The saveToUsb argument is not read.
        /// </summary>
        private bool SaveDiagnosticFiles(bool saveToUsb)
        {
            bool Success = false;
            _saving = true;
            try
            {
                // In simulation mode, "Sim" is appended to the controller name unless the name
                // already contains "Sim" (case-sensitive). For example, "ABC" becomes "ABCSim",
                // while "ABCSim" is kept as it is.
                string simulationMode = XfeSettings.ControllerName;
                if ((XfeSettings.IsSimulationMode == true) && (!simulationMode.Contains("Sim")))
                {
                    //Only use Sim instrument for simulation mode
                    simulationMode = simulationMode + "Sim";
                }

                _controller = AppAndInstrumentLocator.GetController(simulationMode);
                // "N/A" stays in the zip name when the locator returns no controller.
                string SerialNumber = "N/A";
                if (_controller != null)
                {
                    SerialNumber = _controller.InstrumentSerialNumber;
                }

                try
                {
                    // A failure to pause is ignored so the zip is still written. The matching
                    // resume runs after the outer catch.
                    ServiceProxy.PauseMonitoring = true;
                }
                catch (Exception e)
                {
                    String error = e.Message;
                }
                {

                    using (ZipFile zip = new ZipFile())
                    {
                        // Captured once so every file-name variant uses the same local timestamp.
                        DateTime now = DateTime.Now;

                        // For an application data folder C:\A\B\C, baseDir is C:\A\B, where the
                        // zip is saved. _shPath is C:\A\_sh\, the folder whose files are
                        // collected.
                        string baseDir = new DirectoryInfo(XfeSettings.ApplicationDataFolder).Parent.FullName;
                        string _shPath = new DirectoryInfo(XfeSettings.ApplicationDataFolder).Parent.Parent.FullName + "\\_sh\\";

                        //Add Test Files
                        
                        string diagnosticFolder = System.IO.Path.Combine(_shPath, "Tests");
                        // A missing Tests folder is skipped, leaving only the top-level _sh files.
                        // If _sh is missing too, the zip has no entries.
                        if (System.IO.Directory.Exists(diagnosticFolder) == true)
                        {
                        
                            // Only top-level files in _sh\Tests that end in .xlsx or .jpg, in any
                            // letter case, qualify. They are sorted newest first by last write
                            // time, and the first NumberOfTestsToInclude are taken.
                            foreach (var file in System.IO.Directory.GetFiles(diagnosticFolder, "*.*")
                                                .Where(file => file.ToLower().EndsWith(".xlsx") || file.ToLower().EndsWith(".jpg"))
                                                .OrderByDescending(x => System.IO.File.GetLastWriteTimeUtc(x)).Take(NumberOfTestsToInclude))
                            {
                                zip.AddItem(file, @"Tests");
                            }
                        }
                        
                        //  Add the files copied from the log folder
                        if (System.IO.Directory.Exists(_shPath) == true)
                        {
                            // Adds each top-level file of _sh at the zip root, because of the
                            // empty folder argument. Subfolders, including Tests, are not walked,
                            // so test files enter only through the filtered loop above.
                            foreach (var file in System.IO.Directory.GetFiles(_shPath, "*.*", System.IO.SearchOption.TopDirectoryOnly))
                            {
                                zip.AddItem(file, "");
                            }
                        }

                        // The name is a prefix, then the local time as
                        // year_month_day_hour_minute_second_, then the serial number and .zip. The
                        // Diagnostic Report prefix is kept for statuses not covered by the switch
                        // below.
                        string fileName = "Diagnostic Report_" + now.ToString("yyyy_MM_dd_HH_mm_ss_") + SerialNumber + ".zip";

                        // NoFailures and OpticsWarning use the System Tests prefix; QCTestPassed
                        // and QCTestWarning use the Consumables Tests prefix.
                        switch (Status)
                        {
                            case TestResultType.NoFailures:
                            case TestResultType.OpticsWarning:
                                {
                                    fileName = "System Tests Report_" + now.ToString("yyyy_MM_dd_HH_mm_ss_") + SerialNumber + ".zip";

                                    break;
                                }


                                    case TestResultType.QCTestPassed:
                                    case TestResultType.QCTestWarning:
                                    {
                                        fileName = "Consumables Tests Report_" + now.ToString("yyyy_MM_dd_HH_mm_ss_") + SerialNumber + ".zip";
                                        
                                        break;
                                    }
                        }


                        
                        // Success is set once the zip has been written to baseDir under this
                        // name. The zip is disposed when the using block ends.
                        zip.Save(System.IO.Path.Combine(baseDir, fileName));
                        Success = true;
                        
                        
                    }

                }


            }

            catch (Exception ex)
            {
                // Any exception from the controller lookup, path building or zip writing lands
                // here. Success stays false, so SaveResults shows the failure text.
                ExceptionHelper.HandleException(ex);
            }

            try
            {
                // Runs after the catch above, so monitoring is also resumed after a handled
                // failure. A failure to resume is ignored.
                ServiceProxy.PauseMonitoring = false;
            }
            catch(Exception exc)
            {
                var msg = exc.Message;
            }

            _saving = false;

            return Success;

        }

    }
}
