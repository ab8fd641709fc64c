using Agilent.MassSpectrometry.Compliance;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Regions;
using CommonServiceLocator;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Instruments;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Events.AutomationService;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Abstraction;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Shell.Frames.ViewModel;

namespace MIRONO.Presentation.Shell.ViewModel
{
    /// <summary>
    /// View model for 'new file' dashboard.
    /// </summary>
    [Export(typeof(FileNewViewModel)), PartCreationPolicy(CreationPolicy.Shared)]
    public class FileNewViewModel : DashboardBase, IDisposable
    {
        private int _lastSelectedInstrumentIndex;
        private InstrumentInfo _selectedInstrument;
        [Import]
        private IUserManager _userManager;
        private static IXFEServiceProxy _serviceProxy;
        private bool _isSearchTextEntered;
        private bool _auditTrailReviewed;
        [Import]
        private ITestServiceProvider _testServiceProvider;
        private IXfeAssayFileInfo _selectedTemplate;

        [Import]
        protected static IXFEServiceProxy ServiceProxy
        {
            get
            {
                return _serviceProxy ??
                       (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>());
            }
            set { _serviceProxy = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileNewViewModel"/> class.
        /// </summary>
        public FileNewViewModel()
        {
            _sortMode = TemplateSortMode.Name;

            CreateAssayCommand = new RelayCommand(ExecuteCreateAssay, CanCreateAssay);
            ImportAssayTemplateCommand = new RelayCommand(ExecuteImportAssayTemplateCommand, CanImportAssayTemplateCommand);
            ExportAssayTemplateCommand = new RelayCommand(ExecuteExportAssayTemplateCommand, CanExportAssayTemplateCommand);
            RemoveTemplateCommand = new RelayCommand(ExecuteRemoveTemplateCommand, CanRemoveTemplateCommand);
            DuplicateTemplateCommand = new RelayCommand(ExecuteDuplicateTemplateCommand, CanDuplicateTemplateCommand);
            EditTemplateCommand = new RelayCommand(ExecuteEditTemplate, CanEditTemplate);
            ClearSearchCommand = new RelayCommand(ExecuteClearSearch, CanClearSearch);
            ViewAuditTrailCommand = new RelayCommand(ExecuteViewAuditTrail, CanViewAuditTrail);
            CloseAuditTrailViewCommand = new RelayCommand(ExecuteCloseAuditTrailView, CanCloseAuditTrailView);
        }

        /// <summary>
        /// Gets or sets the selected instrument.
        /// </summary>
        /// <value>The selected instrument.</value>
        public InstrumentInfo SelectedInstrument
        {
            get { return _selectedInstrument; }
            set
            {
                if (_selectedInstrument == value) return;
                // Only the selected instrument's reference changes; the order of
                // AvailableInstruments is left alone. The index is stored so that Load can select
                // the same slot again after a reload. IndexOf gives -1 when the value is null or
                // not in the list.
                _selectedInstrument = value;

                // AvailableTemplates depends on the selected instrument, so the list has to be
                // raised together with the selection.
                _lastSelectedInstrumentIndex = AvailableInstruments.IndexOf(_selectedInstrument);

                RaisePropertyChanged(() => SelectedInstrument);
                RaisePropertyChanged(() => AvailableTemplates);

                UpdateCommands();
            }
        }

        /// <summary>
        /// Gets the available templates.
        /// </summary>
        public List<IXfeAssayFileInfo> AvailableTemplates
        {
            get
            {
                if (SelectedInstrument == null || SelectedInstrument.Templates == null)
                {
                    return null;
                }

                // The list is copied so that filtering and sorting never reorder or shrink the
                // instrument's own Templates collection.
                List<IXfeAssayFileInfo> templates = SelectedInstrument.Templates.ToList();

                if (!string.IsNullOrWhiteSpace(_searchText))
                {
                    // The match is a case-insensitive substring match. A template whose Name is
                    // null throws here.
                    templates = templates.Where(a => a.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                if (_sortMode == TemplateSortMode.Date)
                {
                    // Locked templates always sort first, then Seahorse templates, and only then
                    // the chosen key. In date mode the newest template comes first within each
                    // group.
                    return templates.OrderByDescending(t => t.IsLocked).ThenByDescending(t => t.IsSeahorseTemplate).ThenByDescending(t => t.LastChange).ToList();
                }

                //Default sort state is alphabetical
                return templates
                    .OrderByDescending(t => t.IsLocked)
                    .ThenByDescending(t => t.IsSeahorseTemplate)
                    .ThenBy(t => t.Name)
                    .ToList();
            }
        }

        /// <summary>
        /// Initializes the view model events.
        /// </summary>
        /// <remarks>
        /// Uses to understand what is required to get and subscribe to events.
        /// </remarks>
        protected override void InitializeEvents()
        {
            base.InitializeEvents();

            // The subscriptions hold strong references, so the aggregator keeps this shared
            // instance alive. Dispose has to unsubscribe each handler explicitly.
            const bool keepSubscriberReferenceAlive = true;

            // Cache updates arrive on a background thread. Load and AddTemplate marshal themselves
            // back to the UI thread through NeedInvoke.
            EventAggregator.GetEvent<AssayCacheUpdatedEvent>().Subscribe(
                OnFileCacheUpdated,
                ThreadOption.BackgroundThread,
                keepSubscriberReferenceAlive);

            EventAggregator.GetEvent<AutomationStateChangeEvent>().Subscribe(
                OnAutomationStateChangeEvent,
                keepSubscriberReferenceAlive);

            EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(
                OnSystemStatusChanged,
                keepSubscriberReferenceAlive);

            EventAggregator.GetEvent<TestStatusChangedEventBackground>().Subscribe(
                OnTestStatusChange,
                ThreadOption.UIThread,
                keepSubscriberReferenceAlive);
        }

        public override void Dispose()
        {
            try
            {
                // Every event subscribed in InitializeEvents has to be unsubscribed here before
                // base.Dispose runs.
                EventAggregator.GetEvent<AssayCacheUpdatedEvent>().Unsubscribe(OnFileCacheUpdated);
                EventAggregator.GetEvent<SystemStatusChangeEvent>().Unsubscribe(OnSystemStatusChanged);
                EventAggregator.GetEvent<AutomationStateChangeEvent>().Unsubscribe(OnAutomationStateChangeEvent);
                EventAggregator.GetEvent<TestStatusChangedEventBackground>().Unsubscribe(OnTestStatusChange);
                base.Dispose();
            }
            catch (Exception error)
            {
                error.HandleException();
            }
        }

        private void OnSystemStatusChanged(SystemStatusChange systemStatusChange)
        {
            // A hardware fault change can alter the icon and the enabled state, so both bindings
            // are refreshed.
            if (systemStatusChange.Status == SystemStatusChangeEventType.HardwareFaultChange)
            {
                RaisePropertyChanged(() => Icon);
                RaisePropertyChanged(() => Enabled);
            }
        }

        /// <summary>
        /// Gets or sets whether the search text is empty or not
        /// </summary>
        public bool IsSearchTextEntered
        {
            get { return _isSearchTextEntered; }
            set
            {
                if (_isSearchTextEntered == value)
                {
                    return;
                }

                _isSearchTextEntered = value;
                RaisePropertyChanged(() => IsSearchTextEntered);
            }
        }

        /// <summary>
        /// Gets or sets whether the Audit Trail has been reviewed
        /// </summary>
        public bool AuditTrailReviewed
        {
            get { return _auditTrailReviewed; }
            set
            {
                // There is no equality guard here, so every assignment raises a change
                // notification, even when the value is the same.
                _auditTrailReviewed = value;
                RaisePropertyChanged(() => AuditTrailReviewed);
            }
        }

        /// <summary>
        /// Called when [file cache updated].
        /// </summary>
        /// <param name="obj">The obj.</param>
        private void OnFileCacheUpdated(DateTime obj)
        {
            try
            {
                // Load rebuilds every instrument's template list from scratch, so a cache update
                // never leaves stale entries behind.
                Load();
            }
            catch (Exception error)
            {
                error.HandleException();
            }
        }

        #region Interface and abstract members overloads

        /// <summary>
        /// Updates the supported commands.
        /// </summary>
        /// <remarks>
        /// Some of our commands enablement depends on events being fired.
        /// We should update commands CanExecute when the event arrives.
        /// </remarks>
        public override void UpdateCommands()
        {
            try
            {
                // Only the template commands depend on the selection and on events. Clear search
                // and the audit trail commands always return true, so they are not refreshed here.
                CreateAssayCommand.OnCanExecuteChanged();
                EditTemplateCommand.OnCanExecuteChanged();
                ImportAssayTemplateCommand.OnCanExecuteChanged();
                ExportAssayTemplateCommand.OnCanExecuteChanged();
                RemoveTemplateCommand.OnCanExecuteChanged();
                DuplicateTemplateCommand.OnCanExecuteChanged();
                base.UpdateCommands();
            }
            catch (Exception error)
            {
                error.HandleException();
            }
        }

        /// <summary>
        ///     Loads the collection of instrument based on
        ///     the intruments available from the data contexts.
        /// </summary>
        protected override void Load()
        {
            try
            {
                ///
                /// Seahorse Note - The FileManager and Configuraiton Service apparently
                /// are not available until after some other class has had an opportunity
                /// to create them first. This game or race initialization sequences is
                /// why these checks are needed. Waiting a while seems to resolve the issue.
                /// i.e. this routine gets called back unil the classes exists.
                ///
                if (FileManager == null || ConfigurationService == null)
                {
                    // Returning early is harmless here, because Load is called again later, for
                    // example on the next cache update.
                    return;
                }

                // Instrument template lists are bound to the UI, so the rest of this method must
                // run on the dispatcher thread.
                if (NeedInvoke)
                {
                    BeginInvoke(Load);
                    return;
                }

                // Sort and view modes are read from persisted configuration as ints and cast to
                // enums. An unknown int becomes an unnamed enum value, and that value falls
                // through to name sort.
                _sortMode = (TemplateSortMode)ConfigurationService.Get<int>(ConfigurationSetting.DesignSortMode);
                _listViewState = (TemplateViewMode)ConfigurationService.Get<int>(ConfigurationSetting.DesignViewMode);

                //Seed initial machine
                string controller = XfeSettings.ControllerName;
                // If the controller name is not one of the two known names, machine stays empty
                // and the previous index is kept.
                string machine = "";
                switch (controller)
                {
                    case "controllerxfe_96p":
                        machine = "Seahorse XF Pro";
                        break;
                    case "controllerxfe_24p":
                        machine = "Seahorse XF Flex";
                        break;
                }
                
                if (machine.Length > 0)
                {
                    int index = 0;
                    foreach (InstrumentInfo instrumentInfo in AvailableInstruments)
                    {
                        if (instrumentInfo.InstrumentName == machine)
                        {
                            // The index is the position of the instrument whose name matches the
                            // controller. It is used only when nothing is selected yet.
                            _lastSelectedInstrumentIndex = index;
                            break;
                        }
                        index++;
                    }
                }

                // Templates are cleared before they are repopulated. Kit templates are added
                // first, then the file manager's templates, and AddTemplate drops any later entry
                // whose file name is already present.
                foreach (InstrumentInfo instrument in AvailableInstruments)
                {
                    if (instrument.Templates == null)
                    {
                        instrument.Templates = new List<IXfeAssayFileInfo>();
                    }

                    instrument.Templates.Clear();

                    foreach (IKit kit in Kits)
                    {
                        // When no device matches the instrument, a null device is passed to the
                        // kit.
                        IInstrumentType device = Devices.FirstOrDefault(d => d.Id == instrument.Id);
                        kit.GetTemplates(device, AddTemplate);
                    }
                }

                // int.MaxValue puts no limit on how many templates are returned.
                FileManager.GetTemplates(int.MaxValue, AddTemplate);

                // An existing selection is kept across reloads. The stored index is assumed to be
                // valid for the current list.
                if (AvailableInstruments != null && AvailableInstruments.Count > 0 && SelectedInstrument == null)
                {
                    SelectedInstrument = AvailableInstruments[_lastSelectedInstrumentIndex];
                }
            }
            catch (Exception error)
            {
                error.HandleException();
            }
        }

        /// <summary>
        /// This is the callback for both kit and file-manager template queries. The exception
        /// argument is not checked, so files is assumed to be non-null.
        /// </summary>
        private void AddTemplate(List<IXfeAssayFileInfo> files, Exception e)
        {
            try
            {
                if (NeedInvoke)
                {
                    // The callback may arrive on a worker thread. Its arguments are captured and
                    // the call is replayed on the UI thread.
                    BeginInvoke(() => AddTemplate(files, e));
                    return;
                }

                foreach (InstrumentInfo instrument in AvailableInstruments)
                {
                    foreach (IKit kit in Kits)
                    {
                        // ReSharper disable once LoopCanBeConvertedToQuery
                        foreach (IXfeAssayFileInfo file in files)
                        {
                            try
                            {
                                // A file is added only to the instrument and kit it names, so each
                                // file lands in at most one instrument per matching kit.
                                if (file.Instrument == instrument.Id && kit.Id == file.Kit)
                                {
                                    // Entries with a null FileName always get in. Otherwise the
                                    // file name is the key that prevents duplicates.
                                    if (file.FileName == null ||
                                        instrument.Templates.All(f => f.FileName != file.FileName))
                                    {
                                        instrument.Templates.Add(file);
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                // A bad file is reported and skipped without aborting the rest of
                                // the batch.
                                ex.ShowException();
                            }
                        }

                    }
                }

                RaisePropertyChanged(() => AvailableTemplates);


            }
            catch (Exception error)
            {
                error.HandleException();
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Gets or sets the edit template command.
        /// </summary>
        /// <value>
        /// The edit template command.
        /// </value>
        public RelayCommand EditTemplateCommand { get; private set; }

        /// <summary>
        /// Determines whether this instance [can edit template] the specified argument.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns>
        ///   <c>true</c> if this instance [can edit template] the specified argument; otherwise, <c>false</c>.
        /// </returns>
        public bool CanEditTemplate(object arg)
        {
            bool result = false;
            try
            {
                return SelectedTemplate != null;
            }
            catch (Exception error)
            {
                error.HandleException();
            }
            return result;
        }

        /// <summary>
        /// Executes the edit template.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public void ExecuteEditTemplate(object arg)
        {
            // Editing reuses the create-assay path, which opens the designer in NewAssay mode.
            ExecuteCreateAssay(arg);
        }

        /// <summary>
        /// Executes the new template command.
        /// </summary>
        public void ExecuteNewTemplate()
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteNewTemplate;");

                var vm = new SaveTemplateViewModel
                {
                    Name = "New Template",
                    Author = "",
                    Description = ""
                };

                DialogService.LaunchDialog<ISaveTemplateView>(vm);

                // A blank name means the dialog was cancelled or left empty, and nothing is
                // created.
                if (!string.IsNullOrWhiteSpace(vm.Name))
                {
                    //check for unique template name
                    var templates = SelectedInstrument.Templates.ToList();
                    // The name check covers only the selected instrument's templates and is
                    // case-insensitive.
                    var dupes = templates.Where(a => a.Name.Equals(vm.Name, StringComparison.OrdinalIgnoreCase)).ToList();

                    if (dupes.Count > 0)
                    {
                        DialogService.ShowWarning("Duplicate Template Name",
                            "A template already exists with the same name. Please choose a new name or delete the existing template before saving.", "Ok");
                        return;
                    }

                    //Create the New Template File
                    dupes = templates.Where(a => a.Name.Equals("New Template", StringComparison.OrdinalIgnoreCase)).ToList();
                    // The new file is cloned from an existing template named "New Template".
                    // Without one on this instrument, creation stops.
                    if (dupes.Count < 1)
                    {
                        DialogService.ShowWarning("Error new template",
                            "A template could not be created. Please choose a new name.", "Ok");
                        return;
                    }

                    // The source is opened read-only because it is only copied under the new name.
                    IXfeAssay assay = FileManager.Open(dupes[0].FileName, FileAccess.Read, true, false);

                    FileManager.SaveAssayAsTemplate(assay, vm.Name, vm.Author, vm.Description, false, false);

                    // Disposing the assay releases the source file before the designer opens the
                    // copy.
                    assay.Dispose();


                    //Open the New Template File
                    var prefix = ConfigurationService.Get<bool>(ConfigurationSetting.EnhancedComplianceEnabled)
                                   ? ConfigurationService.Get<string>(ConfigurationSetting.ComplianceTemplateFileStorePrefix)
                                   : ConfigurationService.Get<string>(ConfigurationSetting.TemplatesDirectory);

                    // The saved file's path is rebuilt from the compliance store prefix, or from
                    // the templates directory when compliance is off, plus the name with the .asyt
                    // extension.
                    string assayPath = Path.Combine(prefix, $"{vm.Name}.asyt");

                    //Launch Designer
                    var properties = new Dictionary<string, string>
                    {
                        {"operation", ViewOperation.Template.ToString()},
                        {"device", SelectedTemplate.Instrument.ToString()},
                        {"kit", SelectedTemplate.Kit.ToString()},
                        {"assayTemplate", assayPath}
                    };

                    // The designer is chosen from SelectedTemplate, not from the newly saved file,
                    // so a template must be selected at this point.
                    AddView(Regions.Dashboard, GetDesigner(SelectedTemplate.Kit, SelectedTemplate.TemplateId), properties);
                }
            }
            catch (Exception error)
            {
                error.HandleException();
            }
        }


        /// <summary>
        /// Gets or sets the create assay command.
        /// </summary>
        public RelayCommand CreateAssayCommand { get; private set; }

        /// <summary>
        /// Determines whether this instance [can create assay] the specified argument.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns>
        ///   <c>true</c> if this instance [can create assay] the specified argument; otherwise, <c>false</c>.
        /// </returns>
        public bool CanCreateAssay(object arg)
        {
            // With no security service, no permission can be checked, so the command stays
            // disabled.
            if (SecurityService == null)
            {
                return false;
            }

            //Check for permissions to Create Files
            if (!SecurityService.CanDo(Permission.NewFile))
            {
                return false;
            }

            if (SelectedTemplate == null) return false;

            return true;
        }

        /// <summary>
        /// Executes the create assay.
        /// </summary>
        public void ExecuteCreateAssay(object arg)
        {
            try
            {
                WaitCursor.Show();

                TraceHelper.WriteInfo("ExecuteCreateAssay;");

                var properties = new Dictionary<string, string>
                {
                    { "operation", ViewOperation.Create.ToString() },
                    { "kit", SelectedTemplate.Kit.ToString() },
                    { "device", SelectedTemplate.Instrument.ToString() },
                    { "assayTemplate", SelectedTemplate.FileName },
                    { "templateId", SelectedTemplate.TemplateId.ToString() }
                };

                // GetDesigner throws when the template's kit is not installed, and that exception
                // ends up in the catch below.
                AddView(Regions.Dashboard, GetDesigner(SelectedTemplate.Kit, SelectedTemplate.TemplateId), properties);
            }
            catch (Exception error)
            {
                error.ShowException();
            }
        }

        public bool LoadTemplateFromName(string templateName)
        {
            // Automation can call this from a background thread. In that case the method returns
            // true before the lookup has actually run.
            if (NeedInvoke)
            {
                BeginInvoke(() => LoadTemplateFromName(templateName));
                return true;
            }

            IXfeAssayFileInfo template = null;
            // AvailableTemplates is already filtered by the current search text and instrument. A
            // template hidden by the search is therefore not found. The name comparison ignores
            // case.
            foreach (IXfeAssayFileInfo tf in AvailableTemplates)
            {
                if (string.Compare(tf.Name, templateName, true) == 0)
                {
                    template = tf;
                    break;
                }
            }

            if (template == null)
            {
                return false;
            }

            var properties = new Dictionary<string, string>
            {
                { "operation", ViewOperation.Create.ToString() },
                { "kit", template.Kit.ToString() },
                { "device", template.Instrument.ToString() },
                { "assayTemplate", template.FileName },
                { "templateId", template.TemplateId.ToString() }
            };

            AddView(Regions.Dashboard, GetDesigner(template.Kit, template.TemplateId), properties);

            return true;
        }

        /// <summary>
        /// Verifies the file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>TRUE if the file can be open, otherwise false.</returns>
        private bool VerifyFile(string fileName)
        {
            // An extension of ".ASY" is also recognised, because it is lowered first. A null
            // extension becomes empty.
            string ext = Path.GetExtension(fileName);
            string extension = "";
            if (ext != null)
            {
                extension = ext.ToLower();
            }

            if (extension.Equals(".asy"))
            {
                TraceHelper.WriteError("Unsupported File Format", "This file format is no longer supported within Wave.  Please go to www.agilent.com for more information on how to convert these files.");
                return false;
            }

            IXfeAssayFileInfo info = FileManager.GetAssayInfo(fileName);
            if (info != null)
            {
                // A missing instrument always blocks the file from opening.
                if (Devices.All(d => d.Id != info.Instrument))
                {
                    TraceHelper.WriteWarning("VerifyFile; Device does not exists {0}", info.Instrument);
                    DialogService.Show("Instrument not installed",
                                       "The 'Instrument' required to open this file can not be located on this machine.  Please go to www.agilent.com for details on how to download the required files.");
                    return false;
                }

                if (Kits.All(k => k.Id != info.Kit))
                {
                    TraceHelper.WriteWarning("VerifyFile; Kit does not exists {0}", info.Kit);
                    // A missing kit blocks the file only when the user answers yes. Answering no
                    // lets it continue to open.
                    if (DialogService.Question("App not installed",
                                               "The 'App' required to open this file cannot be located on this machine.  Please go to www.agilent.com for details on how to download the required files."))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private Type GetDesigner(Guid id, int template)
        {
            // Kits are matched by Guid, and the first match wins.
            IKit kit = Kits.FirstOrDefault(g => g.Id == id);
            if (kit != null)
            {
                return kit.GetDesignView(template);
            }
            // A missing kit is signalled by an exception rather than a null view type.
            throw new XfeKitNotFoundException(id);
        }

        #endregion

        #region File

        /// <summary>
        /// Gets or sets the import assay template command.
        /// </summary>
        public RelayCommand ImportAssayTemplateCommand { get; private set; }
        /// <summary>
        /// Determines whether this instance [can import assay template command] the specified argument.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns>
        ///   <c>true</c> if this instance [can import assay template command] the specified argument; otherwise, <c>false</c>.
        /// </returns>
        public bool CanImportAssayTemplateCommand(object arg)
        {
            if (SecurityService == null || !SecurityService.CanDo(Permission.ImportTemplate))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether this instance [can access templates folder].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance [can access templates folder]; otherwise, <c>false</c>.
        /// </returns>
        private bool CanAccessTemplatesFolder()
        {
            DirectoryInfo dirInfo = new DirectoryInfo(ConfigurationService.Get<string>(ConfigurationSetting.TemplatesDirectory));
            return dirInfo.Exists;
        }

        /// <summary>
        /// Executes the import assay template command.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public void ExecuteImportAssayTemplateCommand(object arg)
        {
            try
            {
                // Only .asyt files can be picked in the dialog. The file name is still not checked
                // against that filter after picking.
                string assayFilterString = String.Format("XFe Assay Template (*{0})|*{1}", ".asyt", ".asyt");

                var dlg = new OpenFileDialog
                {
                    Multiselect = true,
                    Filter = assayFilterString,
                    Title = "Import Assay Template"
                };

                bool? result = dlg.ShowDialog();

                // ShowDialog returns null or false on cancel. A null result still gets past the
                // first check and relies on FileNames being empty.
                if (result == false || dlg.FileNames.Length < 1)
                {
                    return;
                }

                foreach (string fileName in dlg.FileNames)
                {
                    if (string.IsNullOrWhiteSpace(fileName))
                    {
                        continue;
                    }

                    // The wait cursor is shown once per file.
                    WaitCursor.Show();

                    IXfeAssay template = FileManager.Open(fileName, FileAccess.Read, true, false);
                    //If the selected instrument can't import the template, select a an instrument that can
                    SelectConvertibleInstrument(template.Instrument);

                    //If the template isn't for the currently selected instrument
                    if (!IsInstrumentCompatible(template.Instrument))
                    {
                        //If the instrument is unavailable
                        if (AvailableInstruments.All(i => i.Id != template.Instrument))
                        {
                            DialogService.ShowWarning("Missing Device", "The device required to use this template is not currently installed on this machine, please install the device then try again", "Ok");
                            // Any failure here returns and stops the whole batch. Files imported
                            // earlier in the loop stay imported.
                            return;
                        }

                        //If the kit is unavailable
                        if (Kits.All(k => k.Id != template.AppId))
                        {
                            DialogService.ShowWarning("Missing App", "The app required to use this template is not currently installed on this machine, please install the app then try again", "Ok");
                            return;
                        }

                        if (!DialogService.Question("Import Template", "This template is not for the current Instrument Template View selected.  Do you want to import the template to the Instrument Template View that matches the template?"))
                        {
                            return; //Quit and don's select instrument
                        }

                        // The selection is switched to the template's own instrument, so the
                        // conversion step below compares against that instrument.
                        SelectedInstrument = AvailableInstruments.FirstOrDefault(i => i.Id == template.Instrument);
                    }

                    // The order matters. The file is imported first, then its type is normalised,
                    // and only then is it converted to the selected instrument.
                    FileManager.ImportAssayTemplate(fileName); //Move the template for another location to the local machine
                    FileManager.ConvertAssayTemplateToUserTemplate(fileName); //Make sure the template's type is fixed in case it's meant for Compliant Template mode

                    //Finally, convert the template to the selected instrument type if necessary
                    if (IsConvertible(template.Instrument))
                    {
                        FileManager.ConvertAssayTemplateToInstrument(fileName, SelectedInstrument.Id);
                    }
                }
            }
            catch (Exception error)
            {
                error.HandleException();
            }
        }

        private bool IsInstrumentCompatible(Guid id)
        {
            // An exact instrument match is always compatible.
            if (SelectedInstrument.Id == id)
            {
                return true;
            }
            // The remaining pairs accept a template from the older or hybrid id on the matching
            // Pro selection. The relation is one-way: the reverse pairing is not accepted.
            if (SelectedInstrument.Id == InstrumentInfo.RalriVikId && id == InstrumentInfo.Xfe96hId)
            {
                return true; //Pro & Hybrid
            }
            if (SelectedInstrument.Id == InstrumentInfo.Xfe96PId && id == InstrumentInfo.Xfe96Id)
            {
                return true; //Extra Credit
            }
            if (SelectedInstrument.Id == InstrumentInfo.Xfe24PhId && id == InstrumentInfo.Xfe24hId)
            {
                return true; //Extra Credit
            }
            if (SelectedInstrument.Id == InstrumentInfo.Xfe24PId && id == InstrumentInfo.Xfe24Id)
            {
                return true; //Extra Credit
            }
            return false;
        }

        private bool IsConvertible(Guid sourceId)
        {
            return IsConvertible(sourceId, SelectedInstrument.Id);
        }

        private bool IsConvertible(Guid sourceId, Guid targetId)
        {
            // Only the 96 to 96P and 24 to 24P conversions exist. Every other pair, including
            // identical ids, returns false.
            if (targetId == InstrumentInfo.Xfe96PId && sourceId == InstrumentInfo.Xfe96Id)
            {
                return true;
            }
            if (targetId == InstrumentInfo.Xfe24PId && sourceId == InstrumentInfo.Xfe24Id)
            {
                return true;
            }
            return false;
        }

        private void SelectConvertibleInstrument(Guid sourceId)
        {
            if (sourceId == SelectedInstrument.Id)
            {
                return; //We're good
            }

            // If the source instrument is installed, nothing is converted. The caller prompts to
            // switch instruments instead.
            if (AvailableInstruments.Any(i => i.Id == sourceId))
            {
                return;
            }

            foreach (InstrumentInfo targetInst in AvailableInstruments)
            {
                if (targetInst.Id == SelectedInstrument.Id)
                {
                    continue; //Don't double check currently selected instrument
                }

                // The first convertible instrument the user accepts wins. If the user declines
                // every one, the selection is unchanged.
                if (IsConvertible(sourceId, targetInst.Id))
                {
                    string message = "This template is not usable by the selected Instrument, but can be used by Instrument '" + targetInst.InstrumentName + "'. Convert the template?";

                    if (DialogService.Question("Import Template", message))
                    {
                        SelectedInstrument = targetInst;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the export assay template command.
        /// </summary>
        public RelayCommand ExportAssayTemplateCommand { get; private set; }

        /// <summary>
        /// Determines whether this instance [can export assay template command] the specified argument.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns>
        ///   <c>true</c> if this instance [can export assay template command] the specified argument; otherwise, <c>false</c>.
        /// </returns>
        public bool CanExportAssayTemplateCommand(object arg)
        {
            if (SecurityService == null)
            {
                return false;
            }

            //Check for permissions to Create Files
            if (!SecurityService.CanDo(Permission.ExportTemplate))
            {
                return false;
            }

            if (SelectedTemplate == null) return false;

            // You cannot export locked templates
            if (SelectedTemplate.IsLocked)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Executes the export assay template command.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public void ExecuteExportAssayTemplateCommand(object arg)
        {
            try
            {

                string templateName = SelectedTemplate.Name;
                if (string.IsNullOrWhiteSpace(templateName))
                {
                    // If the name is blank, a default name with today's date in the local short
                    // format is used.
                    templateName = "AssayTemplate " + DateTime.Now.ToShortDateString();
                }
                string fileName;

                // The file filter label depends only on the instrument name. The extension is
                // .asyt in both cases.
                if ((!string.IsNullOrEmpty(_selectedInstrument.InstrumentName)) && (_selectedInstrument.InstrumentName == "XF HS Mini"))
                {
                    fileName = DialogService.GetSaveFileName("Export Template", "XFp Template|*.asyt", templateName + ".asyt", true);
                }
                else
                {
                    fileName = DialogService.GetSaveFileName("Export Template", "XFe Template|*.asyt", templateName + ".asyt", true);
                }

                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    WaitCursor.Show();
                    FileManager.ExportAssayTemplate(SelectedTemplate.FileName, fileName);
                }
            }
            catch (Exception error)
            {
                error.HandleException();
            }
        }
        #endregion

        #region Other commands

        /// <summary>
        /// Gets or sets the remove template command.
        /// </summary>
        public RelayCommand RemoveTemplateCommand { get; private set; }

        /// <summary>
        /// Determines whether this instance [can remove template command] the specified argument.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns>
        ///   <c>true</c> if this instance [can remove template command] the specified argument; otherwise, <c>false</c>.
        /// </returns>
        public bool CanRemoveTemplateCommand(object arg)
        {
            // In enhanced compliance mode, templates can never be deleted from this dashboard.
            if (ConfigurationService.Get<bool>(ConfigurationSetting.EnhancedComplianceEnabled))
            {
                return false;
            }

            if (SecurityService == null)
            {
                return false;
            }

            //Check for permissions to Create Files
            if (!SecurityService.CanDo(Permission.DeleteTemplate))
            {
                return false;
            }

            if (SelectedTemplate == null) return false;

            // You cannot delete locked or seahorse templates
            if (SelectedTemplate.IsLocked || SelectedTemplate.IsSeahorseTemplate)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Executes the remove template command.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public void ExecuteRemoveTemplateCommand(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteRemoveTemplateCommand;");

                // A template that is open is refused before the user is even asked.
                if (FileManager.IsTemplateFileOpen(SelectedTemplate.FileName))
                {
                    DialogService.ShowWarning("Delete Error", "This template is open. Please close the template before deleting. ", "Ok");
                    return;
                }

                if (DialogService.Question("Remove Design Template", "Are you sure you want to remove this design template?"))
                {
                    // A false return is shown to the user as the file being in use.
                    if (FileManager.RemoveAssayTemplate(SelectedTemplate.FileName) == false)
                    {
                        DialogService.ShowMessage("The file is in use, please close the open template prior to deleting.", "OK");
                    }
                }
            }
            catch (Exception error)
            {
                error.HandleException();
            }
        }

        /// <summary>
        /// Gets or sets the duplicate template command.
        /// </summary>
        public RelayCommand DuplicateTemplateCommand { get; private set; }

        /// <summary>
        /// Determines whether this instance [can duplicate template command] the specified argument.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns>
        ///   <c>true</c> if this instance [can duplicate template command] the specified argument; otherwise, <c>false</c>.
        /// </returns>
        public bool CanDuplicateTemplateCommand(object arg)
        {
            if (SecurityService == null)
            {
                return false;
            }

            //Check for permissions to Create Files
            if (!SecurityService.CanDo(Permission.DuplicateTemplate))
            {
                return false;
            }

            if (SelectedTemplate == null) return false;

            // You cannot duplicate locked templates
            if (SelectedTemplate.IsLocked)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Executes the duplicate template command.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public void ExecuteDuplicateTemplateCommand(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteDuplicateTemplateCommand;");

                var vm = new SaveTemplateViewModel
                {
                    Name = SelectedTemplate.Name,
                    Author = SelectedTemplate.Author,
                    Description = SelectedTemplate.Description
                };

                DialogService.LaunchDialog<ISaveTemplateView>(vm);

                if (!string.IsNullOrWhiteSpace(vm.Name))
                {
                    // Only the source template's own name is rejected as a duplicate. Other
                    // templates with the same name are not checked here.
                    if (string.Equals(SelectedTemplate.Name, vm.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        DialogService.ShowWarning("Duplicate Template Name",
                            "A template already exists with the same name. Please choose a new name or delete the existing template before saving.", "Ok");
                        return;
                    }

                    // The source is opened ReadWrite, and an UnauthorizedAccessException below is
                    // treated as missing directory permissions.
                    IXfeAssay assay = FileManager.Open(SelectedTemplate.FileName, FileAccess.ReadWrite, true, false);

                    FileManager.SaveAssayAsTemplate(assay,
                                                    vm.Name,
                                                    vm.Author,
                                                    vm.Description, false, false);
                }

            }
            catch (UnauthorizedAccessException ex)
            {
                DialogService.ShowWarning("Error in directory permission",
                    "You do not have read and write permissions to the template directory. " + ex.Message, "Ok");
                ex.HandleException();
            }
            catch (Exception error)
            {
                error.HandleException();
            }
        }

        /// <summary>
        /// Gets or sets the clear search command.
        /// </summary>
        public RelayCommand ClearSearchCommand { get; private set; }

        /// <summary>
        /// Determines whether this instance [can clear search] the specified argument.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns>
        ///   <c>true</c> if this instance [can clear search] the specified argument; otherwise, <c>false</c>.
        /// </returns>
        public bool CanClearSearch(object arg)
        {
            return true;
        }

        /// <summary>
        /// Executes the clear search.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public void ExecuteClearSearch(object arg)
        {
            SearchText = string.Empty;
        }

        /// <summary>
        /// Gets or sets the view audit trail command.
        /// </summary>
        public RelayCommand ViewAuditTrailCommand { get; private set; }

        /// <summary>
        /// Determines whether this instance [can view audit trail] the specified argument.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns>
        ///   <c>true</c> if this instance [can view audit trail] the specified argument; otherwise, <c>false</c>.
        /// </returns>
        public bool CanViewAuditTrail(object arg)
        {
            return true;
        }

        /// <summary>
        /// Executes the view audit trail.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public void ExecuteViewAuditTrail(object arg)
        {
            try
            {
                WaitCursor.Show();
                TraceHelper.WriteInfo("ExecuteViewAuditTrail;");

                string fileName = SelectedTemplate.FileName;
                IXfeAssay assay = FileManager.Open(fileName, FileAccess.Read, true, false);

                // Reading the audit trail needs the concrete XfeAssay type. Any other
                // implementation is rejected.
                if (assay == null || assay as XfeAssay == null)
                {
                    MessageBox.Show("There was an error getting the Audit Trail for this file. Please contact Agilent Cell Analysis Technical Support.", "Error");
                    return;
                }

                bool entriesFound = false;
                XfeAssay thisAssay = (XfeAssay)assay;

                // A fresh trail replaces the previous one on every view, so entries from an
                // earlier template never mix in.
                AuditTrail = new AuditTrail();

                //Only display audit trail if there are entries
                if (thisAssay.AuditTrail.Count > 0)
                {
                    // Each newly displayed trail has to be reviewed again before closing it will
                    // write anything back.
                    AuditTrailReviewed = false; //Reset reviewed flag

                    foreach (MIRONO.Infrastructure.Diagnostics.AuditTrailEntry atEntry in thisAssay.AuditTrail)
                    {
                        //Templates show template entries, other files show file entries
                        if (thisAssay.IsTemplate || thisAssay.IsUserTemplate || thisAssay.IsSeahorseTemplate)
                        {
                            if (atEntry.AuditTrailType == EventType.File)
                            {
                                continue;
                            }
                        }
                        else if (atEntry.AuditTrailType == EventType.Template)
                        {
                            continue;
                        }

                        entriesFound = true;

                        Agilent.MassSpectrometry.Compliance.AuditTrailEntry entry = new Agilent.MassSpectrometry.Compliance.AuditTrailEntry
                        {
                            EntryType = atEntry.AuditTrailType.ToString(),
                            EntityVersion = string.Format("{0:F1}", atEntry.EntityVersion),
                            UserName = atEntry.UserId,
                            FullName = atEntry.UserId,
                            ID = atEntry.ID,
                            LocalTime = atEntry.TimeStamp,
                            Category = atEntry.Category,
                            Description = atEntry.Description,
                            Reason = "",
                            SwName = atEntry.SwName,
                            SwVersion = atEntry.SwVersion,
                            InstrumentName = atEntry.InstrumentName,
                            InstrumentType = atEntry.InstrumentType,
                            HostName = atEntry.HostName,
                        };

                        AuditTrail.AddEntry(entry);

                        // AddEntry does not carry the ID or the review fields, so they are copied
                        // onto the entry just added.
                        AuditTrail.AuditTrailEntries.LastOrDefault().ID = atEntry.ID;
                        AuditTrail.AuditTrailEntries.LastOrDefault().IsNew = atEntry.IsNew;
                        AuditTrail.AuditTrailEntries.LastOrDefault().ReviewedBy = atEntry.ReviewedBy;
                        AuditTrail.AuditTrailEntries.LastOrDefault().ReviewTime = atEntry.ReviewTime;
                        AuditTrail.AuditTrailEntries.LastOrDefault().ReviewComment = atEntry.ReviewComment;
                    }

                    //Notify main window that the audit trail view is displayed.
                    EventAggregator.GetEvent<AuditDataFound>().Publish(EventType.Template);
                }

                // This message also covers a trail whose entries were all filtered by type.
                if (!entriesFound)
                {
                    MessageBox.Show("There are no audit trail entries in this file.", "No Entries");
                }
            }
            catch (Exception error)
            {
                error.ShowException();
            }
        }

        /// <summary>
        /// Generates a default audit trail entry to use when creating a new entry
        /// </summary>
        /// <returns></returns>
        public Agilent.MassSpectrometry.Compliance.AuditTrailEntry GenerateDefaultAuditTrailEntry()
        {
            Agilent.MassSpectrometry.Compliance.AuditTrailEntry entry = new Agilent.MassSpectrometry.Compliance.AuditTrailEntry
            {
                EntityName = VersionInfo.FileName, // The exe name
                UserName = _userManager.CurrentUser,
                FullName = _userManager.CurrentUser,
                SwName = VersionInfo.ProductName, 
                SwVersion = VersionInfo.ProductVersion, 
                InstrumentName = ServiceProxy.InstrumentSerial,
            };

            // The instrument type is taken from the first two characters of the serial. A serial
            // shorter than two characters throws. An unknown prefix leaves InstrumentType unset.
            string machineSN = ServiceProxy.InstrumentSerial.Substring(0, 2);
            switch (machineSN)
            {
                case "46":
                    entry.InstrumentType = "XFe24P";
                    break;
                case "45":
                    entry.InstrumentType = "XFe96P";
                    break;
                case "44":
                    entry.InstrumentType = "XFe8";
                    break;
                case "43":
                    entry.InstrumentType = "XFe8";
                    break;
                case "42":
                    entry.InstrumentType = "XFe24";
                    break;
                case "41":
                    entry.InstrumentType = "XFe96";
                    break;
            }

            return entry;
        }

        /// <summary>
        /// Gets or sets the close audit trail view command.
        /// </summary>
        public RelayCommand CloseAuditTrailViewCommand { get; private set; }

        /// <summary>
        /// Determines whether this instance [can close audit trail view] the specified argument.
        /// </summary>
        /// <param name="arg">The argument.</param>
        /// <returns>
        ///   <c>true</c> if this instance [can close audit trail view] the specified argument; otherwise, <c>false</c>.
        /// </returns>
        public bool CanCloseAuditTrailView(object arg)
        {
            return true;
        }

        /// <summary>
        /// Executes the close audit trail view.
        /// </summary>
        /// <param name="arg">The argument.</param>
        public void ExecuteCloseAuditTrailView(object arg)
        {
            // Nothing is saved unless the trail was marked reviewed. The viewer is closed in
            // either case.
            if (AuditTrailReviewed)
            {
                //Grab Audit Trail
                AuditTrail a = AuditTrail;

                TraceHelper.WriteInfo("ExecuteCloseAuditTrailView;");

                string fileName = SelectedTemplate.FileName;
                // The file is opened ReadWrite because the trail is rewritten and saved back to
                // the same path.
                IXfeAssay assay = FileManager.Open(fileName, FileAccess.ReadWrite, true, false);
              
                if (assay == null || assay as XfeAssay == null)
                {
                    MessageBox.Show("There was an error getting the Audit Trail for this file. Please contact Agilent Cell Analysis Technical Support.", "Error");
                    return;
                }
                XfeAssay thisAssay = (XfeAssay)assay;

                //Update existing audit trail. Entries the viewer hides and review entries are kept
                //from the file; the shown ones are cleared and pushed in again from the viewer.
                var isTemplateFile = thisAssay.IsTemplate || thisAssay.IsUserTemplate || thisAssay.IsSeahorseTemplate;
                thisAssay.AuditTrail.RemoveAll(e => !string.Equals(e.Category, "Audit trail review", StringComparison.OrdinalIgnoreCase)
                                                    && e.AuditTrailType != (isTemplateFile ? EventType.File : EventType.Template));
                foreach (Agilent.MassSpectrometry.Compliance.AuditTrailEntry item in a.AuditTrailEntries)      //Push in the new
                {
                    //Skip Review Entries, as their comments will not be added otherwise
                    if (!item.Category.Equals("Audit trail review", StringComparison.OrdinalIgnoreCase))
                    {
                        MIRONO.Infrastructure.Diagnostics.AuditTrailEntry entry = new MIRONO.Infrastructure.Diagnostics.AuditTrailEntry();

                        // The entry keeps the type it was read with (the viewer shows it as its
                        // entry type), so it stays shown wherever it was shown before.
                        entry.AuditTrailType = (EventType)Enum.Parse(typeof(EventType), item.EntryType);

                        entry.UserId = item.UserName;
                        entry.ID = item.ID;
                        entry.TimeStamp = item.LocalTime.DateTime;
                        entry.Category = item.Category;
                        entry.Description = item.Description;
                        entry.SwName = item.SwName;
                        entry.SwVersion = item.SwVersion;
                        entry.InstrumentName = item.InstrumentName;
                        entry.InstrumentType = item.InstrumentType;
                        entry.HostName = item.HostName;
                        entry.IsNew = item.IsNew;
                        // The current user is recorded as the reviewer of any entry that already
                        // has a reviewer. Entries without one stay unreviewed.
                        entry.ReviewedBy = (string.IsNullOrEmpty(item.ReviewedBy)) ? "" : _userManager.CurrentUser;  //Empty user check is in case of track changes and not review
                        // ReviewTime is copied only when the entry has one.
                        if (item.ReviewTime.HasValue)
                        {
                            entry.ReviewTime = item.ReviewTime.Value.DateTime;
                        }
                        entry.ReviewComment = item.ReviewComment;

                        thisAssay.AuditTrail.Add(entry);
                    }
                }

                //Save the file
                FileManager.Save(assay, fileName);
            }

            DisplayAuditTrailViewer = false;
        }
        #endregion

        /// <summary>
        /// Gets or sets the selected template.
        /// </summary>
        public IXfeAssayFileInfo SelectedTemplate
        {
            get { return _selectedTemplate; }
            set
            {
                // Selecting a template refreshes the details panel, the audit trail visibility and
                // the command states.
                if (_selectedTemplate == value) return;
                _selectedTemplate = value;

                RaisePropertyChanged(() => SelectedTemplate);
                RaisePropertyChanged(() => ShowTemplateDetails);
                RaisePropertyChanged(() => ShowAuditTrailViewer);

                UpdateCommands();
            }
        }

        /// <summary>
        /// Gets a value that indicates whether the object is enabled.
        /// </summary>
        /// <remarks>This property is overridden there are conditions outside of the view model controling whether it is enabled.</remarks>
        /// <value>TRUE if the object is enabled; otherwise FALSE.</value>
        public override bool Enabled
        {
            get
            {
                // The dashboard is disabled while tests or automation are running.
                // OnTestStatusChange and OnSystemStatusChanged raise Enabled to refresh it.
                if (_testServiceProvider != null && _testServiceProvider.RunningTests)
                {
                    return false;
                }

                if (AutomationService.IsRunning)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Gets the audit trail.
        /// </summary>
        /// <value>
        /// The audit trail.
        /// </value>
        public AuditTrail AuditTrail { get; private set; }

        /// <summary>
        /// Gets the file audit trail entries.
        /// </summary>
        /// <value>
        /// The file audit trail entries.
        /// </value>
        public List<Agilent.MassSpectrometry.Compliance.AuditTrailEntry> FileAuditTrailEntries { get; set; }

        private string _searchText;
        /// <summary>
        /// Gets or sets the search text used by the kit designs template list.
        /// </summary>
        /// <value>The search text.</value>
        public string SearchText
        {
            get { return _searchText; }
            set
            {
                if (_searchText == value) return;
                _searchText = value;
                RaisePropertyChanged(() => SearchText);
                RaisePropertyChanged(() => AvailableTemplates);
                // A null assignment throws here after the list has already been refreshed, so the
                // clear command uses an empty string instead.
                IsSearchTextEntered = _searchText.Length > 0;
            }
        }

        private TemplateViewMode _listViewState;
        private TemplateSortMode _sortMode;
        private bool _displayAuditTrailViewer;
        /// <summary>
        /// Gets or sets a value indicating whether the templates explorer should be show by list.
        /// </summary>
        public bool ListViewStateList
        {
            get
            {
                return _listViewState == TemplateViewMode.List;
            }
            set
            {
                // The two view flags are mutually exclusive. Setting one to false selects the
                // other, and the choice is persisted as its int value.
                _listViewState = value
                    ? TemplateViewMode.List
                    : TemplateViewMode.Icon;
                ConfigurationService.Set(ConfigurationSetting.DesignViewMode.ToString(), ((int)_listViewState).ToString(), string.Empty);

                RaisePropertyChanged(() => ListViewStateList);
                RaisePropertyChanged(() => ListViewStateIcon);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the templates explorer should be show by icon.
        /// </summary>
        public bool ListViewStateIcon
        {
            get
            {
                return _listViewState == TemplateViewMode.Icon;
            }
            set
            {
                _listViewState = value
                    ? TemplateViewMode.Icon
                    : TemplateViewMode.List;
                ConfigurationService.Set(ConfigurationSetting.DesignViewMode.ToString(), ((int)_listViewState).ToString(), string.Empty);

                RaisePropertyChanged(() => ListViewStateList);
                RaisePropertyChanged(() => ListViewStateIcon);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the templates explorer should be sorted by name.
        /// </summary>
        public bool ListViewSortName
        {
            get
            {
                return _sortMode == TemplateSortMode.Name;
            }
            set
            {
                // The sort flags work the same way. The persisted int is read back by Load.
                _sortMode = value
                    ? TemplateSortMode.Name
                    : TemplateSortMode.Date;
                ConfigurationService.Set(ConfigurationSetting.DesignSortMode.ToString(), ((int)_sortMode).ToString(), string.Empty);

                RaisePropertyChanged(() => ListViewSortName);
                RaisePropertyChanged(() => ListViewSortDate);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the templates explorer should be sorted by date.
        /// </summary>
        public bool ListViewSortDate
        {
            get
            {
                return _sortMode == TemplateSortMode.Date;
            }
            set
            {
                _sortMode = value
                    ? TemplateSortMode.Date
                    : TemplateSortMode.Name;
                ConfigurationService.Set(ConfigurationSetting.DesignSortMode.ToString(), ((int)_sortMode).ToString(), string.Empty);

                RaisePropertyChanged(() => ListViewSortName);
                RaisePropertyChanged(() => ListViewSortDate);
            }
        }

        /// <summary>
        /// Called when [automation state change event].
        /// </summary>
        /// <param name="args">The <see cref="AutomationStateChangeEventArgs" /> instance containing the event data.</param>
        private void OnAutomationStateChangeEvent(AutomationStateChangeEventArgs args)
        {
            AutomationStateChangeEventType state = args.Status;
            string message = args.Data;
            string fullMessage = args.Message;
            TraceHelper.WriteInfo("OnAutomationStateChangeEvent; " + fullMessage);

            switch (state)
            {
                case AutomationStateChangeEventType.LoadTemplate:
                    // For LoadTemplate events, Data holds the template name.
                    if (!LoadTemplateFromName(message))
                    {
                        TraceHelper.WriteError("OnAutomationStateChangeEvent; ERROR! Failed to load the template, please see the log for more details");
                    }
                    break;
            }
        }

        #region ViewModelBase Implementation

        /// <summary>
        /// Called when the implementer is being navigated to.
        /// </summary>
        /// <param name="navigationContext">The navigation context.</param>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            // The instrument parameter must be a Guid string, because Guid.Parse throws on
            // anything else.
            if (DecodeString(navigationContext, "instrument") != null)
            {
                string instrumentId = DecodeString(navigationContext, "instrument");

                foreach (InstrumentInfo i in AvailableInstruments)
                {
                    if (i.Id == Guid.Parse(instrumentId))
                    {
                        SelectedInstrument = i;
                        break;
                    }
                }

                // The template is looked up only after the instrument has been selected, so
                // AvailableTemplates reflects that instrument.
                if (DecodeString(navigationContext, "template") != null)
                {
                    string template = DecodeString(navigationContext, "template");
                    foreach (var t in AvailableTemplates)
                    {
                        if (t.Name == template && t.Instrument == Guid.Parse(instrumentId))
                        {
                            SelectedTemplate = t;
                            break;
                        }
                    }
                }
            }
        }
        #endregion

        private void OnTestStatusChange(TestStatusChange testStatusChange)
        {
            // Handlers can run on a worker thread, so the work is re-queued on the UI thread.
            if (NeedInvoke)
            {
                BeginInvoke(() => OnTestStatusChange(testStatusChange));
                return;
            }

            // BUG: 254356
            if (testStatusChange.Status == TestStatusChangeEventType.TestStop ||
                testStatusChange.Status == TestStatusChangeEventType.TestCrash)
            {
                RaisePropertyChanged(() => Enabled);
            }
        }

        /// <summary>
        /// Sorts the templates appropriately for the assay mode.
        /// </summary>
        /// <remarks>
        /// We don't want to write the configuration service setting in the designer.
        /// </remarks>
        /// <param name="mode">The sort order to apply to the templates.</param>
        public void SortTemplates(TemplateSortMode mode)
        {
            // Unlike the sort flags, this does not persist the mode, and it does not raise the
            // sort flag properties.
            _sortMode = mode;
            RaisePropertyChanged(() => AvailableTemplates);
        }

        /// <summary>
        /// Gets a value indicating whether the template details panel is visible.
        /// </summary>
        /// <value><c>true</c> if a template is currently selected; otherwise, <c>false</c>.</value>
        public bool ShowTemplateDetails
        {
            get { return SelectedTemplate != null; }
        }

        /// <summary>
        /// Gets a value indicating whether or not the Compliance View options are visible.
        /// </summary>
        public bool ShowComplianceView
        {
            get { return ConfigurationService.Get<bool>(ConfigurationSetting.EnhancedComplianceEnabled); }
        }

        /// <summary>
        /// Gets a value indicating whether the Audit Trail Viewer should be displayed or not
        /// </summary>
        public bool ShowAuditTrailViewer
        {
            get
            {
                // The viewer is offered only in compliance mode to users with the file audit
                // permission.
                bool result = false;

                // Compliance mode
                if (SecurityService != null)
                {
                    if (ShowComplianceView && SecurityService.CanDo(Permission.FileAudit))
                    {
                        result = true;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Sets whether or not the user wishes to open the Audit Trail Viewer
        /// </summary>
        public bool DisplayAuditTrailViewer
        {
            get { return _displayAuditTrailViewer; }
            set
            {
                _displayAuditTrailViewer = value;
                RaisePropertyChanged(() => DisplayAuditTrailViewer);
            }
        }

        /// <summary>
        /// Gets FileVersionInfo of this assembly
        /// </summary>
        private FileVersionInfo VersionInfo
        {
            get
            {
                FileVersionInfo myFileVersionInfo = null;

                try
                {
                    // The entry assembly can be null, for example under a host that is not an
                    // executable. The calling assembly is used instead. If anything fails, this
                    // returns null.
                    Assembly myAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
                    myFileVersionInfo = FileVersionInfo.GetVersionInfo(myAssembly.Location);
                }
                catch (Exception error)
                {
                    error.HandleException();
                }

                return myFileVersionInfo;
            }
        }

    }
}
