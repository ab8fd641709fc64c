/*
 * Hosts one assay document inside the shared assay workspace region and drives how it opens, saves
 * and closes. Prism navigation passes an "operation" parameter to OnNavigatedTo, which creates,
 * opens, runs or loads a template assay through the file manager and stores it with SetAssay.
 * IsNavigationTarget then uses that stored assay to decide whether a later request reuses this
 * view. The save commands route through FileManager, and the template save goes through a
 * SaveTemplateViewModel dialog. Both CloseView overloads enumerate the workspace region, pick
 * views whose FrameViewModelBase matches, publish AssayViewRemovedEvent with the view's position,
 * remove the view and dispose its view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Windows;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Client.Domain.Assay;
using System.Linq.Expressions;

namespace MIRONO.Presentation.Shell.Frames.ViewModel
{
    public abstract class FrameViewModelBase : ViewModelBase
    {
        /// <summary>
        /// Static, so a single lock instance is shared by every frame view model of every subclass.
        /// </summary>
        protected static readonly object LockObject = new object();

        /// <summary>
        /// Kind of frame a subclass reports through TypeOfFrame; broken is what CloseView is given
        /// when an assay failed to load, so views with no assay can be cleared.
        /// </summary>
        protected enum FrameViewType
        {
            design,
            monitor,
            analzye,
            broken
        }

        protected abstract FrameViewType TypeOfFrame { get; }

        protected abstract void Close(bool blind);

        [Import]
        protected IXfeFileManager FileManager { get; set; }

        [Import]
        protected IXFEServiceProxy InstrumentController { get; set; }

        [ImportMany(typeof (IInstrumentType))]
        public List<IInstrumentType> Instruments { get; set; }

        [ImportMany(typeof (IKit))]
        public List<IKit> Kits { get; set; }

        /// <summary>
        /// Null until navigation loads an assay; most commands and IsNavigationTarget depend on it
        /// being set.
        /// </summary>
        protected XfeAssay Assay { get; set; }

        private int _selectedTab;

        /// <summary>
        /// Only the file-name part of the assay path is shown, e.g. a FileName of C:\data\run1.acd
        /// gives run1.acd; with no assay the header is empty.
        /// </summary>
        public string ViewHeader
        {
            get { return this.Assay != null ? Path.GetFileName(this.Assay.FileName) : string.Empty; }
        }

        protected FrameViewModelBase()
        {
            // Each command is tied to its Can/Execute pair here and released again in Dispose.
            this.CancelAssayCommand = new RelayCommand(this.ExecuteCancelAssay, this.CanCancelAssay);
            this.SaveAssayAsCommand = new RelayCommand(this.ExecuteSaveAssayAs, this.CanSaveAssayAs);
            this.SaveAssayCommand = new RelayCommand(this.ExecuteSaveAssay, this.CanSaveAssay);
            this.SaveAssayAsTemplateCommand = new RelayCommand(this.ExecuteSaveAssayAsTemplate, this.CanSaveAssayAsTemplate);
            this.CloseTabViewCommand = new RelayCommand(this.ExecuteCloseTabView, this.CanCloseTabView);
        }

        protected override void InitializeEvents()
        {
            base.InitializeEvents();
            // With a strong reference, Prism's event keeps this view model alive and receiving
            // events until Dispose unsubscribes it.
            const bool keepSubscriberReferenceAlive = true;
            this.EventAggregator.GetEvent<AssayNameChangeEvent>().Subscribe(this.OnAssayNameChanged, keepSubscriberReferenceAlive);
        }

        public override void Dispose()
        {
            // Unsubscribing is required because the subscription holds a strong reference; without
            // it a disposed view model would keep reacting to name changes.
            this.EventAggregator.GetEvent<AssayNameChangeEvent>().Unsubscribe(this.OnAssayNameChanged);
            this.CancelAssayCommand = null;
            this.SaveAssayAsCommand = null;
            this.SaveAssayCommand = null;
            this.SaveAssayAsTemplateCommand = null;
            this.CloseTabViewCommand = null;
            base.Dispose();
        }

        protected void ReInitialize(IXfeAssay assay)
        {
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            try
            {
                // Without an "operation" parameter nothing is loaded; the header is still
                // refreshed and base navigation still runs.
                if (ViewModelBase.DecodeString(navigationContext, "operation") != null)
                {
                    string operationString = ViewModelBase.DecodeString(navigationContext, "operation");
                    ViewOperation operation;
                    IXfeAssay assay = null;

                    if (Enum.TryParse<ViewOperation>(operationString, out operation))
                    {
                        // Operations are only applied to a view model that holds no assay yet; a
                        // view that already has one ignores them.
                        if (Assay == null)
                        {
                            switch (operation)
                            {
                                case ViewOperation.create:
                                {
                                    // Guid.Parse and int.Parse throw on a missing or malformed
                                    // parameter; that lands in the general catch, which shows the
                                    // error and closes the view as broken.
                                    Guid recentInstrumentId =
                                        Guid.Parse(ViewModelBase.DecodeString(navigationContext, "device"));
                                    Guid recentKitId = Guid.Parse(ViewModelBase.DecodeString(navigationContext, "kit"));
                                    string assayTemplateName = ViewModelBase.DecodeString(navigationContext,
                                        "assayTemplate");

                                    // A blank template name means the assay is built from the
                                    // selected kit and instrument with a numeric template id
                                    // instead of a template file.
                                    if (string.IsNullOrWhiteSpace(assayTemplateName))
                                    {
                                        int templateId = int.Parse(ViewModelBase.DecodeString(navigationContext, "templateId"));
                                        assay = this.CreateNewAssay(recentInstrumentId, recentKitId, templateId);
                                    }
                                    else
                                    {
                                        assay = this.CreateNewAssayFromTemplate(assayTemplateName);
                                        if (assay == null)
                                        {
                                            this.CloseView(FrameViewType.broken);
                                            // This break leaves the switch, so assay stays null
                                            // and SetAssay below is skipped.
                                            break;
                                        }
                                    }
                                }
                                    break;

                                case ViewOperation.open:
                                {
                                    string fileName = ViewModelBase.DecodeString(navigationContext, "assayFileName");

                                    // For some reason the device locks the .acd file after stopping an assay. So just attempt to
                                    //  open with read/write access and if that fails then re-open for read-only
                                    try
                                    {
                                        // ReadWrite is tried first; on UnauthorizedAccessException
                                        // the same file is reopened read-only, so the assay can
                                        // still be viewed.
                                        assay = this.FileManager.Open(fileName, FileAccess.ReadWrite, false);
                                    }
                                    catch (UnauthorizedAccessException uaEx)
                                    {
                                        TraceHelper.WriteError(
                                            "OnNavigatedTo; Failed to open file as read write ");
                                        ExceptionHelper.HandleException(uaEx);
                                        assay = this.FileManager.Open(fileName, FileAccess.Read, false);
                                    }
                                    break;
                                }
                                case ViewOperation.run:
                                {
                                    string fileName = ViewModelBase.DecodeString(navigationContext, "assayFileName");
                                    // The file is read, then closed without saving, and a runtime
                                    // copy is written before the instrument is started.
                                    assay = FileManager.Open(fileName, FileAccess.Read, true);
                                    FileManager.Close(assay, false);
                                    FileManager.SaveRuntimeFile(assay);

                                    SetAssay(assay);
                                    // Any existing view showing the same file name is removed
                                    // before execution starts.
                                    this.CloseView(fileName);
                                    InstrumentController.StartAssay(assay);
                                    // Subscribers receive the assay's file name once StartAssay
                                    // has returned.
                                    this.EventAggregator.GetEvent<AssayExecutionInitiatedEvent>().Publish(assay.FileName);
                                    break;
                                }
                                case ViewOperation.template:
                                {
                                    string fileName = ViewModelBase.DecodeString(navigationContext, "assayTemplate");
                                    assay = this.FileManager.Open(fileName, FileAccess.ReadWrite, false);
                                    // The template path is stored as FileName so
                                    // IsNavigationTarget can match a later request for the same
                                    // template to this view.
                                    assay.FileName = fileName;
                                    break;
                                }
                            }
                        }
                    }

                    // For run the assay was already stored; setting it again assigns the same
                    // value.
                    if (assay != null)
                    {
                        this.SetAssay(assay);
                    }
                }

                // Raised on every navigation so bindings pick up the newly loaded assay's file
                // name.
                this.RaisePropertyChanged(() => this.ViewHeader);
                base.OnNavigatedTo(navigationContext);
            }
            catch (XfeFileNotFoundException fnEx)
            {
                ExceptionHelper.HandleException(fnEx);
                this.DialogService.ShowWarning("File not found",
                    "The file you are attempting to open is no longer available.", "Ok");
                CloseView(FrameViewType.broken, false, true);
            }
            catch (IOException ioEx)
            {
                ExceptionHelper.HandleException(ioEx);
                this.DialogService.ShowWarning("File in use",
                    "The file you are attempting to open is already in use.", "Ok");
                CloseView(FrameViewType.broken, false, true);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
                CloseView(FrameViewType.broken);
            }
        }

        /// <summary>
        /// Prism asks this to decide whether an existing view can serve a navigation request; false
        /// makes it create a new view.
        /// </summary>
        public override bool IsNavigationTarget(NavigationContext navigationContext)
        {
            bool retVal = false;
            ViewOperation operation;
            // A view with no assay, an unknown operation, create and run all give false, so those
            // requests never reuse an existing view.
            if (ViewModelBase.DecodeString(navigationContext, "operation") != null)
                if ((Enum.TryParse<ViewOperation>(ViewModelBase.DecodeString(navigationContext, "operation"), out operation) &&
                     this.Assay != null))
                    switch (operation)
                    {
                        case ViewOperation.create:
                            retVal = false;
                            break;
                        case ViewOperation.open:
                        {
                            string fileName = ViewModelBase.DecodeString(navigationContext, "assayFileName");
                            // An open request reuses this view only when its file name equals the
                            // stored FileName exactly.
                            retVal = this.Assay.FileName == fileName;
                            break;
                        }
                        case ViewOperation.template:
                        {
                            string name = ViewModelBase.DecodeString(navigationContext, "assayTemplate");
                            bool validRoot = this.Assay.FileName == name;
                            retVal = validRoot && this.Assay.FileName == name &&
                                     this.Assay.FileName == name;
                            break;
                        }
                    }
            return retVal;
        }

        /// <summary>
        /// Closes every workspace view that ValidCloseView accepts; blind or fileOpenError suppress
        /// the save question, and so does a monitor frame.
        /// </summary>
        protected void CloseView(FrameViewType? typeOfFrame, bool blind = false, bool fileOpenError = false)
        {
            bool saveChanges = false;
            // A null typeOfFrame is not equal to monitor, so the question is asked for it too.
            if ((typeOfFrame != FrameViewType.monitor) && !blind && !fileOpenError)
                saveChanges = this.DialogService.WarningQuestion("Save Assay",
                    "Save any pending changes to the current assay?", "Yes", "No");

            // Pull a list of all the docuement workspace objects
            var regions = this.RegionManager.Regions;
            // The loop body removes views from the region, so a snapshot of the views is
            // enumerated.
            foreach (var view in regions[Regions.AssayWorkspaceRegion.ToString()].Views.ToList())
            {
                if (view is FrameworkElement)
                {
                    var vm = (view as FrameworkElement).DataContext as FrameViewModelBase;

                    // ValidCloseView returns false for a null view model, so vm is non-null inside
                    // this block.
                    if (this.ValidCloseView(typeOfFrame, vm))
                    {
                        // On valid view, close them
                        if (vm != null && vm.Assay != null)
                        {
                            if (saveChanges)
                            {
                                this.SaveChanges();
                            }
                            TraceHelper.WriteInfo("CloseView; {0} for {1}", typeOfFrame,
                                vm.Assay.Name);
                            // The file closed here is this instance's Assay, with saveChanges
                            // carrying the user's answer.
                            this.FileManager.Close(this.Assay, saveChanges);
                            vm.Dispose();
                        }
                        var workspaceViews = this.RegionManager.Regions[Regions.AssayWorkspaceRegion.ToString()].Views;
                        int foundIndex = -1;
                        // The index is taken before removal, e.g. views [A, B, C] closing B
                        // publishes 1; subscribers see the position the view held.
                        for (int i = 0; i < workspaceViews.Count(); i++)
                        {
                            if (workspaceViews.ElementAt(i) == view)
                            {
                                foundIndex = i;
                                break;
                            }
                        }
                        this.EventAggregator.GetEvent<AssayViewRemovedEvent>().Publish(new AssayViewRemovedEventArgs
                                                                                  {
                                                                                      ViewIndex = foundIndex,
                                                                                      IsSwitchingToRun = false
                                                                                  });

                        this.RegionManager.Regions[Regions.AssayWorkspaceRegion.ToString()].Remove(view);

                        // Counted after Remove, so the logged total excludes the view just
                        // removed.
                        var remainingViews = this.RegionManager.Regions[Regions.AssayWorkspaceRegion.ToString()].Views;

                        TraceHelper.WriteInfo(
                            "CloseView; Removing view from workspace region at index {0} from total view count {1}",
                            foundIndex.ToString(), remainingViews.Count().ToString());
                        // When one or no active view is left, the first remaining view is
                        // activated, provided the region still holds a view.
                        if (this.RegionManager.Regions[Regions.AssayWorkspaceRegion.ToString()].ActiveViews.Count() <=
                            1 && this.RegionManager.Regions[Regions.AssayWorkspaceRegion.ToString()].Views.Any())
                        {
                            this.RegionManager.Regions[Regions.AssayWorkspaceRegion.ToString()].Activate(
                                this.RegionManager.Regions[Regions.AssayWorkspaceRegion.ToString()].Views.First());
                        }
                    }
                }
            }
        }

        private bool ValidCloseView(FrameViewType? typeOfFrame, FrameViewModelBase assayFrameViewModel)
        {
            // Two cases match. A broken close takes any frame that has no assay. Otherwise the
            // view must hold the same assay Guid and, when a type is given, the same frame type;
            // e.g. closing design for an assay leaves that assay's monitor view open.
            return (typeOfFrame == FrameViewType.broken && assayFrameViewModel != null && assayFrameViewModel.Assay == null)
                || (assayFrameViewModel != null
                    && assayFrameViewModel.Assay != null
                    && this.Assay != null
                    && assayFrameViewModel.Assay.Guid == this.Assay.Guid
                    && (typeOfFrame == null
                        || typeOfFrame == assayFrameViewModel.TypeOfFrame));
        }
      
        /// <summary>
        /// Close the view using a filename string
        /// </summary>
        /// <param name="assayFileName"></param>
        protected void CloseView(string assayFileName)
        {
            // Removes every UserControl view whose frame view model holds an assay with exactly
            // this file name, without asking to save or closing the file through FileManager.
            try
            {
                // Pull a list of all the docuement workspace objects
                var regions = this.RegionManager.Regions;
                // ToList takes a snapshot because Remove inside the loop changes the region's view
                // collection.
                foreach (var view in regions[Regions.AssayWorkspaceRegion.ToString()].Views.ToList())
                {
                    if (view != null)
                    {
                        var viewElement = view as System.Windows.Controls.UserControl;
                        if (viewElement != null)
                        {
                            if (viewElement.DataContext != null)
                            {
                                // On valid view, close them
                                if (viewElement.DataContext is FrameViewModelBase vm)
                                {
                                    // Any exception inside the loop is caught by the outer
                                    // handler, which ends the loop there.
                                    if (vm.Assay.FileName == assayFileName)
                                    {
                                        TraceHelper.WriteInfo("ClosingView; {0} for {1}", view.ToString(),
                                            vm.Assay.Name);
                                        var workspaceViews = this.RegionManager.Regions[Regions.AssayWorkspaceRegion.ToString()].Views;
                                        int foundIndex = -1;
                                        for (int i = 0; i < workspaceViews.Count(); i++)
                                        {
                                            if (workspaceViews.ElementAt(i) == view)
                                            {
                                                foundIndex = i;
                                                break;

                                            }

                                        }

                                        this.EventAggregator.GetEvent<AssayViewRemovedEvent>().Publish(new AssayViewRemovedEventArgs
                                                                                                  {
                                                                                                      ViewIndex = foundIndex,
                                                                                                      IsSwitchingToRun = false
                                                                                                  });

                                        // This count comes from the live collection before Remove,
                                        // so it still includes the view being removed.
                                        TraceHelper.WriteInfo("CloseView; Removing view from workspace region at index {0} from total view count {1}",
                                            foundIndex.ToString(), workspaceViews.Count().ToString());

                                        this.RegionManager.Regions[Regions.AssayWorkspaceRegion.ToString()].Remove(view);
                                        vm.Dispose();
                                    }
                                }
                            }
                        }
                    }
                }
            }

            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        protected void SetAssay(IXfeAssay assay)
        {
            // The cast yields null for any IXfeAssay that is not an XfeAssay, which leaves the
            // view without an assay.
            this.Assay = assay as XfeAssay;
        }

        protected void OnAssayNameChanged(AssayNameChangeEventArgs e)
        {
            try
            {
                // Any name change refreshes this header; the event arguments are not inspected,
                // and a view with no assay ignores the event.
                if (this.Assay != null)
                {
                    this.RaisePropertyChanged(() => this.ViewHeader);
                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        /// <summary>
        /// Only the three save commands re-evaluate their CanExecute here.
        /// </summary>
        public override void UpdateCommands()
        {
            base.UpdateCommands();
            this.SaveAssayCommand.OnCanExecuteChanged();
            this.SaveAssayAsCommand.OnCanExecuteChanged();
            this.SaveAssayAsTemplateCommand.OnCanExecuteChanged();
        }

        public void SelectionChanged()
        {
        }

        protected void SaveChanges()
        {
        }

        #region CancelAssayCommand

        public RelayCommand CancelAssayCommand { get; private set; }

        /// <summary>
        /// Enabled only when a security service exists and grants DevDesignView; an exception from
        /// the check is logged and leaves it disabled.
        /// </summary>
        public bool CanCancelAssay(object arg)
        {
            bool result = false;
            try
            {
                if (this.SecurityService != null)
                {
                    if (this.SecurityService.CanDo(Permission.DevDesignView))
                    {
                        result = true;
                    }
                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
            return result;
        }

        public void ExecuteCancelAssay(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteCancelAssay;");
                // Closes the views of this assay that match this frame's own type, asking to save
                // unless it is a monitor frame.
                this.CloseView(this.TypeOfFrame);
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        #endregion

        #region SaveAssayCommand

        public RelayCommand SaveAssayCommand { get; private set; }

        /// <summary>
        /// Needs a security service granting DevSaveView; unlike the other checks, an exception
        /// here is not caught.
        /// </summary>
        public bool CanSaveAssay(object arg)
        {
            if (this.SecurityService == null || !this.SecurityService.CanDo(Permission.DevSaveView))
            {
                return false;
            }
            return true;
        }

        public void ExecuteSaveAssay(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSaveAssay;");
                // Templates are saved through the template dialog, prefilled with the assay's
                // current name, author and notes.
                if (this.Assay.IsTemplate)
                {
                    SaveTemplateViewModel saveTemplateViewModel = new SaveTemplateViewModel();
                    saveTemplateViewModel.Name = this.Assay.Name;
                    saveTemplateViewModel.Author = this.Assay.CreatedBy;
                    saveTemplateViewModel.Description = this.Assay.TemplateNotes;
                    this.ExecuteSaveAssayAsTemplate(saveTemplateViewModel);
                }
                else
                {
                    // A named assay is saved in place; an unnamed one falls through to Save As.
                    if (!string.IsNullOrWhiteSpace(this.Assay.Name))
                    {
                        this.FileManager.Save(this.Assay, string.Empty, true);
                    }
                    else
                    {
                        ExecuteSaveAssayAs(arg);
                    }
                }


            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        #endregion

        #region SaveAssayAsCommand

        public RelayCommand SaveAssayAsCommand { get; private set; }

        /// <summary>
        /// Enabled only when a security service grants DevSaveAsView; exceptions are logged and
        /// leave it disabled.
        /// </summary>
        public bool CanSaveAssayAs(object arg)
        {
            bool result = false;
            try
            {
                if (this.SecurityService != null)
                {
                    if (this.SecurityService.CanDo(Permission.DevSaveAsView))
                    {
                        result = true;
                    }
                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
            return result;
        }

        public void ExecuteSaveAssayAs(object arg)
        {
            try
            {
                // For a template the user is told a separate assay is produced; the copy is saved
                // in either case.
                if (this.Assay.IsTemplate)
                {
                    this.DialogService.ShowMessage("This will create an assay, but leave the template designer open", "OK");
                }
                this.FileManager.SaveAssayAsCopy(this.Assay, null, string.Empty, null, null);
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
        }

        #endregion
        
        #region SaveAssayAsTemplateCommand
        public RelayCommand SaveAssayAsTemplateCommand { get; private set; }

        /// <summary>
        /// Enabled only when a security service grants DevSaveAsTemplateView; exceptions are logged
        /// and leave it disabled.
        /// </summary>
        public bool CanSaveAssayAsTemplate(object arg)
        {
            bool result = false;
            try
            {
                if (this.SecurityService != null)
                {
                    if (this.SecurityService.CanDo(Permission.DevSaveAsTemplateView))
                    {
                        result = true;
                    }
                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
            return result;
        }

        /// <summary>
        /// True when the configured templates path names an existing directory.
        /// </summary>
        private bool CanAccessTemplatesFolder()
        {
            string templatePath = ConfigurationService.Get<string>(ConfigurationSetting.TemplatesPath); 
            DirectoryInfo templatesDirectoryInfo = new DirectoryInfo(templatePath);
            return templatesDirectoryInfo.Exists; 
        }

        /// <summary>
        /// The argument is used when it is a SaveTemplateViewModel, such as the prefilled one from
        /// ExecuteSaveAssay; anything else starts from an empty dialog model.
        /// </summary>
        public void ExecuteSaveAssayAsTemplate(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSaveAssayAsTemplate;");
                SaveTemplateViewModel saveTemplateViewModel = arg as SaveTemplateViewModel ??
                                                              new SaveTemplateViewModel();
                this.DialogService.LaunchDialog<ISaveTemplateView>(saveTemplateViewModel);
                // A blank name after the dialog means nothing is saved; SaveTemplateViewModel's
                // cancel clears Name for this reason.
                if (!string.IsNullOrWhiteSpace(saveTemplateViewModel.Name))
                {
                    this.FileManager.SaveAssayAsTemplate(this.Assay, saveTemplateViewModel.Name!="" ? saveTemplateViewModel.Name : this.Assay.Name, saveTemplateViewModel.Author, saveTemplateViewModel.Description, saveTemplateViewModel.IsSeahorse, isSave:false);

                    // Published with the assay's FileName once the template save has returned.
                    this.EventAggregator.GetEvent<AssaySaveAsCopyCompletedEvent>().Publish(this.Assay.FileName);
                }
            }
            catch (Exception exc)
            {
                // Every failure in this method, whatever its cause, is reported with the same
                // templates-folder message.
                this.DialogService.Show("Invalid Path", "Unable to save as template. Please check the access to Templates folder.", MessageBoxButton.OK, MessageBoxImage.Warning);
                ExceptionHelper.HandleException(exc);
            }
        }

        #endregion

        #region CloseTabViewCommand

        public RelayCommand CloseTabViewCommand { get; private set; }

        /// <summary>
        /// Enabled only when a security service grants CloseView; exceptions are logged and leave
        /// it disabled.
        /// </summary>
        public bool CanCloseTabView(object arg)
        {
            bool result = false;
            try
            {
                if (this.SecurityService != null)
                {
                    if (this.SecurityService.CanDo(Permission.CloseView))
                    {
                        result = true;
                    }
                }
            }
            catch (Exception exc)
            {
                ExceptionHelper.HandleException(exc);
            }
            return result;
        }

        public abstract void ExecuteCloseTabView(object arg);


        /// <summary>
        /// Raises a change notification only when the value actually changes.
        /// </summary>
        public int SelectedTab
        {
            get { return _selectedTab; }

            set
            {
                if (_selectedTab == value)
                {
                    return;
                }
                _selectedTab = value;
                RaisePropertyChanged(() => this.SelectedTab);
            }
        }

        #endregion

        /// <summary>
        /// Create a new assay object based on the instrument, kit and template objects passed in
        /// </summary>
        /// <param name="instrumentId">The id of the instrument the assay will be executed on</param>
        /// <param name="kitId">The id of the kit the assay will use</param>
        /// <param name="templateId">The id of the template the assay will use</param>
        /// <returns>A new assay object</returns>
        private IXfeAssay CreateNewAssay(Guid instrumentId, Guid kitId, int templateId)
        {
            // A missing instrument or kit id throws, which OnNavigatedTo reports and then closes
            // the view as broken.
            IInstrumentType selectedInstrument = this.Instruments.FirstOrDefault(i => i.Id == instrumentId);
            if (selectedInstrument == null)
            {
                throw new XfeMissingInstrumentException(instrumentId.ToString());
            }

            IKit selectedKit = this.Kits.FirstOrDefault(k => k.Id == kitId);
            if (selectedKit == null)
            {
                throw new XfeKitNotFoundException(kitId);
            }

            TraceHelper.WriteInfo("CreateNewAssay; Adjusting assay for app - {0}:{1}", selectedKit.Name, selectedKit.Id);
            // The kit builds the assay for the chosen instrument and numeric template id.
            var assay = selectedKit.CreateAssay(selectedInstrument, templateId);

            return assay;
        }

        /// <summary>
        /// Create a new assay object using the template file passed in
        /// </summary>
        /// <param name="assayTemplate">The filename of the assay tempalte</param>
        /// <returns>A new assay object based on the passed in template</returns>
        private IXfeAssay CreateNewAssayFromTemplate(string assayTemplate)
        {
            TraceHelper.WriteInfo("CreateNewAssayFromTemplate; Create a new assay from template: " + assayTemplate);
            // Opened read-only, then turned into a plain assay so later saves do not treat it as
            // the template.
            IXfeAssay assay = this.FileManager.Open(assayTemplate, FileAccess.Read, true);
            assay.IsTemplate = false;
            // A fresh Guid string becomes the file name, so the header shows it and requests
            // naming the template file never match this view.
            assay.FileName = Guid.NewGuid().ToString();
            return assay;
        }


    }
}
