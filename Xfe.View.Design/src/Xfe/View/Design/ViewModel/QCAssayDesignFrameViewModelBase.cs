/*
 * Drives the QC assay design tab. Like the regular design frame it holds DesignParts resolved from
 * the service locator, but SetAssay always adds step 1, step 2 and a summary, and hands each the
 * current ViewHeader. Ribbon clicks and step navigation only move SelectedTab. Both save checks
 * return false and closing never prompts, so a close request for the Analyze tab named after the
 * assay closes the view and detaches the assay. The constructor's subscriptions ask Prism for
 * strong references, which is why Dispose unsubscribes them.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.IO;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using Xfe.View.Base.ViewModel;
using Xfe.View.Design.ViewModel.QCAssay;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Design.ViewModel
{
    /// <summary>
    /// NonShared creation gives each QC tab its own instance, parts and subscriptions.
    /// </summary>
    [Export(typeof(IQCAssayDesignFrameViewModel))]
    [Export(typeof(IFrameViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class QCAssayDesignFrameViewModelBase : FrameViewModelBase, IQCAssayDesignFrameViewModel, IPartImportsSatisfiedNotification
    {
        public QCAssayDesignFrameViewModelBase()
        {
            DesignParts = new ObservableCollection<IAssayDesignPart>();

            Icon = "Template_User_Icon";

            // In each Subscribe call below, this true value fills Prism's
            // keepSubscriberReferenceAlive parameter. The aggregator therefore holds this frame
            // until Dispose unsubscribes the three handlers.
            var allAssayDetailmatch = true;

            EventAggregator.GetEvent<DesignTabButtonClickEvent>().Subscribe(OnDesignTabButtonClicked, allAssayDetailmatch);
            EventAggregator.GetEvent<AssayCloseEvent>().Subscribe(OnCloseAssayRequest, allAssayDetailmatch);

            // when assay execution is completed no matter by whom, clean out the assay from design
            EventAggregator.GetEvent<AssayExecutionCompletedEvent>().Subscribe(OnAssayExecutionCompleted, ThreadOption.UIThread, allAssayDetailmatch);
        }

        /// <summary>
        /// Unlike the design frame, the header is not compared. A click therefore moves the tab of
        /// every QC frame that has an assay attached.
        /// </summary>
        private void OnDesignTabButtonClicked(DesignTabButtonClick obj)
        {
            var header = obj.Header;
            var click = obj.ClickEventType;

            if (Assay == null) return;

            // Tab indices follow the order in which SetAssay adds the parts: step 1, step 2, then
            // summary. The ribbon's step buttons and the steps' Next and Back land on the same
            // tabs. Other click types leave the selection unchanged.
            switch (click)
            {
                case DesignTabButtonEventType.Step1Tab:
                case DesignTabButtonEventType.Step1Nav:
                case DesignTabButtonEventType.QCAssayStep2PreviousCommand:
                    SelectedTab = 0;
                    break;

                case DesignTabButtonEventType.Step2Tab:
                case DesignTabButtonEventType.Step2Nav:
                case DesignTabButtonEventType.QCAssayStep1NextCommand:
                case DesignTabButtonEventType.Back:
                    SelectedTab = 1;
                    break;

                case DesignTabButtonEventType.Step3Tab:
                case DesignTabButtonEventType.Step3Nav:
                case DesignTabButtonEventType.QCAssayStep2NextCommand:
                    SelectedTab = 2;
                    break;
            }
        }

        /// <summary>
        /// Only a close request for the Analyze tab named "&lt;assay name&gt;.asyt" closes the
        /// view and detaches the assay; a close request for another tab leaves both in place.
        /// </summary>
        private void OnCloseAssayRequest(AssayCloseArgs args)
        {
            // if current assay is null, don't respond on close event
            if (Assay == null) return;

            // string.Format builds the same text as concatenation, so assay Run1 matches only the
            // header Run1.asyt. This frame's ExecuteCloseTabView never saves, so there is no
            // failure flag to check and the assay is detached after every matching request.
            if (args.TabType == RibbonTabType.Analyze &&
            args.TabHeader == string.Format("{0}.asyt", Assay.Name))
            {
                // close the tab
                ExecuteCloseTabView(args);

                // unassigne design view from assay if tab close event is
                // successful or user selects 'no' when prompted about
                // changes in the assay
                Assay = null;
            }
        }

        /// <summary>
        /// The name comparison is ordinal and case-sensitive, and the handler runs on the UI
        /// thread.
        /// </summary>
        private void OnAssayExecutionCompleted(string assayName)
        {
            // since it is possible that other view has set the assay instance for execution
            // we need to check for null
            if (Assay == null) return;

            // reset the design view when the assay with which it is associated
            // get executed
            if (string.Equals(Assay.Name, assayName))
                Assay = null;
        }

        /// <summary>
        /// Adds the three parts in tab order and copies ViewHeader into each as a string at that
        /// moment. A later header refresh raises ViewHeader on this frame but does not change the
        /// copies the parts hold.
        /// </summary>
        protected override void SetAssay(IXfeAssay assay)
        {
            base.SetAssay(assay);

            Icon = "User_Template";

            var step1 = (QCAssayStep1ViewModel)AddDesignPart<QCAssayStep1ViewModel>();
            if (step1 != null)
                step1.ViewHeader = ViewHeader;


            var step2 = (QCAssayStep2ViewModel)AddDesignPart<QCAssayStep2ViewModel>();
            if (step2 != null)
                step2.ViewHeader = ViewHeader;

            var summary = (QCAssayDesignSummaryViewModel)AddDesignPart<QCAssayDesignSummaryViewModel>();
            if (summary != null)
                summary.ViewHeader = ViewHeader;

            // Made on every SetAssay call with Prism's default weak references, unlike the
            // constructor's subscriptions.
            EventAggregator.GetEvent<AssayNameChangeEvent>().Subscribe(OnAssayNameChanged);
            EventAggregator.GetEvent<AssaySaveAsCopyCompletedEvent>().Subscribe(OnAssaySaveAsCopyCompleted, ThreadOption.UIThread);


        }

        protected void UnsubscribeEvents()
        {
        }

        #region Parts

        public ObservableCollection<IAssayDesignPart> DesignParts { get; private set; }

        /// <summary>
        /// Works like the design frame's version but returns the resolved part. The caller can then
        /// set its header before the queued BeginInvoke adds it to DesignParts.
        /// </summary>
        protected IAssayDesignPart AddDesignPart<T>()
        where T : IAssayDesignPart
        {
            var designPart = ServiceLocator.Current.GetInstance<T>();
            designPart.Initialize(Assay);

            BeginInvoke(() => DesignParts.Add(designPart));

            return designPart;
        }

        /// <summary>
        /// Re-initializes the existing parts with the new assay instead of creating new ones.
        /// </summary>
        protected override void ReInitialize(IXfeAssay assay)
        {
            foreach (var part in DesignParts) part.Initialize(assay);
        }

        #region Overrides of ViewModelBase

        /// <summary>
        /// Each part gets its own try block, so one failing part does not stop the others from
        /// hearing of the change.
        /// </summary>
        public override void SelectionChanged()
        {
            foreach (var part in DesignParts)
            {
                try
                {
                    part.SelectionChanged();
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }
            }
        }

        /// <summary>
        /// Both save checks return false for any argument, which matches ExecuteCloseTabView
        /// closing without a save prompt.
        /// </summary>
        public override bool CanSaveAssay(object arg)
        {
            return false;
        }

        public override bool CanSaveAssayAsTemplate(object arg)
        {
            return false;
        }

        #endregion Overrides of ViewModelBase
        #endregion Parts

        #region Header
        /// <summary>
        /// Same rule as the design frame: "New Assay" for no assay or a new one, else the file name
        /// without extension, falling back to Name if Path throws.
        /// </summary>
        public string ViewHeader
        {
            get
            {
                if (Assay == null || Assay.IsNew())
                    return "New Assay";

                try
                {
                    return Path.GetFileNameWithoutExtension(Assay.FileName);
                }
                catch (Exception)
                {
                    return Assay.Name;
                }
            }
        }
        #endregion Header
        #region Presentation
        #region Overrides of FrameViewModelBase

        protected override FrameViewType TypeOfFrame
        {
            get { return FrameViewType.design; }
        }

        /// <summary>
        /// Refreshes the title and icon only when the event names this frame's current file.
        /// </summary>
        private void OnAssaySaveAsCopyCompleted(string assayFileName)
        {
            if (Assay != null && assayFileName == Assay.FileName)
                {
                    //  notify design screen title update
                    RaisePropertyChanged(()=>ViewHeader);

                //  FrameView Base tab icon image based on assay or assay template
                RaisePropertyChanged(() => Icon);
            }
               
            
            
        }
        protected override void Close(bool blind)
        {
            CloseView(FrameViewType.design, blind, false);
        }

        /// <summary>
        /// Only the constructor's strong subscriptions are removed here; the ones made in SetAssay
        /// are not.
        /// </summary>
        public override void Dispose()
        {
            foreach (IAssayDesignPart part in DesignParts)
                part.Dispose();

            EventAggregator.GetEvent<DesignTabButtonClickEvent>().Unsubscribe(OnDesignTabButtonClicked);
            EventAggregator.GetEvent<AssayCloseEvent>().Unsubscribe(OnCloseAssayRequest);
            EventAggregator.GetEvent<AssayExecutionCompletedEvent>().Unsubscribe(OnAssayExecutionCompleted);

            base.Dispose();
        }

        #region Overrides of FrameViewModelBase

        /// <summary>
        /// Closes at once without asking about changes. If CloseView throws, the exception is
        /// shown, and OnCloseAssayRequest still clears the assay afterwards.
        /// </summary>
        public override void ExecuteCloseTabView(object arg)
        {
            try
            {
                CloseView(FrameViewType.design, true, false);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        #endregion Overrides of FrameViewModelBase

        #endregion Overrides of FrameViewModelBase

        #endregion Presentation

        #region Implementation of IPartImportsSatisfiedNotification
        /// <summary>
        /// If reading XfeSettings throws, the error goes to ExceptionHelper and IsRunningOnDevice
        /// stays at its previous value.
        /// </summary>
        public void OnImportsSatisfied()
        {
            try
            {
                IsRunningOnDevice = XfeSettings.IsRunningOnDevice;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region Implementation of IHaveAssayId

        public string AssayId { get; private set; }

        #endregion

        #region IsRunningOnDevice

        private bool _isRunningOnDevice;

        /// <summary>
        /// Bindings are notified only when the value actually changes.
        /// </summary>
        public bool IsRunningOnDevice
        {
            get { return _isRunningOnDevice; }
            set
            {
                if (_isRunningOnDevice == value) return;
                _isRunningOnDevice = value;
                RaisePropertyChanged(() => IsRunningOnDevice);
            }
        }

        #endregion
    }
}
