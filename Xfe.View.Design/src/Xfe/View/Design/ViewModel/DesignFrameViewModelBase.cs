/*
 * Drives the design tab for a single assay. The constructor subscribes to ribbon clicks, close
 * requests and execution-completed events, and each handler acts only while an assay is attached.
 * Clicks and closes also act only when the tab header is the assay name plus ".asyt". SetAssay
 * fills DesignParts from the service locator, and selection changes, re-initialization and
 * disposal fan out to those parts. Saving either writes the assay in place or goes through the
 * SaveTemplateViewModel dialog. The _saveFailed flag set by the save path is what the close path
 * reads to decide whether to detach the assay.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Windows;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using Xfe.View.Base.ViewModel;
using Xfe.View.Base.ViewModel.Protocol;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate;
using Xfe.View.Design.ViewModel.AssayDesign.Summary;
namespace Xfe.View.Design.ViewModel
{
    /// <summary>
    /// NonShared creation gives every import its own instance, so each open design tab has its own
    /// parts, failure flag and event subscriptions.
    /// </summary>
    [Export(typeof(IDesignFrameViewModel))]
    [Export(typeof(IFrameViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class DesignFrameViewModelBase : FrameViewModelBase, IDesignFrameViewModel, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// These three subscriptions use Prism's default weak subscriber references. The QC frame
        /// instead asks for strong ones and unsubscribes them in Dispose.
        /// </summary>
        public DesignFrameViewModelBase()
        {

            DesignParts = new ObservableCollection<IAssayDesignPart>();

            Icon = "Template_User_Icon";

            // run requests comming from ribbon button clicks
            EventAggregator.GetEvent<DesignTabButtonClickEvent>().Subscribe(OnDesignTabButtonClicked);

            // when having an assay for design, subscribe for assay close command
            EventAggregator.GetEvent<AssayCloseEvent>().Subscribe(OnCloseAssayRequest);

            // when assay execution is completed no matter by whom, clean out the assay from design
            EventAggregator.GetEvent<AssayExecutionCompletedEvent>().Subscribe(OnAssayExecutionCompleted, ThreadOption.UIThread);
        }

        /// <summary>
        /// Maps a ribbon click to a tab index or a save command. Clicks meant for other tabs are
        /// ignored by comparing the header with the assay name plus ".asyt": with an assay named
        /// Run1, only the header Run1.asyt acts. Click types not listed do nothing.
        /// </summary>
        private void OnDesignTabButtonClicked(DesignTabButtonClick obj)
        {
            var header = obj.Header;
            var click = obj.ClickEventType;

            if (Assay == null) return;

            if (header == (Assay.Name + ".asyt"))
            {
                switch (click)
                {
                    case DesignTabButtonEventType.ProtocolTab:
                        SelectedTab = 0;
                        break;

                    case DesignTabButtonEventType.GroupsConditionsTab:
                        SelectedTab = 1;
                        break;

                    case DesignTabButtonEventType.PlatemapTab:
                        SelectedTab = 2;
                        break;

                    case DesignTabButtonEventType.Summary:
                        SelectedTab = 3;
                        break;
                               
                    case DesignTabButtonEventType.Save:
                        // The command's CanExecute is checked first, so a click while saving is
                        // disabled does nothing.
                        if (SaveAssayCommand.CanExecute(Assay))
                            SaveAssayCommand.Execute(Assay);
                        break;

                    case DesignTabButtonEventType.SaveAs:
                        if (SaveAssayAsTemplateCommand.CanExecute(Assay))
                            SaveAssayAsTemplateCommand.Execute(Assay);
                        break;

                }
            }
        }

        /// <summary>
        /// ExecuteCloseTabView resets _saveFailed before prompting, so the flag read below reflects
        /// only this close attempt and not an earlier save.
        /// </summary>
        private void OnCloseAssayRequest(AssayCloseArgs args)
        {
            // if current assay is null, don't respond on close event
            if (Assay == null) return;

            // As in the QC frame, the assay is detached only when the Design tab header matches
            // this assay.
            if (args.TabType == RibbonTabType.Design &&
            args.TabHeader == Assay.Name + ".asyt")
            {
                // close the tab
                ExecuteCloseTabView(args);

                // unassigne design view from assay if tab close event is
                // successful or user selects 'no' when prompted about
                // changes in the assay
                if (!_saveFailed) Assay = null;
            }
        }

        /// <summary>
        /// string.Equals on two strings compares ordinally and case-sensitively, so "run1" does not
        /// match an assay named "Run1". The subscription asks for the UI thread, so Assay is
        /// cleared there.
        /// </summary>
        private void OnAssayExecutionCompleted(string assayName)
        {   
            // since it is possible that other view has set the assay instance for execution
            // we need to check for null
            if (Assay == null) return;

            // reset the design view when the assay with which it is associated
            // get executed
                if(string.Equals(Assay.Name, assayName))
                Assay = null;
        }

        /// <summary>
        /// Builds the parts for the newly set assay, and the list depends on one permission. When
        /// SecurityService is present and denies CanChangeAssayFormat, only the summary part is
        /// added. When the service is null or grants it, the groups and conditions, plate map and
        /// protocol parts come first, then the summary, giving four parts.
        /// </summary>
        protected override void SetAssay(IXfeAssay assay)
        {


            base.SetAssay(assay);
            Icon = "User_Template";

            var isDataChecker = false;

            if (SecurityService != null)
            {
                if (!SecurityService.CanDo(Permission.CanChangeAssayFormat))
                {
                    isDataChecker = true;
                }
            }

            if (!isDataChecker)
            {
                AddDesignPart<GroupsConditionsViewModel>();
                AddDesignPart<PlateMapViewModel>();
                AddDesignPart<AssayDesignProtocolViewModel>();
            }
            AddDesignPart<AssayDesignSummaryViewModel>();

            // These subscriptions are made on every SetAssay call. The save-as-copy handler runs
            // on the UI thread and refreshes the header and icon.
            EventAggregator.GetEvent<AssayNameChangeEvent>().Subscribe(OnAssayNameChanged);
            EventAggregator.GetEvent<AssaySaveAsCopyCompletedEvent>().Subscribe(OnAssaySaveAsCopyCompleted, ThreadOption.UIThread);

        }

        protected void UnsubscribeEvents()
        {
        }
        #region Parts

        public ObservableCollection<IAssayDesignPart> DesignParts { get; private set; }

        /// <summary>
        /// Resolves a fresh part from the service locator and initializes it with the current Assay
        /// at once. The add to DesignParts is queued through BeginInvoke, so the collection may not
        /// yet hold the part when SetAssay returns.
        /// </summary>
        protected void AddDesignPart<T>() 
            where T : IAssayDesignPart
        {
            var designPart = ServiceLocator.Current.GetInstance<T>();
            designPart.Initialize(Assay);

            BeginInvoke(()=>DesignParts.Add(designPart));
        }

        /// <summary>
        /// Points the existing parts at another assay instead of creating new ones, so the parts
        /// already in DesignParts stay in place.
        /// </summary>
        protected override void ReInitialize(IXfeAssay assay)
        {
            foreach (var part in DesignParts) part.Initialize(assay);
        }
        #region Overrides of ViewModelBase

        /// <summary>
        /// Each part is called in its own try block, so a part that throws is reported through
        /// ExceptionHelper and the remaining parts still receive the call.
        /// </summary>
        public override void SelectionChanged()
        {
            foreach (var part in DesignParts )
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

        #endregion Overrides of ViewModelBase
        #endregion Parts

        #region Save
        /// <summary>
        /// Set to true only by the failure branches of ExecuteSaveAssayAsTemplate and
        /// ExecuteCloseTabView, and reset to false at the start of ExecuteCloseTabView.
        /// OnCloseAssayRequest reads it to keep the assay attached after a failed save.
        /// </summary>
        private bool _saveFailed;

        /// <summary>
        /// Any one of three conditions routes the save to the template dialog: the assay is a
        /// Seahorse template, its FileName is null, empty or whitespace, or its AssayTemplate
        /// equals XfeAssay.AssayTemplateDefaultName. Otherwise FileManager saves it in place under
        /// its current template name.
        /// </summary>
        public override void ExecuteSaveAssay(object arg)
        {
            // if assay is a template file, save assay as template instead of simple save
            if (Assay.IsSeahorseTemplate ||
                string.IsNullOrWhiteSpace(Assay.FileName) ||
                Assay.AssayTemplate == XfeAssay.AssayTemplateDefaultName)
            {
                ExecuteSaveAssayAsTemplate(arg);
            }
            else
            {
                FileManager.Save(Assay, Assay.AssayTemplate, true, false, false, false, true);
            }
        }
        public override void ExecuteSaveAssayAsTemplate(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSaveAssayAsTemplate;");
                // A SaveTemplateViewModel passed in is reused as it stands. Any other argument,
                // including null, yields a new model prefilled with the assay's creator, name and
                // template notes.
                var vm = arg as SaveTemplateViewModel ?? new SaveTemplateViewModel
                {
                    Author = Assay.CreatedBy,
                    Name = Assay.Name,
                    Description = Assay.TemplateNotes
                };

                DialogService.LaunchDialog<ISaveTemplateView>(vm, null);

                // SaveTemplateViewModel.ExecuteCancel empties Name before closing the dialog. A
                // blank name after the dialog therefore means the user cancelled, and nothing is
                // saved.
                if (!string.IsNullOrWhiteSpace(vm.Name))
                {
                    // A Seahorse template cannot be saved under its own name. The warning is shown
                    // and the dialog reopened with the same arg, so when arg was null the user
                    // starts again from a freshly prefilled model.
                    if (Assay.IsSeahorseTemplate & Assay.Name == vm.Name)
                    {
                        {
                            DialogService.ShowWarning("Save Assay Template","Agilent assay templates cannot be overwritten, please choose a new template file name.",
                                "Ok");
                            ExecuteSaveAssayAsTemplate(arg);
                            return;
                        }
                    }

                        // The old file name is captured before SaveNewTemplate, so the previously
                        // opened file can be closed once the new template is written. An assay
                        // that had no file name closes nothing.
                        var fileName = Assay.FileName; // store old assay file name

                        FileManager.SaveNewTemplate(Assay, vm.Name, vm.Author, vm.Description, vm.IsSeahorse); // save as template
                        // The event carries Assay.FileName as it stands after the save. That is
                        // the value OnAssaySaveAsCopyCompleted compares against to refresh this
                        // frame's header and icon.
                        EventAggregator.GetEvent<AssaySaveAsCopyCompletedEvent>().Publish(Assay.FileName);
                        // after we save new template we should close the previously opened assay file
                        if (!string.IsNullOrWhiteSpace(fileName))
                        {
                            FileManager.Close(fileName);
                        }
                    }
            }
            catch (XfeTemplateFileExistsException)
            {
                // A name clash reopens the dialog with null, so a new model prefilled from the
                // assay is shown and the name the user typed is not kept. This repeats until a
                // free name is chosen or the dialog is cancelled.
                DialogService.ShowWarning("Save Assay Template",
                    "A template already exists with the same name. Please choose a new name or delete the existing template before saving.", "Ok");
                ExecuteSaveAssayAsTemplate(null);
                return;
            }
            catch (XfeFileException)
            {
                // A file error ends the attempt without reopening the dialog and marks the save as
                // failed. When the save came from ExecuteCloseTabView, this keeps the view open.
                DialogService.Show("Invalid Path",
                    "Unable to save as template. Please check the access to Templates folder.", MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                _saveFailed = true;
                return;
            }
            catch (Exception ex)
            {

                // Any other failure shows the same message and sets the same flag, and the
                // exception is also passed to ExceptionHelper.
                DialogService.Show("Invalid Path", "Unable to save as template. Please check the access to Templates folder.", MessageBoxButton.OK,MessageBoxImage.Exclamation);
                _saveFailed = true;
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion Save

        #region Header
        /// <summary>
        /// Returns "New Assay" when there is no assay or the assay is new. Otherwise it returns the
        /// file name without folder or extension, so a FileName of Assays\Run1.asyt gives Run1. If
        /// Path throws on the file name, the assay's Name is used instead.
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
        /// Acts only when the event names this frame's current file. A save-as-copy of another
        /// assay leaves this title and icon untouched.
        /// </summary>
        private void OnAssaySaveAsCopyCompleted(string assayFileName)
        {

            if (Assay != null && assayFileName == Assay.FileName)
                {
                    //  notify design screen title update
                    RaisePropertyChanged(() => ViewHeader);

                //  FrameView Base tab icon image based on assay or assay template
                RaisePropertyChanged(() => Icon);
            }

         
           
        }
        /// <summary>
        /// Passes blind through unchanged to CloseView for the design frame type.
        /// </summary>
        protected override void Close(bool blind)
        {
            CloseView(FrameViewType.design, blind, false);
        }

        /// <summary>
        /// Each design part is disposed before the base frame is.
        /// </summary>
        public override void Dispose()
        {
            foreach (IAssayDesignPart part in DesignParts)
                part.Dispose();

            base.Dispose();
        }

        #region Overrides of FrameViewModelBase

        /// <summary>
        /// Asks about pending changes first. The view closes whether the answer is yes or no, unless the save fails. If
        /// the save opens the template dialog and the user cancels, the view still closes.
        /// </summary>
        public override void ExecuteCloseTabView(object arg)
        {
            try
            {
                // Cleared first so that a failure left over from an earlier save does not block
                // this close.
                _saveFailed = false;
                var save = DialogService.WarningQuestion("Save Assay",
"Save any pending changes to the current assay?", "Yes", "No", true);

                if (save)
                {
                    ExecuteSaveAssay(null);
                    // Returning here leaves the view open and _saveFailed true, which tells
                    // OnCloseAssayRequest to keep the assay attached.
                    if (_saveFailed) return;
                }
                CloseView(FrameViewType.design, true, false); // close
           
                return;
            }
            catch (Exception ex)
            {
                // A save that throws leaves the view open, so the assay stays with it.
                _saveFailed = true;
                ExceptionHelper.ShowException(ex);
            }
        }

        #endregion Overrides of FrameViewModelBase

        #endregion Overrides of FrameViewModelBase

        #endregion Presentation

        #region Implementation of IPartImportsSatisfiedNotification
        /// <summary>
        /// MEF calls this once the imports are in place. If reading XfeSettings throws, the error
        /// goes to ExceptionHelper and IsRunningOnDevice keeps its previous value, which is false
        /// on a new frame.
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
        /// The setter skips equal values, so bindings are notified only on a real change.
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
