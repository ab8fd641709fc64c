/*
 * Manages one assay tab in the workspace region. On Prism navigation it reads the operation and
 * file parameters from the navigation context, builds, opens or clones an assay, stores it through
 * SetAssay, and publishes an AssayViewInjectedEvent so a ribbon tab is shown for it. Closing goes
 * through the CloseView overloads: they walk the workspace region's views, pick the view models
 * whose assay or file name matches, may ask whether to save, close the file through the file
 * manager, dispose the view model and assay, and remove the view. _originalSessionData is captured
 * in SetAssay and is the baseline that CompareSessionData checks to decide whether a save question
 * appears. The save, save-as, cancel and close commands are built in the constructor and gated on
 * the security service, while subclasses supply the frame type, closing and the save, commit and
 * session-data hooks.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Instruments;
using Microsoft.Practices.Prism.Regions;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Modularity;

namespace Xfe.View.Base.ViewModel
{
    /// <summary>
    /// Subclasses report their FrameViewType, which ValidCloseView compares with the type passed to
    /// CloseView. They also implement Close and ExecuteCloseTabView, and the constructor wires the
    /// latter to CloseTabViewCommand.
    /// </summary>
    public abstract class FrameViewModelBase : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Because the field is static, one lock object is shared by every frame view model of
        /// every subclass.
        /// </summary>
        protected static readonly object LockObject = new object();

        /// <summary>
        /// A fresh value is assigned on each successful OnNavigatedTo and sent in
        /// AssayViewInjectedArgs to identify the ribbon tab.
        /// </summary>
        private Guid _tabGuid;
        /// <summary>
        /// broken marks a frame that has no assay, and ValidCloseView closes such a view only when
        /// its view model holds no assay. monitor never gets a save question in CloseView.
        /// </summary>
        protected enum FrameViewType
        {
            design=0,
            monitor=1,
            analzye=2,
            broken=3
        }

        /// <summary>
        /// ExecuteCancelAssay passes this value to CloseView, so cancelling closes only views of
        /// the same frame type for the same assay.
        /// </summary>
        protected abstract FrameViewType TypeOfFrame { get; }

        protected abstract void Close(bool blind);
        public abstract void ExecuteCloseTabView(object arg);

        /// <summary>
        /// Filled by MEF through the ServiceProxy import, or lazily from the service locator on
        /// first read.
        /// </summary>
        private IXFEServiceProxy _serviceProxy;
        /// <summary>
        /// A snapshot of Assay.SessionData taken in SetAssay. CloseView hands it to
        /// CompareSessionData to detect unsaved changes.
        /// </summary>
        private string _originalSessionData;
        private int _selectedTab;

        private XfeAssay _assay;
        /// <summary>
        /// Assignment raises no change notification, so ViewHeader is refreshed separately in
        /// OnNavigatedTo and OnAssayNameChanged. The value is null until SetAssay runs, and the
        /// navigation and close logic treat null as no assay loaded.
        /// </summary>
        protected XfeAssay Assay
        {
            get
            {
                return _assay;
            }
            set
            {
                _assay = value;
            }
        }
        /// <summary>
        /// the text that will be show on the designer tab
        /// </summary>
        public string ViewHeader
        {
            get
            {
                // Only the file-name part of Assay.FileName is shown: a FileName of
                // folder\run1.xfd yields run1.xfd. Without an assay the header is empty.
                if (Assay != null)
                {
                    return Path.GetFileName(Assay.FileName);
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public Guid TabGuid
        {
            get { return _tabGuid; }
            set
            {
                _tabGuid = value;
                RaisePropertyChanged(() => TabGuid);
            }
        }
        #region construction and such

        /// <summary>
        /// Each command pairs an Execute method with a Can method, and both are virtual so
        /// subclasses can change the action or the gating. UpdateCommands re-raises only the three
        /// save commands.
        /// </summary>
        protected FrameViewModelBase()
		{
            #region Command Building
            CancelAssayCommand = new RelayCommand(ExecuteCancelAssay, CanCancelAssay);
            SaveAssayAsCommand = new RelayCommand(ExecuteSaveAssayAs, CanSaveAssayAs);
            SaveAssayCommand = new RelayCommand(ExecuteSaveAssay, CanSaveAssay);
            SaveAssayAsTemplateCommand = new RelayCommand(ExecuteSaveAssayAsTemplate, CanSaveAssayAsTemplate);
            CloseTabViewCommand = new RelayCommand(ExecuteCloseTabView, CanCloseTabView);
            #endregion
        }

        /// <summary>
        /// SetAssay subscribes OnAssayNameChanged with a strong reference, so this unsubscribe is
        /// what lets the aggregator release the view model. Failures here or in the base Dispose
        /// are routed to ExceptionHelper instead of being thrown.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                EventAggregator.GetEvent<AssayNameChangeEvent>().Unsubscribe(OnAssayNameChanged);
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion construction and such
        #region Services
        [Import]
        protected IXFEServiceProxy ServiceProxy
        {
            get
            {
                // If the import has not set the proxy, it is fetched once from ServiceLocator and
                // cached in the backing field for later reads.
                return _serviceProxy ?? (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>());
            }
            set { _serviceProxy = value; }
        }

        [Import]
        protected IXfeFileManager FileManager { get; set; }

        /// <summary>
        /// Has the same interface type as ServiceProxy but is imported on its own. The Run and Copy
        /// path starts assays through it.
        /// </summary>
        [Import]
        protected IXFEServiceProxy InstrumentController { get; set; }
        #endregion
        #region nav

        protected virtual void ReInitialize(IXfeAssay assay)
        {
            // override and put in any reinitialization here.  Ex:  isolated analyze frames that don't receive reinitialization via an event (which then is picked up by the ViewModelLocator below)
        }

        /// <summary>
        /// Acts only when the context has an operation parameter and this view model has no assay
        /// yet; otherwise it just refreshes ViewHeader and calls the base. success decides whether
        /// the tab is announced. It starts true and is cleared when the view is closed, when the
        /// work is handed to another view, or when no assay results. File errors from anywhere in
        /// the block show a warning and close the view as broken, and any other exception is shown
        /// and also closes the view as broken.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            var success = true;

            try
            {
                if (DecodeString(navigationContext, "operation") != null)
                {
                    var contextOperation = DecodeString(navigationContext, "operation");

                    ViewOperation operation;
                    var isQcAssay = false;

                    IXfeAssay assay = null;
                    // A view model that already holds an assay ignores the operation, so
                    // navigating again to an existing tab (see IsNavigationTarget) does not reload
                    // it.
                    if (Assay == null)
                    {
                        // An operation text that does not parse leaves assay null, which clears
                        // success below so no tab is announced.
                        if (Enum.TryParse(contextOperation, out operation))
                        {
                            switch (operation)
                            {
                                case ViewOperation.Create:
                                    // Guid.Parse throws on a missing or malformed device or kit
                                    // value. That exception reaches the final catch, which shows
                                    // it and closes the view as broken.
                                    var instrumentId = Guid.Parse(DecodeString(navigationContext, "device"));
                                    var kitId = Guid.Parse(DecodeString(navigationContext, "kit"));
                                    var assayTemplate = DecodeString(navigationContext, "assayTemplate");

                                    // create a new assay
                                    if (string.IsNullOrWhiteSpace(assayTemplate))
                                    {
                                        // When the chosen kit equals this fixed kit id, the assay
                                        // comes from the current instrument's QC assay instead of
                                        // a kit. isQcAssay then gives the tab the QcDesign ribbon
                                        // type later.
                                        var oxySensorKitId = new Guid("{5a7d6b13-d1dd-41e3-bdad-3a638b01d74e}");
                                        if (kitId == oxySensorKitId)
                                        {
                                            assay = ServiceLocator.Current.GetInstance<IXFEServiceProxy>().CurrentInstrument.GetQCAssay(string.Empty, string.Empty); //new id for named qc assay is empty on purpose, as the id will be used as a filename key and named qc file is handled like a regular file - by its filename, not guid.
                                            isQcAssay = true;

                                            // The QC assay gets an OCRExpectedActivity extra
                                            // parameter starting at 0, added through its XfeAssay
                                            // view. The break skips the regular kit path below.
                                            var parameter = new ExtraParameterInfo
                                            {
                                                Name = "OCRExpectedActivity",
                                                Value = 0
                                            };
                                            (assay as XfeAssay).ExtraParameters.Add(parameter);
                                            break;
                                        }

                                        // templateId must be integer text, because int.Parse
                                        // throws otherwise and the general handler closes the
                                        // view.
                                        var templateId = int.Parse(DecodeString(navigationContext, "templateId"));
                                        // See CreateNewAssay: the kit builds the assay and its
                                        // name is made unique among open tabs.
                                        assay = CreateNewAssay(instrumentId, kitId, templateId);
                                        break;
                                    }

                                    // create from template
                                    assay = CreateNewAssayFromTemplate(assayTemplate);
                                    // one reason for null is if the user selects cancel from the "are you sure" dialog.
                                    if (assay == null)
                                    {
                                        // close this view and halt the running of any operations
                                        CloseView(FrameViewType.broken, true);
                                        success = false;
                                    }
                                    break;

                                case ViewOperation.Open:
                                    var assayFileName = DecodeString(navigationContext, "assayFileName");
                                    try
                                    {
                                        var runtime = DecodeString(navigationContext, "runtime");
                                    }
                                    catch
                                    {
                                    }

                                    // This check runs before opening, so no second tab is created
                                    // for the same file. Instead this new view is closed as broken
                                    // without a save question and the existing tab is brought
                                    // forward.
                                    if (FileManager.IsAssayFileOpen(assayFileName))
                                    {
                                        TraceHelper.WriteInfo("OnNavigatedTo; User tried to select an already opened file.");

                                        DialogService.ShowWarning("File already opened",
                                            "The file you are attempting to open is already open in your session. Please select it from among the assay tabs.",
                                            "Ok");

                                        // close this view and halt the running of any operations
                                        assay = null;
                                        // fileOpenError suppresses the save question. Because this
                                        // view model has no assay, ValidCloseView's broken branch
                                        // is the one that selects its view.
                                        CloseView(FrameViewType.broken, false, true);
                                        ActivateView(assayFileName);
                                        success = false;
                                        break;
                                    }

                                    // attempt to open the file
                                    try
                                    {
                                        //open as read write, if it fails open as read only
                                        assay = FileManager.Open(assayFileName, FileAccess.ReadWrite);
                                        // For a file flagged with a changed KVolume, the user is
                                        // asked through the service proxy. A negative answer
                                        // closes the file and abandons the tab. Otherwise the
                                        // plate KVolume is set to 1.41 and the file is saved at
                                        // once, before the tab opens.
                                        if ((assay as XfeAssay).KVolumeChanged)
                                        {
                                            ServiceProxy.DisplayActionMessage("message", false, ClientAttentionRequest.KVolumeOffsetChanged);
                                            if (ServiceProxy.NegativeResponseToActionMessage)
                                            {
                                                FileManager.Close(assay);
                                                // close this view and halt the running of any operations
                                                assay = null;
                                                CloseView(FrameViewType.broken, false, true);
                                                ActivateView(assayFileName);
                                                success = false;
                                                break;
                                            }

                                            (assay as XfeAssay).AssayDataSet.pHDataModifiers.Plate.KVolume = 1.41;
                                            FileManager.Save((IXfeAssay)assay);
                                            break;
                                        }
                                        break;
                                    }
                                    catch (UnauthorizedAccessException ex)
                                    {
                                        //read only file open
                                        TraceHelper.WriteError("OnNavigatedTo; Failed to open file as read write ");
                                        // After access is denied, the error is logged and
                                        // reported, then the same file is opened read-only. A
                                        // failure of that second open is not caught here and
                                        // reaches the outer handlers.
                                        ExceptionHelper.HandleException(ex);
                                        assay = FileManager.Open(assayFileName, FileAccess.Read);
                                        break;
                                    }
                                    catch (XfeFileOpenException)
                                    {
                                        // Handled the same way as the IsAssayFileOpen check above:
                                        // warn, close this view as broken and activate the tab
                                        // that already holds the file.
                                        TraceHelper.WriteInfo("OnNavigatedTo; User tried to select an already opened file.");

                                        DialogService.ShowWarning("File already opened",
                                            "The file you are attempting to open is already open in your session. Please select it from among the assay tabs.",
                                            "Ok");

                                        // close this view and halt the running of any operations
                                        assay = null;
                                        CloseView(FrameViewType.broken, false, true);
                                        ActivateView(assayFileName);
                                        success = false;
                                        break;
                                    }
                                // The file is opened read-only, cloned through the serializer, and
                                // the original is closed without saving and disposed, so only the
                                // in-memory clone remains.
                                case ViewOperation.Run:
                                case ViewOperation.Copy:
                                    assayFileName = DecodeString(navigationContext, "assayFileName");
                                    var originalAssay = FileManager.Open(assayFileName, FileAccess.Read, true);
                                    assay = XfeAssaySerializer.Clone(originalAssay);
                                    FileManager.Close(originalAssay, false);
                                    originalAssay.Dispose();

                                    // A template clone gets a fresh GUID string as its FileName,
                                    // so it no longer points at the template file.
                                    if (assay.IsTemplate)
                                    {
                                        assay.FileName = Guid.NewGuid().ToString();
                                    }

                                    // For templates, the view showing the original file name is
                                    // closed and the method returns early. This skips the header
                                    // refresh, base.OnNavigatedTo and the tab announcement.
                                    if (assay.IsTemplate)
                                    {
                                        CloseView(assayFileName);
                                        return;
                                    }

                                    // For a run, this view model takes the clone and any tab open
                                    // on the original file is closed with the switch-to-run flag.
                                    // success is cleared so no design tab is announced. The
                                    // controller then starts the clone, and
                                    // AssayExecutionInitiatedEvent carries its file name.
                                    SetAssay(assay);
                                    CloseView(assayFileName, true);
                                    success = false;

                                    InstrumentController.StartAssay(assay);
                                    EventAggregator.GetEvent<AssayExecutionInitiatedEvent>().Publish(assay.FileName);
                                    break;

                                case ViewOperation.Template:
                                    // isLocked is true only when the parameter is exactly the text
                                    // 1.
                                    var isLocked = DecodeString(navigationContext, "isLocked") == "1";
                                    var template = DecodeString(navigationContext, "assayTemplate");
                                    
                                    // A locked request without a template path builds a new assay
                                    // from the instrument named by device and marks it locked and
                                    // as a built-in template.
                                    if (isLocked && string.IsNullOrWhiteSpace(template))
                                    {
                                        // open the locked built-in template
                                        instrumentId = Guid.Parse(DecodeString(navigationContext, "device"));
                                        assay = AppAndInstrumentLocator.GetInstrument(instrumentId).CreateAssay();
                                        assay.IsLocked = true;
                                        assay.IsSeahorseTemplate = true;
                                    }
                                    else
                                    {
                                        // view/edit the assay template
                                        assay = FileManager.Open(template, FileAccess.ReadWrite);
                                        // Assigning the requested path as FileName also makes
                                        // IsNavigationTarget's Template comparison match this view
                                        // on later navigations.
                                        assay.FileName = template; // fix MOE-4757 - edited Mito Stress qc template does not show update from Create Experiment
                                    }
                                    break;
                            }
                        }
                    }

                    if (assay != null)
                    {
                        // SetAssay runs on a task started through Task.Factory, so it may finish
                        // after the code below. The announcement therefore reads the local assay
                        // and not Assay.
                        Task.Factory.StartNew(() =>
                        {
                            SetAssay(assay);
                        });
                    }
                    else
                    {
                        success = false;
                    }

                    if (success)
                    {
                        TraceHelper.WriteInfo("OnNavigatedTo; Add View Start");
                        {
                            // Each announced tab gets a new identifier, which is also raised
                            // through TabGuid's change notification.
                            TabGuid = Guid.NewGuid();
                            var type = RibbonTabType.Design;
                            if(isQcAssay) type = RibbonTabType.QcDesign;
                            var createdTime = assay.CreatedOn.Value;
                            // The extension is lowercased so the checks below ignore case:
                            // RUN1.XFLR counts as .xflr.
                            var extension = Path.GetExtension(assay.FileName).ToLower();
                            var icon = GetInstrumentIcon(assay);
                            var showAtmPressureFix = false;
                            // The atmospheric-pressure fix option is offered on the tab only when
                            // the assay's environment modifiers ask for it.
                            if ((assay as XfeAssay).AssayDataSet.EnvironmentDataModifiers.DisplayAtmPressureFixOption)
                            {
                                showAtmPressureFix = true;
                            }

                            // check assay file extension to see if we are openning a run or a report
                            if (extension == ".xflr" || extension == ".asyr" || (extension == ".xfd" && assay.HasRun()))
                            {
                                // Runtime overrides both Design and QcDesign. For example, a .asyr
                                // file, or a .xfd whose assay already has a run, opens as a
                                // runtime tab.
                                type = RibbonTabType.Runtime;
                            }

                            // The tab title is the assay Name plus the extension, so Name Test1
                            // with .xfd gives Test1.xfd. This can differ from ViewHeader, which
                            // uses the file name.
                            var assayViewInjectedArgs = new AssayViewInjectedArgs(TabGuid, assay.Name + extension, type, createdTime, icon, showAtmPressureFix);
                            EventAggregator.GetEvent<AssayViewInjectedEvent>().Publish(assayViewInjectedArgs);
                        }
                    }
                }

                RaisePropertyChanged(() => ViewHeader);
                base.OnNavigatedTo(navigationContext);
            }
            catch (XfeFileNotFoundException ex)
            {
                // Reported through ExceptionHelper, then the view is closed as broken without a
                // save question.
                ExceptionHelper.HandleException(ex);
                DialogService.ShowWarning("File not found", "The file you are attempting to open is no longer available.", "Ok");
                CloseView(FrameViewType.broken, false, true);
            }
            catch (XfeFileOpenException ex)
            {
                // The exception carries the file name, which is used to bring the tab that already
                // has the file to the front.
                ExceptionHelper.HandleException(ex);
                DialogService.ShowWarning("File already open", "The file you are attempting to open is already open.", "Ok");
                CloseView(FrameViewType.broken, false, true);
                //activate the view that the user was trying to open
                ActivateView(ex.FileName);
            }
            catch (IOException ex)
            {
                // This handler runs only for IO errors not matched by the two handlers above,
                // because those are tested first.
                ExceptionHelper.HandleException(ex);
                DialogService.ShowWarning("File in use", "The file you are attempting to open is already in use.", "Ok");
                CloseView(FrameViewType.broken, false, true);
            }
            catch (Exception ex)
            {
                // The general handler shows the exception and closes with default flags, so here
                // the save question is not suppressed by fileOpenError.
                ExceptionHelper.ShowException(ex);
                CloseView(FrameViewType.broken);
            }
        }
        /// <summary>
        /// Prism reuses this view only when it already holds an assay and the request names the
        /// same file. Open compares assayFileName, and Template compares assayTemplate, both
        /// against Assay.FileName with case-sensitive equality. Create, Run, Copy and operations
        /// that do not parse always give false, which makes Prism create a new view.
        /// </summary>
        public override bool IsNavigationTarget(NavigationContext navigationContext)
        {
            var result = false;
            ViewOperation contextOperation;
            if (DecodeString(navigationContext, "operation") != null && Enum.TryParse(DecodeString(navigationContext, "operation"), out contextOperation))
            {
                if (Assay != null)
                {
                    switch (contextOperation)
                    {
                        case ViewOperation.Create:
                            result = false;
                            break;
                        case ViewOperation.Open:
                            var requestedFilename = DecodeString(navigationContext, "assayFileName");
                            result = Assay.FileName == requestedFilename;
                            break;
                        case ViewOperation.Template:
                            var template = DecodeString(navigationContext, "assayTemplate");
                            result = Assay.FileName == template;
                            break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// finds & opens an already open assayfile
        /// </summary>
        /// <param name="assayfilename"></param>
        private void ActivateView(string assayfilename)
        {
            var workspaceRegion = RegionManager.Regions[Regions.WorkspaceRegion.ToString()];
            // tabIndex counts every view in region order, including non-element views and views of
            // other assays, so it equals the activated view's position. For example, a match in
            // the third view gives TabIndex 2.
            var tabIndex = 0;
            foreach (var o in workspaceRegion.Views)
            {
                var ufe = o as FrameworkElement;

                if (ufe == null)
                {
                    tabIndex++;
                    continue;
                }

                var afvm = ufe.DataContext as FrameViewModelBase;

                // File names are compared ignoring case here, unlike IsNavigationTarget. Only the
                // first match is activated, and the break then ends the search.
                if (afvm == null ||
                    afvm.Assay == null ||
                    !String.Equals(afvm.Assay.FileName, assayfilename, StringComparison.OrdinalIgnoreCase))
                {
                    tabIndex++;
                    continue;
                }

                workspaceRegion.Activate(o);
                EventAggregator.GetEvent<AssaySelectionChangeEvent>().Publish(new AssaySelectionChangeEventArgs()
                {
                    Filename = assayfilename,
                    TabIndex = tabIndex
                });
                break;
            }
        }

        /// <summary>
        /// Walks every view in the workspace region and hands each one to the private overload,
        /// which closes only the views ValidCloseView accepts. The save question needs four things:
        /// the type is not monitor, neither blind nor fileOpenError is set, CompareSessionData
        /// reports a difference against this instance's baseline, and the view is one that will be
        /// closed.
        /// </summary>
        protected void CloseView(FrameViewType? typeOfFrame, bool blind = false, bool fileOpenError = false)
        {
            // Both flags are declared once outside the loop, so once set to true they stay true
            // for the later views in the same walk.
            var saveChanges = false;
            var sessionData = false;

            var workspaceRegion = RegionManager.Regions[Regions.WorkspaceRegion.ToString()];

            foreach (var o in workspaceRegion.Views)
            {
                // when asking the user for a save prompt, we only ask if there are changes in the view
                var ufe = o as FrameworkElement;
                if (ufe != null)
                {
                    var afvm = ufe.DataContext as FrameViewModelBase;
                    // The base CompareSessionData returns false, so without an override every view
                    // with a FrameViewModelBase context counts as changed.
                    if (afvm != null && !afvm.CompareSessionData(_originalSessionData))
                    {
                        sessionData = true;
                    }

                    if ((typeOfFrame != FrameViewType.monitor && !blind && !fileOpenError)  && sessionData && ValidCloseView(typeOfFrame, afvm))
                    {
                        saveChanges = DialogService.WarningQuestion("Save Assay", "Save any pending changes to the current assay?", "Yes", "No", true);
                    }
                    CloseView(typeOfFrame, afvm, saveChanges, o);
                }

                // here to catch the FrameViewModelBase only
                var frameViewModelBase = o as FrameViewModelBase;
                if (frameViewModelBase != null)
                {
                    if (!saveChanges)
                    {
                        if (!frameViewModelBase.CompareSessionData(_originalSessionData))
                        {
                            sessionData = true;
                        }

                        if ((typeOfFrame != FrameViewType.monitor && !blind && !fileOpenError) && sessionData)
                        {
                            saveChanges = DialogService.WarningQuestion("Save Assay", "Save any pending changes to the current assay?", "Yes", "No", true);
                        }
                    }

                    CloseView(typeOfFrame, frameViewModelBase, saveChanges, o);
                }
            }
        }

        /// <summary>
        /// Does nothing unless ValidCloseView accepts the pair. The inner block is reached only
        /// through ValidCloseView's Guid-match branch, so Assay here is the same assay as the view
        /// model's. The order is: SaveChanges if saving, close the file with the save flag, commit
        /// if saving, then dispose the view model and the assay.
        /// </summary>
        private void CloseView(FrameViewType? typeOfFrame, FrameViewModelBase assayFrameViewModel, bool saveChanges, object view)
        {
            if (ValidCloseView(typeOfFrame, assayFrameViewModel))
            {
                if (assayFrameViewModel != null && assayFrameViewModel.Assay != null)
                {
                    if (saveChanges)
                    {
                        SaveChanges();
                    }
                    TraceHelper.WriteInfo("CloseView; {0} for {1}", typeOfFrame, assayFrameViewModel.Assay.Name);
                    FileManager.Close(Assay, saveChanges);
                    if (saveChanges)
                    {
                        CommitAssay();
                    }
                    // dispose of the assay frame view model data
                    assayFrameViewModel.Dispose();
                    if (Assay != null)
                    {
                        Assay.Dispose();
                    }
                }

                // The index is found by reference equality in region order and stays -1 if the
                // view is no longer in the region.
                var workspaceViews = RegionManager.Regions[Regions.WorkspaceRegion.ToString()].Views;
                var viewCount = workspaceViews.Count();

                var viewIndex = -1;
                for (var i = 0; i < viewCount; i++)
                {
                    if (workspaceViews.ElementAt(i) == view)
                    {
                        viewIndex = i;
                        break;
                    }
                }

                if (typeOfFrame != FrameViewType.broken) // don't show properties dialog w/ close when file open error
                {
                    EventAggregator.GetEvent<AssayViewRemovedEvent>().Publish(new AssayViewRemovedEventArgs() { ViewIndex = viewIndex, IsSwitchingToRun = false });
                }

                TraceHelper.WriteInfo("CloseView; Removing view from workspace region at index {0} from total view count {1}", viewIndex.ToString(), viewCount.ToString());
                // The view is removed whenever ValidCloseView passed, including broken views for
                // which no removed event was published.
                RegionManager.Regions[Regions.WorkspaceRegion.ToString()].Remove(view);
            }
        }

        /// <summary>
        /// A view qualifies in one of two ways. Either it is a broken close of a view model with no
        /// assay, or its view model's assay has this instance's assay Guid and its frame type
        /// equals the requested one. A null type matches any frame type. For example, CloseView
        /// with design on an assay open in both a design and a monitor frame closes only the design
        /// frame.
        /// </summary>
        private bool ValidCloseView(FrameViewType? typeOfFrame, FrameViewModelBase assayFrameViewModel)
        {
            return (typeOfFrame == FrameViewType.broken && assayFrameViewModel != null && assayFrameViewModel.Assay == null) || //broken frame is supposed to not have an assay associated with this view model app close and when trying to open an already open assay
                   (assayFrameViewModel != null && assayFrameViewModel.Assay != null && Assay != null && assayFrameViewModel.Assay.Guid == Assay.Guid &&
                   (!typeOfFrame.HasValue || typeOfFrame.Value == assayFrameViewModel.TypeOfFrame));
        }

        /// <summary>
        /// Closes every UserControl view whose view model's assay has exactly this FileName,
        /// compared case-sensitively and regardless of frame type. No save question is asked and
        /// the file manager is not asked to close anything. The removed event carries
        /// isSwitchToRuntime, and any exception is logged through ExceptionHelper and ends the
        /// walk.
        /// </summary>
        protected void CloseView(string assayFileName, bool isSwitchToRuntime = false)
        {
            try
            {
                foreach (var v in RegionManager.Regions[Regions.WorkspaceRegion.ToString()].Views)
                {
                    if (v != null)
                    {
                        var uc = v as UserControl;
                        if (uc != null)
                        {
                            if (uc.DataContext != null)
                            {
                                var avm = uc.DataContext as FrameViewModelBase;
                                if (avm != null
                                    && avm.Assay.FileName == assayFileName)
                                {
                                    TraceHelper.WriteInfo("CloseView; Closing view {0} for {1}", v, avm.Assay.Name);

                                    // need view index for TabControl removal mechaism
                                    var workspaceViews = RegionManager.Regions[Regions.WorkspaceRegion.ToString()].Views;
                                    var viewCount = workspaceViews.Count();

                                    var viewIndex = -1;
                                    for (var i = 0; i < viewCount; i++)
                                    {
                                        if (workspaceViews.ElementAt(i) == v)
                                        {
                                            viewIndex = i;
                                            break;
                                        }
                                    }

                                    // The index is computed and published before Remove, while the
                                    // view still occupies that position in the region.
                                    EventAggregator.GetEvent<AssayViewRemovedEvent>().Publish(new AssayViewRemovedEventArgs() { ViewIndex = viewIndex, IsSwitchingToRun = isSwitchToRuntime });

                                    TraceHelper.WriteInfo("CloseView; Removing view from workspace region at index {0} from total view count {1}", viewIndex.ToString(), viewCount.ToString());

                                    RegionManager.Regions[Regions.WorkspaceRegion.ToString()].Remove(v);

                                    // dispose of the assay frame view model data
                                    avm.Dispose();
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion nav

        /// <summary>
        /// Stores the assay as XfeAssay, snapshots its SessionData as the baseline for later close
        /// questions, and subscribes to name changes with a strong reference that Dispose releases.
        /// </summary>
        protected virtual void SetAssay(IXfeAssay assay)
        {
            Assay = assay as XfeAssay;
            _originalSessionData = Assay.SessionData;
            var keepSubscriberReferenceAlive = true;
            EventAggregator.GetEvent<AssayNameChangeEvent>().Subscribe(OnAssayNameChanged, keepSubscriberReferenceAlive);
        }

        /// <summary>
        /// Any name-change event refreshes the header, not only one for this assay, because e is
        /// not inspected.
        /// </summary>
        protected virtual void OnAssayNameChanged(AssayNameChangeEventArgs e)
        {
            try
            {
                if (Assay != null)
                {
                    RaisePropertyChanged(() => ViewHeader);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #region base commands
        /// <summary>
        /// Re-evaluates the three save commands after the base refresh. The cancel and close
        /// commands are not re-raised here.
        /// </summary>
        public override void UpdateCommands()
        {
            base.UpdateCommands();
            SaveAssayCommand.OnCanExecuteChanged();
            SaveAssayAsCommand.OnCanExecuteChanged();
            SaveAssayAsTemplateCommand.OnCanExecuteChanged();
        }
        public virtual void SelectionChanged()
        {
           
        }

        public RelayCommand CancelAssayCommand { get; private set; }
        /// <summary>
        /// True only when a security service is present and grants AssayCancel. A missing service,
        /// or an exception from it, gives false.
        /// </summary>
        public virtual bool CanCancelAssay(object arg)
        {
            var result = false;
            try
            {
                if (SecurityService != null)
                {
                    if (SecurityService.CanDo(Permission.AssayCancel))
                    {
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }
        public virtual void ExecuteCancelAssay(object arg)
        {
            // Cancel is more-or-less a save changes = false close view
            try
            {
                TraceHelper.WriteInfo("ExecuteCancelAssay;");

                // A cancel closes views of this frame type for this assay through the normal path,
                // so a save question can still appear if the session data differs.
                CloseView(TypeOfFrame, false, false);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand SaveAssayCommand { get; private set; }
        /// <summary>
        /// Unlike the other Can methods there is no try/catch, so an exception from the security
        /// service reaches the command.
        /// </summary>
        public virtual bool CanSaveAssay(object arg)
        {
            if (SecurityService == null || !SecurityService.CanDo(Permission.AssaySave))
            {
                return false;
            }

            return true;
        }
        public virtual void ExecuteSaveAssay(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSaveAssay;");

                // An assay with a name is saved and then committed. With a blank name, the save-as
                // path runs only when auto-save is off, so with auto-save on nothing is saved.
                if (!string.IsNullOrWhiteSpace(Assay.Name))
                {
                    FileManager.Save(Assay);
                    CommitAssay();
                }
                else
                {
                    // We are in the realm of auto saving ONLY
                    if (!ConfigurationService.Get<bool>(ConfigurationSetting.AutoSaveAssay))
                    {
                        // If Name is an issue, go directly to the save as dialog
                        ExecuteSaveAssayAs(arg);
                    }
                }

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand SaveAssayAsCommand { get; private set; }
        /// <summary>
        /// Needs both the AssaySaveAs permission and auto-save switched off, matching the condition
        /// under which ExecuteSaveAssay falls back to save-as.
        /// </summary>
        public virtual bool CanSaveAssayAs(object arg)
        {
            var result = false;
            try
            {
                if (SecurityService != null)
                {
                     if (SecurityService.CanDo(Permission.AssaySaveAs) && !ConfigurationService.Get<bool>(ConfigurationSetting.AutoSaveAssay))
                    {
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return result;
        }
        public virtual void ExecuteSaveAssayAs(object arg)
        {
            try
            {
                // For templates, a notice is shown first. The copy is made by the file manager,
                // and the current view is not closed here.
                if (Assay.IsTemplate)
                {
                    DialogService.ShowMessage("This will create an assay, but leave the template designer open", "OK");
                }
                FileManager.SaveAssayAsCopy(Assay, null, string.Empty, null, null);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public RelayCommand SaveAssayAsTemplateCommand { get; private set; }
        /// <summary>
        /// True only when a security service grants AssaySaveAsTemplate. ExecuteSaveAssayAsTemplate
        /// is empty in this class, so subclasses supply the action.
        /// </summary>
        public virtual bool CanSaveAssayAsTemplate(object arg)
        {
            var result = false;
            try
            {
                if (SecurityService != null)
                {
                    if (SecurityService.CanDo(Permission.AssaySaveAsTemplate))
                    {
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }

        private bool CanAccessTemplatesFolder()
        {
            // Reports whether the configured template folder currently exists on disk.
            var di = new DirectoryInfo(ConfigurationService.Get<string>(ConfigurationSetting.TemplateFolder));
            return di.Exists;
        }

        public virtual void ExecuteSaveAssayAsTemplate(object arg)
        {
        }

        public RelayCommand CloseTabViewCommand { get; private set; }
        /// <summary>
        /// True only when a security service grants AssayClose, and errors from the check give
        /// false.
        /// </summary>
        public virtual bool CanCloseTabView(object arg)
        {
            var result = false;
            try
            {
                if (SecurityService != null)
                {
                    if (SecurityService.CanDo(Permission.AssayClose))
                    {
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }
        #endregion base commands
        /// <summary>
        /// Setting this value changes the baseline that CloseView passes to CompareSessionData.
        /// </summary>
        public string OriginalSessionData { get { return _originalSessionData; } set { _originalSessionData = value; } }

        public int SelectedTab
        {
            get { return _selectedTab; }
            set
            {
                // Assigning the current value raises no change notification.
                if (_selectedTab == value)
                {

                    return;
                }
                _selectedTab = value;
                RaisePropertyChanged(() => SelectedTab);
            }
        }

        /// <summary>
        /// Looks up the imported instrument and kit by id and throws a specific exception when
        /// either is absent. It then asks the kit to build the assay for that instrument and
        /// template, and renames it so it does not clash with assays open in other tabs.
        /// </summary>
        private IXfeAssay CreateNewAssay(Guid instrumentId, Guid kitId, int templateId)
        {
            var instrument = Instruments.FirstOrDefault(i => i.Id == instrumentId);

            if (instrument == null) throw new XfeMissingInstrumentException(instrumentId.ToString());

            var kit = Kits.FirstOrDefault(k => k.Id == kitId);

            if (kit == null) throw new XfeKitNotFoundException(kitId);

            TraceHelper.WriteInfo("CreateNewAssay; Adjusting assay for app - {0}:{1}", kit.Name, kit.Id);

            var assay = kit.CreateAssay(instrument, templateId);
            assay.Name = GetUniqueAssayName(assay.Name);

            return assay;
        }

        /// <summary>
        /// Recursive: each clash retries with the next index. From index 1 on, text from the last
        /// underscore (when not at position 0) is cut and _index is appended. Assay clashing with
        /// an open Assay becomes Assay_1, and if that is taken too, it becomes Assay_2. A name that
        /// already has an underscore loses its tail: My_Test first retries as My_1. The name
        /// comparison is case-sensitive.
        /// </summary>
        private string GetUniqueAssayName(string assayName, int index = 0)
        {
            if (index != 0)
            {
                int i = assayName.LastIndexOf('_');
                if (i > 0)
                {
                    assayName = assayName.Remove(i);
                }

                assayName += "_";
                assayName += index.ToString();
            }
            foreach (var v in RegionManager.Regions[Regions.WorkspaceRegion.ToString()].Views)
            {
                if (v != null)
                {
                    var fe = v as FrameworkElement;
                    if (fe != null)
                    {
                        var frameViewModelBase = fe.DataContext as FrameViewModelBase;
                        if (frameViewModelBase != null && frameViewModelBase.Assay != null && frameViewModelBase.Assay.Name == assayName)
                        {
                            return GetUniqueAssayName(assayName, ++index);
                        }
                    }
                }
            }

            return assayName;
        }

        /// <summary>
        /// Refuses when an open view holds a template assay whose Name equals the template path's
        /// file name without extension. For example, templates\Basic.xfd is blocked while a
        /// template named Basic is open. The null return makes OnNavigatedTo close the new view as
        /// broken.
        /// </summary>
        private IXfeAssay CreateNewAssayFromTemplate(string assayTemplate)
        {
            bool isAssayOpenEarlier = false;
            foreach (var v in RegionManager.Regions[Regions.WorkspaceRegion.ToString()].Views)
            {
                if (v != null)
                {
                    var fe = v as FrameworkElement;
                    if (fe != null)
                    {
                        var frameViewModelBase = fe.DataContext as FrameViewModelBase;
                        if (frameViewModelBase != null && frameViewModelBase.Assay != null &&
                            frameViewModelBase.Assay.Name == Path.GetFileNameWithoutExtension(assayTemplate) &&
                            frameViewModelBase.Assay.IsTemplate)
                        {
                            isAssayOpenEarlier = true;
                        }
                    }
                }
            }
            if (isAssayOpenEarlier)
            {
                DialogService.Show("Template Open Error", "This template is already opened.", MessageBoxButton.OK, MessageBoxImage.None);
                TraceHelper.WriteInfo("CreateNewAssayFromTemplate; Create a new assay from template template is opened: " + assayTemplate);
                return null;
            }
            else
            {
                TraceHelper.WriteInfo("CreateNewAssayFromTemplate; Create a new assay from template: " + assayTemplate);
                return FileManager.CreateAssayFromTemplate(assayTemplate);
            }
        }

        /// <summary>
        /// Compares the assay's instrument id as lowercase text with each known instrument id, and
        /// the first match picks the icon resource key. An unknown id returns null, which
        /// OnNavigatedTo passes unchanged into AssayViewInjectedArgs.
        /// </summary>
        public string GetInstrumentIcon(IXfeAssay assay)
        {
            string iconKey = null;
            var instrumentId = assay.Instrument.ToString().ToLower();

            if(instrumentId == InstrumentInfo.Xfe24Id.ToString().ToLower())
            {
                iconKey = "XFE24_ICON";
            }
            else if(instrumentId == InstrumentInfo.Xfe24hId.ToString().ToLower())
            {
                iconKey = "XFE24H_ICON";
            }
            else if(instrumentId == InstrumentInfo.Xfe96Id.ToString().ToLower())
            {
                iconKey = "XFE96_ICON";
            }
            else if(instrumentId == InstrumentInfo.Xfe96hId.ToString().ToLower())
            {
                iconKey = "XFE96H_ICON";
            }
            else if (instrumentId == InstrumentInfo.Xfe8Id.ToString().ToLower())
            {
                iconKey = "XFP_ICON";
            }
            else if (instrumentId == InstrumentInfo.Xfe8HId.ToString().ToLower())
            {
                iconKey = "XFPH_ICON";
            }
            else if (instrumentId == InstrumentInfo.Xfe96PId.ToString().ToLower())
            {
                iconKey = "XFE96P_ICON";
            }
            else if (instrumentId == InstrumentInfo.RalriVikId.ToString().ToLower())
            {
                iconKey = "RALRIVIK_ICON";
            }
            else if (instrumentId == InstrumentInfo.Xfe24PId.ToString().ToLower())
            {
                iconKey = "XF24FLEX_ICON";
            }
            else if (instrumentId == InstrumentInfo.Xfe24PhId.ToString().ToLower())
            {
                iconKey = "XF24FLEXH_ICON";
            }

            return iconKey;
        }

        #region Properties

        /// <summary>
        /// Used only by the locked built-in template path in OnNavigatedTo to reach an instrument
        /// by id.
        /// </summary>
        [Import]
        public IAppAndInstrumentLocator AppAndInstrumentLocator { get; set; }

        /// <summary>
        /// CreateNewAssay searches this imported list for the requested device id.
        /// </summary>
        [ImportMany(typeof(IInstrumentType))]
        public List<IInstrumentType> Instruments { get; set; }

        /// <summary>
        /// CreateNewAssay searches this imported list for the requested kit id.
        /// </summary>
        [ImportMany(typeof(IKit))]
        public List<IKit> Kits { get; set; }

        #endregion Properties

        /// <summary>
        /// Called by the private CloseView before the file is closed when the user chose to save;
        /// empty in this class.
        /// </summary>
        protected virtual void SaveChanges()
        {
        }

        /// <summary>
        /// Returning false means the session data differs. With this base version, CloseView treats
        /// every view as changed and may ask to save, and an override returns true to report no
        /// change and skip the question.
        /// </summary>
        protected virtual bool CompareSessionData(string originalSessionData)
        {
            return false;
        }

        /// <summary>
        /// Called after an explicit save and after a close that saved.
        /// </summary>
        protected virtual void CommitAssay()
        {
            // If we are not explicitly auto saving with networked settings, then this is IRRELEVANT
            if (!ConfigurationService.Get<bool>(ConfigurationSetting.AutoSaveAssay))
            {
                return;
            }

            // This initiates the disk to networked share file copying
            EventAggregator.GetEvent<CommitReadyEvent>().Publish(new CommitReadyEventArgs(Assay.FileName, "Saved by user"));

        }
    }
}
