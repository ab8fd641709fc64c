/*
 * Drives a yes/no prompt about updating report generators: each answer writes an audit-trail entry
 * when an audit provider is available, passes UpdateCandidates to the matching callback, and then
 * raises ClosingRequest so the owner can close the view. The yes path runs its callback on a
 * background task while IsUpdateInProgress and WaitMessage drive a busy display, and requests
 * closing only after that task and its continuation finish. Candidates and callbacks must be set
 * before a command runs; a missing callback is simply skipped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Base.ViewModel.Notification
{
    /// <summary>
    /// NonShared makes MEF create a new instance for each import, so callbacks and candidates set
    /// on one prompt are not seen by another.
    /// </summary>
    [Export(typeof(ReportGeneratorUpdateViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ReportGeneratorUpdateViewModel : ViewModelBase
    {
        public IList<ReportGeneratorContentPackage> UpdateCandidates { get; set; }
        /// <summary>
        /// Invoked with UpdateCandidates on a thread-pool thread by DoYes; an exception it throws
        /// is shown as a warning instead of propagating.
        /// </summary>
        public ClientAttentionToServiceRequestedEventArgs.StatefulCallback YesCallback;
        public RelayCommand YesCommand { get; set; }
        public ClientAttentionToServiceRequestedEventArgs.StatefulCallback NoCallback;
        public RelayCommand NoCommand { get; set; }

        private bool _isUpdateInProgress;

        public bool IsUpdateInProgress
        {
            get { return _isUpdateInProgress; }
            set
            {
                if (_isUpdateInProgress != value)
                {
                    _isUpdateInProgress = value;
                    RaisePropertyChanged(() => IsUpdateInProgress);
                }
            }
        }

        private string _waitMessage;

        public string WaitMessage
        {
            get { return _waitMessage; }
            set
            {
                if (_waitMessage != value)
                {
                    _waitMessage = value;
                    RaisePropertyChanged(() => WaitMessage);
                }
            }
        }
        private string _messagetext;
        public string MessageText
        {
            get { return _messagetext; }
            set
            {
                if (_messagetext != value)
                {
                    // Replaces the literal backslash-r-backslash-n text, not real control
                    // characters, with "&amp;#10;"; a null value stays null.
                    _messagetext = value?.Replace("\\r\\n", "&amp;#10;");
                    RaisePropertyChanged(() => MessageText);
                }
            }
        }
        public ReportGeneratorUpdateViewModel()
        {
            YesCommand = new RelayCommand(DoYes, CanYes);
            NoCommand = new RelayCommand(DoNo);
        }

        private void DoNo(object obj)
        {
            ComplianceService.Get<IProvideAuditTrail>()?
                .AddAuditTrailEntry("User has declined to update report generators", "");
            NoCallback?.Invoke(UpdateCandidates);
            OnClosingRequest();
        }

        private bool CanYes(object arg)
        {
            // The Yes command is always enabled, even while an update is running.
            return true;
        }

        private async void DoYes(object obj)
        {
            IsUpdateInProgress = true;
            ComplianceService.Get<IProvideAuditTrail>()?
                .AddAuditTrailEntry("User has elected to update report generators", "");

            WaitMessage = $"Importing report generators...";

            // Awaiting the ContinueWith task means the closing request below runs only after both
            // the callback and the flag reset have completed.
            await Task.Run(() =>
            {
                try
                {
                    YesCallback?.Invoke(UpdateCandidates);
                }
                catch (Exception ex)
                {
                    DialogService.ShowWarning("Import Report Generator Error", ex.Message, "Ok");
                }
            }).ContinueWith(task =>
            {
                IsUpdateInProgress = false;
            });

            OnClosingRequest();
        }

        public event EventHandler ClosingRequest;

        protected void OnClosingRequest()
        {
            ClosingRequest?.Invoke(this, EventArgs.Empty);
        }
    }
}
