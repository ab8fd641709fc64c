/*
 * Shared root of the diagnostic area. It collects every exported IXfeDiagnosticPart, keeps the
 * visible ones in Options in ID order, and makes the first one not headed "QC" the CurrentOption.
 * It reacts to the QC-enable and password events, and disables the other parts while tests run. It
 * passes abort confirmations to the current part and clears run flags after results are shown.
 * Positions 2 and 3 of Options are cast to SystemDiagnosticViewModel and
 * ConsumableDiagnosticViewModel, so the ID sort decides which parts sit there.
 */
using System;
using System.Windows;
using Microsoft.Practices.Prism.Events;
using Telerik.Windows.Controls;
using MIRONO.Infrastructure;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Helpers;
using System.Windows.Threading;
using MIRONO.Presentation.Controls;
using CommonServiceLocator;

namespace MIRONO.Modules.Preferences.ViewModel
{
    /// <summary>
    /// Shared means the container hands out one instance of this view model.
    /// </summary>
    [Export(typeof(DiagnosticRootViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [ExportOrderMap("4")]
    public class DiagnosticRootViewModel : MainDiagnosticViewModelBase
    {
        // these are the Diagnostic options that are exported.
        private EnterPasswordViewModel _passwordViewModel;
        IEnumerable<Lazy<IXfeDiagnosticPart, IExportOrderMap>> optionsParts;

        /// <summary>
        /// Reading option.Value creates every part, hidden ones included, because IsHidden is read
        /// from the instance. Options is cleared first, so each assignment rebuilds the list. If
        /// every visible part is headed "QC", CurrentOption keeps its previous value.
        /// </summary>
        [ImportMany]
        public IEnumerable<Lazy<IXfeDiagnosticPart, IExportOrderMap>> LazyOptionsParts
        {
            set
            {
                optionsParts = value;
                var parts = optionsParts.OrderBy((Lazy<IXfeDiagnosticPart, IExportOrderMap> s) => s.Metadata.ID);

                bool firstSet = false;

                options.Clear();
                foreach (Lazy<IXfeDiagnosticPart, IExportOrderMap> option in parts)
                {
                    if (!option.Value.IsHidden)
                    {
                        options.Add(option.Value);
                        if (!firstSet && option.Value.Header != "QC" && option.Value.Header2 != "QC") 
                        {
                            CurrentOption = option.Value;
                            firstSet = true;
                        }
                    }
                }
            }
        }

        private IXfeDiagnosticPart _currentOption;

        public IXfeDiagnosticPart CurrentOption
        {
            get { return _currentOption; }
            set
            {
                _currentOption = value;
                RaisePropertyChanged(() => CurrentOption);
            }
        }

        public ObservableCollection<IXfeDiagnosticPart> Options
        {
            get { return options; }
            set { options = value; }
        }
        private ObservableCollection<IXfeDiagnosticPart> options = new ObservableCollection<IXfeDiagnosticPart>();

        /// <summary>
        /// IsConnected starts true only when not running on the device.
        /// </summary>
        public DiagnosticRootViewModel()
        {
            Name = "Diagnostic";
            IsConnected = false;

            if (!XfeSettings.IsRunningOnDevice)
                IsConnected = true;

            _passwordViewModel = new EnterPasswordViewModel();
            EventAggregator.GetEvent<EnableQCEvent>().Subscribe(OnEnableQC);
            EventAggregator.GetEvent<AskQCPasswordEvent>().Subscribe(OnAskQCPassword);
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        public override bool IsDirty
        {
            get
            {
                // True when any part that is a ViewModelBase is dirty; parts of other types are
                // ignored, and an empty list gives false.
                return options.Any((IXfeDiagnosticPart part) =>
                {
                    ViewModelBase vModel = part as ViewModelBase;
                    return vModel != null && vModel.IsDirty;
                });
            }
        }

        private void OnEnableQC(int eventArgs)
        {
            // Only the value 1 acts, switching QCEnabled on for the QC parts; this handler never
            // switches it off.
            if (eventArgs == 1)
            {
                foreach (IXfeDiagnosticPart part in Options)
                {
                    if (part.Header == "QC" || part.Header2 == "QC")
                        part.QCEnabled = true;
                }
            }
        }

        private void OnAskQCPassword(int eventArgs)
        {
            DialogService.LaunchDialog<IEnterPasswordView>(_passwordViewModel, null);
        }

        public bool IsHidden
        {
            get { return !XfeSettings.IsRunningOnDevice; }
        }

        /// <summary>
        /// Returns false while disconnected; when connected, it returns false only while automation
        /// is running.
        /// </summary>
        public override bool Enabled
        {
            get {
                if (IsConnected == false)
                    return false;
                else
                    return !AutomationService.IsRunning;
            }
            
        }

        public override void OnTestStatusChange(TestStatusChange testStatusChange)
        {
            base.OnTestStatusChange(testStatusChange);

            if (testStatusChange.Status == TestStatusChangeEventType.TerminateAllTest)
            {
                // TestOwner is set only when the part at position 2 or 3 is running tests at
                // termination.
                if (Options[2].AreTestsRunning || Options[3].AreTestsRunning)
                    TestOwner = true;
            }
            // While all tests terminate, every part except the current one is disabled;
            // EndAllTests re-enables them.
            if (testStatusChange.Status == TestStatusChangeEventType.TerminateAllTest)
            {
                foreach (IXfeDiagnosticPart part in Options)
                {
                    if (part != CurrentOption)
                        part.Enabled = false;
                }
            }
            else if (testStatusChange.Status == TestStatusChangeEventType.EndAllTests)
            {
                foreach (IXfeDiagnosticPart part in Options)
                {
                    if (part != CurrentOption)
                        part.Enabled = true;
                }
            }
        }

        public override void EndAbortTests(ClientAttentionRequest Type, bool Continue)
        {
            // Each confirmation acts only when Continue is true, and only the CurrentOption part
            // receives the call.
            if (Type == ClientAttentionRequest.PromptUserForPermissionToAbortAllTests)
            {
                if (Continue)
                {
                    foreach (IXfeDiagnosticPart part in Options)
                    {
                        if (part == CurrentOption)
                            part.AbortAllTests();
                    }
                }
            }
            else if (Type == ClientAttentionRequest.PromptUserForPermissionToCompleteAbortCurrentTest)
            {
                if (Continue)
                {
                    foreach (IXfeDiagnosticPart part in Options)
                    {
                        if (part == CurrentOption)
                            part.CompleteAbortCurrentTest();
                    }
                }
            }
        }

        public override void EndDisplayTestResult(TestResultType Type, bool Continue)
        {
            base.EndDisplayTestResult(Type, Continue);

            ((Options[2] as SystemDiagnosticViewModel)).MeasurementSystemTests.RefreshStatus();
            ((Options[2] as SystemDiagnosticViewModel)).OverallSystemTests.RefreshStatus();
            ((Options[2] as SystemDiagnosticViewModel)).ThermalTests.RefreshStatus();

            ((Options[2] as SystemDiagnosticViewModel)).MeasurementSystemTests.HasRun = false;
            ((Options[2] as SystemDiagnosticViewModel)).OverallSystemTests.HasRun = false;
            ((Options[2] as SystemDiagnosticViewModel)).ThermalTests.HasRun = false;

            ((Options[3] as ConsumableDiagnosticViewModel)).ConsumableTest.HasRun = false;
        }

        public void CheckPassword()
        {
            // Opens the same password dialog as OnAskQCPassword, reusing the one password view
            // model built in the constructor.
            DialogService.LaunchDialog<IEnterPasswordView>(_passwordViewModel, null);
        }
    }
}
