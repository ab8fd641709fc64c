using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.Practices.Prism.Regions;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.ViewModel;
using CommonServiceLocator;

namespace MIRONO.Presentation.Controls
{
    /// <summary>
    /// Base class for shared common functionality between all ViewModels.
    /// </summary>
    public abstract class ViewModelBase : DependencyObject, IViewModel, IDataErrorInfo, INotifyPropertyChanged, IConfirmNavigationRequest, INavigationAware, IDisposable

    {

        #region Fields

        IRegionManager _regionManager;
        IEventAggregator _eventAggregator;
        
        ISecurityService _securityService;
        protected const string SyvarenClipboardObject = "SyvarenClipboardObject";

        /// <summary>
        /// the UserManager created for this element
        /// </summary>
        IUserManager _userManager;

        /// <summary>
        /// the MessageService created for this element
        /// </summary>
        IDialogService _dialogService;

        /// <summary>
        /// the Report Service for this element
        /// </summary>
        IReportService _reportService;

        /// <summary>
        /// the ConfigurationService for this element
        /// </summary>
        IConfigurationService _configurationService;

        /// <summary>
        /// the _dataService for this element
        /// </summary>
        private ICatalogDataService _catalogDataService;

        /// <summary>
        /// the DataService object using MEF
        /// </summary>
        [Import]
        private ICycloneDataService _Dbdataservice = null;

        /// <summary>
        /// the database configurator
        /// </summary>
        [Import]
        private IConfigureDatabase _Dbconfigurator = null;

        /// <summary>
        /// the AutomationService
        /// </summary>
        private IXfeAutomationService _automationService;

        /// <summary>
        /// name of the window
        /// </summary>
        string _name;

        /// <summary>
        /// the icon for this element
        /// </summary>
        string _icon;

        /// <summary>
        /// Inactive icon for this element.  This is a different icon used
        /// for the inactive state.
        /// </summary>
        string _inactiveIcon;

        /// <summary>
        /// flag to indicate a device specific view model
        /// </summary>
        bool _isInstrumentControl;

        #endregion

        #region Constructors

        /// <summary>
        /// Commands and the view delegates are created before InitializeEvents, so an override can
        /// use them. IsDirty and InitializeEvents are both virtual and called from this
        /// constructor. Their overrides therefore run before the derived class's constructor body
        /// and must not rely on its fields.
        /// </summary>
        protected ViewModelBase()
            : base()
        {
            // start off assuming the viewmodel is not dirty
            IsDirty = false;

            CopyToClipboardCommand = new RelayCommand(ExecuteCopyToClipboard, CanCopyToClipboard);
            PrintCommand = new RelayCommand(ExecutePrint, CanPrint);
            ExportCommand = new RelayCommand(ExecuteExport, CanExport);
            ExportGraphDataCommand = new RelayCommand(ExecuteExportGraphData, CanExportGraphData);
            RedoCommand = new RelayCommand(ExecuteRedo, CanRedo);
            UndoCommand = new RelayCommand(ExecuteUndo, CanUndo);
            OnGotFocusCommand = new RelayCommand(ExecuteOnGotFocus, CanOnGotFocus);
            
            PasteCommand = new RelayCommand(ExecutePaste, CanPaste);
            CopyCommand = new RelayCommand(ExecuteCopy, CanCopy);
            DuplicateCommand = new RelayCommand(ExecuteDuplicate, CanDuplicate);
            CutCommand = new RelayCommand(ExecuteCut, CanCut);
            
            AddFlagCommand = new RelayCommand(ExecuteAddFlag, CanAddFlag);
            RemoveFlagCommand = new RelayCommand(ExecuteRemoveFlag, CanRemoveFlag);
            UnassignWellCommand = new RelayCommand(ExecuteUnassignWell, CanUnassignWell);
            ReassignWellCommand = new RelayCommand(ExecuteReassignWell, CanReassignWell);
            // These delegates are bound to the virtual methods, so invoking them reaches a derived
            // class's override.
            OnViewLoaded = ViewLoaded;
            OnViewClosing = ViewClosing;

            InitializeEvents();
        }

        protected virtual void InitializeEvents()
        {
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// A reference to a region manager.  This allows us
        /// to setup our own regions in our content viewmodels.
        /// </summary>
        [Import]
        public IRegionManager RegionManager
        {
            get
            {
                // The service getters here are lazy. A value set by MEF import or a setter is
                // kept; otherwise the first read resolves through ServiceLocator and caches the
                // result. ServiceLocator.Current must be set before that first read.
                return _regionManager ?? (_regionManager = ServiceLocator.Current.GetInstance<IRegionManager>());
            }
            set
            {
                // Only an explicit set notifies subclasses through OnRegionManager; the lazy
                // lookup in the getter does not.
                _regionManager = value;
                OnRegionManager();
            }
        }

        protected IEventAggregator EventAggregator
        {
            get
            {
                return _eventAggregator ?? (_eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>());
            }
        }

        /// <summary>
        /// a reference to the userDataService
        /// </summary>
        [Import]
        protected IUserManager UserManager
        {
            get { return _userManager ?? (_userManager = ServiceLocator.Current.GetInstance<IUserManager>()); }
            set { _userManager = value; }
        }

        /// <summary>
        /// a reference to the SecurityService
        /// </summary>
        [Import]
        protected ISecurityService SecurityService
        {
            get { return _securityService ?? (_securityService = ServiceLocator.Current.GetInstance<ISecurityService>()); }
            set 
            {
                // Setting the same instance again is ignored. The trace records only whether the
                // new value is non-null.
                if (_securityService == value)
                {
                    return;
                }
                _securityService = value; TraceHelper.WriteDebug("SecurityService; {0}", _securityService != null); 
                
            }
        }

        /// <summary>
        /// a reference to the MessageService
        /// </summary>
        protected IDialogService DialogService
        {
            get { return _dialogService ?? (_dialogService = ServiceLocator.Current.GetInstance<IDialogService>()); }
            set { _dialogService = value; }
        }

        /// <summary>
        /// a reference to the ReportService
        /// </summary>
        protected IReportService ReportService
        {
            get { return _reportService ?? (_reportService = ServiceLocator.Current.GetInstance<IReportService>()); }
            set { _reportService = value; }
        }

        /// <summary>
        /// a reference to the ConfigurationService
        /// </summary>
        [Import]
        protected IConfigurationService ConfigurationService
        {
            get { return _configurationService ?? (_configurationService = ServiceLocator.Current.GetInstance<IConfigurationService>()); }
            set { _configurationService = value; }
        }

        /// <summary>
        /// a reference to the catalog DataService
        /// </summary>
        [Import]
        protected ICatalogDataService CatalogDataService
        {
            get { return _catalogDataService ?? (_catalogDataService = ServiceLocator.Current.GetInstance<ICatalogDataService>()); }
            set { _catalogDataService = value; }
        }

        /// <summary>
        /// Gets/sets the ICycloneDataService reference
        /// </summary>
        protected ICycloneDataService CycloneDataService
        {
            get { return _Dbdataservice ?? (_Dbdataservice = ServiceLocator.Current.GetInstance<ICycloneDataService>()); }
            set { _Dbdataservice = value; }
        }


        /// <summary>
        /// gets/sets the CycloneDatabaseConfigurationService reference
        /// </summary>
        protected IConfigureDatabase CycloneDatabaseConfigurationService
        {
            get { return _Dbconfigurator ?? (_Dbconfigurator = ServiceLocator.Current.GetInstance<IConfigureDatabase>()); }
            set { _Dbconfigurator = value; }
        }

        /// <summary>
        /// a reference to the Automation Service
        /// </summary>
        [Import]
        protected IXfeAutomationService AutomationService
        {
            get { return _automationService ?? (_automationService = ServiceLocator.Current.GetInstance<IXfeAutomationService>()); }
            set { _automationService = value; }
        }

        /// <summary>
        /// a collection of licensed products
        /// </summary>
        [ImportMany(typeof(ILicenseUsage))]
        protected IEnumerable<ILicenseUsage> LicensedProducts { get; set; }

        /// <summary>
        /// compliance service
        /// </summary>
        [Import]
        protected IXfeComplianceService ComplianceService { get; set; }


        #endregion

        #region Virtual Methods

        /// <summary>
        /// This method is overriden by the Application Manager view model.
        /// </summary>
        public virtual void OnApplicationManagerLoad()
        {
            TraceHelper.WriteDebug("OnApplicationManagerLoad;");

            // Marks this view model as device specific and raises the change.
            IsInstrumentControl = true;
        }

        public Action<object> OnViewLoaded
        {
            get;
            private set;
        }

        public virtual void ViewLoaded(object args)
        {
        }


        public Action<object> OnViewClosing
        {
            get;
            private set;
        }

        public virtual void ViewClosing(object args)
        {
        }
        /// <summary>
        /// The null checks cover use after Dispose, which clears most command properties. Paste,
        /// Copy, Duplicate and Cut are not refreshed by this method.
        /// </summary>
        public virtual void UpdateCommands()
        {
            // if view has been hooked up then go ahead and update commands
            if (PrintCommand != null)
                PrintCommand.OnCanExecuteChanged();

            if (CopyToClipboardCommand != null)
                CopyToClipboardCommand.OnCanExecuteChanged();

            if (ExportCommand != null)
                ExportCommand.OnCanExecuteChanged();

            if (ExportGraphDataCommand != null)
                ExportGraphDataCommand.OnCanExecuteChanged();

            if (UndoCommand != null)
                UndoCommand.OnCanExecuteChanged();

            if (RedoCommand != null)
                RedoCommand.OnCanExecuteChanged();

            if (AddFlagCommand != null)
                AddFlagCommand.OnCanExecuteChanged();

            if (RemoveFlagCommand != null)
                RemoveFlagCommand.OnCanExecuteChanged();

            if (UnassignWellCommand != null)
                UnassignWellCommand.OnCanExecuteChanged();

            if (ReassignWellCommand != null)
                ReassignWellCommand.OnCanExecuteChanged();
        }
        #endregion

        #region Print

        public RelayCommand PrintCommand { get; private set; }

        public virtual bool CanPrint(object arg)
        {
            return true;
        }

        public virtual void ExecutePrint(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecutePrint;");

                // call the ReportManager with this viewmodel
                // and allow preview, and let it determine the 
                // template based on the class prefix name
                ReportService.PreviewReport(arg as FrameworkElement, true, null, null);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region Export

        public RelayCommand ExportCommand { get; private set; }

        public virtual bool CanExport(object arg)
        {
            return true;
        }

        public virtual void ExecuteExport(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteExport;");
                // At 96 dpi one WPF layout unit maps to one pixel.
                BitmapSource bitmap = XfeHelper.GetBitmapImageOfUserControl(arg as FrameworkElement, 96d, 96d);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));

                // The image is encoded before the user picks a file. A cancelled dialog returns an
                // empty name, and nothing is written.
                string fileName = DialogService.GetSaveFileName("Export Image", "Image|*.png", "", true);

                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    // File.Create replaces an existing file with the same name.
                    using (Stream stream = File.Create(fileName))
                    {
                        encoder.Save(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region ExportGraphData

        public RelayCommand ExportGraphDataCommand { get; private set; }

        public virtual bool CanExportGraphData(object arg)
        {
            return true;
        }

        public virtual void ExecuteExportGraphData(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteExportGraphData;");
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region CopyToClipboard

        public RelayCommand CopyToClipboardCommand { get; private set; }

        public virtual bool CanCopyToClipboard(object arg)
        {
            return true;
        }

        public virtual void ExecuteCopyToClipboard(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteCopyToClipboard;");

                FrameworkElement userControl = arg as FrameworkElement;
                // An argument that is not a FrameworkElement is ignored without an error.
                if (userControl != null)
                {
                    Clipboard.SetImage(XfeHelper.GetBitmapImageOfUserControl(userControl, 96d, 96d));
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region AddFlag

        public RelayCommand AddFlagCommand { get; private set; }

        public virtual bool CanAddFlag(object arg)
        {
            return true;
        }

        public virtual void ExecuteAddFlag(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteAddFlag;");

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region UnassignWell

        public RelayCommand UnassignWellCommand { get; private set; }

        public virtual bool CanUnassignWell(object arg)
        {
            return true;
        }

        public virtual void ExecuteUnassignWell(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("UnassignWell;");

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region ReassignWell

        public RelayCommand ReassignWellCommand { get; private set; }

        public virtual bool CanReassignWell(object arg)
        {
            return true;
        }

        public virtual void ExecuteReassignWell(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ReassignWell;");

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region RemoveFlag

        public RelayCommand RemoveFlagCommand { get; private set; }

        public virtual bool CanRemoveFlag(object arg)
        {
            return true;
        }

        public virtual void ExecuteRemoveFlag(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteRemoveFlag;");

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region OnGotFocus

        public RelayCommand OnGotFocusCommand { get; private set; }

        public virtual bool CanOnGotFocus(object arg)
        {
            return true;
        }

        public virtual void ExecuteOnGotFocus(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteOnGotFocus;");

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

        }

        #endregion

        #region Copy

        /// <summary>
        /// gets the copy command
        /// </summary>
        public RelayCommand CopyCommand { get; private set; }

        /// <summary>
        /// evaluates if the command can execute
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public virtual bool CanCopy(object arg)
        {
            // Denied by default. The result is true only when a security service resolves and
            // grants CanCopy. A failure while resolving or asking is handled and leaves the
            // command denied. Paste, Duplicate, Cut and Undo follow the same rule with their own
            // permissions.
            bool result = false;

            try
            {
                if (SecurityService != null)
                {
                    if (SecurityService.CanDo(Permission.CanCopy))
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

        /// <summary>
        /// executes the copy command
        /// </summary>
        /// <param name="arg"></param>
        public virtual void ExecuteCopy(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteCopy;");

                this.SerializeObjectToClipboard<object>(arg);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region Paste

        /// <summary>
        /// gets the paste command
        /// </summary>
        public RelayCommand PasteCommand { get; private set; }

        /// <summary>
        /// evaluates if the command can execute
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public virtual bool CanPaste(object arg)
        {
            bool result = false;

            try
            {
                if (SecurityService != null)
                {
                    if (SecurityService.CanDo(Permission.CanPaste))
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

        /// <summary>
        /// executes the paste command
        /// </summary>
        /// <param name="arg"></param>
        public virtual void ExecutePaste(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecutePaste;");
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region Duplicate

        /// <summary>
        /// gets the duplicate command
        /// </summary>
        public RelayCommand DuplicateCommand { get; private set; }

        /// <summary>
        /// evaluates if the command can execute
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public virtual bool CanDuplicate(object arg)
        {
            bool result = false;

            try
            {
                if (SecurityService != null)
                {
                    if (SecurityService.CanDo(Permission.CanDuplicate))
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

        /// <summary>
        /// executes the duplicate command
        /// </summary>
        /// <param name="arg"></param>
        public virtual void ExecuteDuplicate(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteDuplicate;");
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region Cut

        /// <summary>
        /// gets the cut command
        /// </summary>
        public RelayCommand CutCommand { get; private set; }

        /// <summary>
        /// evalutes if the command can execute
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public virtual bool CanCut(object arg)
        {
            bool result = false;

            try
            {
                if (SecurityService!=null)
                {
                    if (SecurityService.CanDo(Permission.CanCut))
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

        /// <summary>
        /// executes the cut command
        /// </summary>
        /// <param name="arg"></param>
        public virtual void ExecuteCut(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteCut;");

                this.SerializeObjectToClipboard<object>(arg);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Serializes the object to the clipboard
        /// </summary>
        /// <typeparam name="T"> The generic type of the object to serialize</typeparam>
        /// <param name="arg"> The object to serialize</param>
        protected virtual void SerializeObjectToClipboard<T>(object arg)
        {
            // A null arg writes nothing and leaves the clipboard as it was.
            if (arg != null)
            {
                // The serializer is built for T, not for arg's runtime type. Copy and Cut pass
                // object as T, so arg must be serializable under that declaration, or Serialize
                // throws to the caller.
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));

                using (StringWriter textWriter = new StringWriter())
                {
                    xmlSerializer.Serialize(textWriter, arg);
                    string xml = textWriter.ToString();

                    // Stored under this format name, so it is read back only by
                    // DeserializedObjectFromClipboard, which uses the same name.
                    Clipboard.SetData(SyvarenClipboardObject, xml);
                }
            }
        }

        /// <summary>
        /// Deserializes the object from the clipboard
        /// </summary>
        /// <typeparam name="T"> The generic type of the object to deserialize</typeparam>
        /// <returns>The object of the deserialized type</returns>
        protected virtual T DeserializedObjectFromClipboard<T>()
        {
            try
            {
                // Returns default(T) when the format is absent or blank. It also returns
                // default(T) after any read or parse failure has been handled.
                string xml = Clipboard.GetData(SyvarenClipboardObject) as string;

                if (string.IsNullOrWhiteSpace(xml))
                {
                    return default(T);
                }

                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));

                using (StringReader textReader = new StringReader(xml))
                {
                    return (T)xmlSerializer.Deserialize(textReader);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return default(T);
        }

        #endregion

        #region Commands

        /// <summary>
        /// is the view model in a dirty state
        /// </summary>
        public virtual bool IsDirty
        {
            get;
            set;
        }

        /// <summary>
        /// Gets an optional user data which may be bound to any UI (such as a ToolTip)
        /// </summary>
        public object Tag
        {
            get;
            set;
        }

        /// <summary>
        /// Allow the VM to do some additional fetching
        /// </summary>
        public virtual void Initialize()
        {
        }

        /// <summary>
        /// the name of the view model
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged(() => Name);
            }
        }

        bool _CanModify = true;

        /// <summary>
        /// specifies if the data in the view model can be modified
        /// This is different from security CanModify as it is control where
        /// a device control may automcatically bind to the current data in
        /// the guidance database
        /// </summary>
        public bool CanModify
        {
            get
            {
                return _CanModify;
            }

            // Only derived classes can change this value, and it starts as true.
            protected set
            {
                _CanModify = value;

                this.RaisePropertyChanged(() => CanModify);
            }
        }

        /// <summary>
        /// the icon for this viewModel
        /// </summary>
        public string Icon
        {
            get { return _icon; }
            set
            {
                _icon = value;
                RaisePropertyChanged(() => Icon);
            }
        }

        /// <summary>
        /// the inactive icon for this viewModel.  This is a different icon used
        /// for the inactive state.
        /// </summary>
        public string InactiveIcon
        {
            get { return _inactiveIcon; }
            set
            {
                _inactiveIcon = value;
                RaisePropertyChanged(() => InactiveIcon);
            }
        }

        /// <summary>
        /// gets or sets if this is device specific view model
        /// </summary>
        public bool IsInstrumentControl
        {
            get { return _isInstrumentControl; }
            set
            {
                _isInstrumentControl = value;
                RaisePropertyChanged(() => IsInstrumentControl);
            }
        }

         /// <summary>
        /// gets or sets the viewID
        /// </summary>
        public string ViewID
        {
            get;
            set;
        }

         /// <summary>
        /// gets or sets the view title
        /// </summary>
        public string ViewTitle
        {
            get;
            set;
        }

        #endregion

        #region Methods

        /// <summary>
        /// a virtual method to allow sub-classes to be notified when
        /// a region manager has been set. 
        /// </summary>
        protected virtual void OnRegionManager()
        {
            // By Default do nothing
        }

        /// <summary>
        /// Is virtual keyboard enabled
        /// </summary>
        public bool UseVirtualKeyboard
        {
            get
            {
                bool result = true;

                if (ConfigurationService != null)
                {
                    // Defaults to true only when no configuration service is available; otherwise
                    // the stored setting decides.
                    result = ConfigurationService.Get<bool>(ConfigurationSetting.UseVirtualKeyboard);
                }

                return result;
            }
        }

        /// <summary>
        /// This propertycan be overriden by derived viewmodels to control
        /// whether or not it is enabled.
        /// </summary>
        public virtual bool Enabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Builds a relative URI of the form "FullName?key=value&amp;key=value" and navigates the
        /// region whose registered name equals the enum member's name. Keys are appended as given,
        /// and values are encoded by EncodedString. A null or empty value becomes "key=" with
        /// nothing after it, which DecodeString reads back as "". Example: {"id": "AB"} gives
        /// "Ns.View?id=QQBCAA==". The dictionary must not be null, and with no entries no '?' is
        /// added.
        /// </summary>
        public virtual void AddView(Regions region, Type view, Dictionary<string, string> queryStringParameterValuesByName)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(view.FullName);
            if (queryStringParameterValuesByName.Count > 0)
            {
                sb.Append("?");
                StringBuilder uriParams = new StringBuilder();
                foreach (string key in queryStringParameterValuesByName.Keys)
                {
                    if (uriParams.Length > 0)
                    {
                        uriParams.Append("&");
                    }
                    uriParams.Append(key);
                    uriParams.Append("=");
                    string value = string.IsNullOrEmpty(queryStringParameterValuesByName[key]) ? "" : EncodedString(queryStringParameterValuesByName[key]);
                    uriParams.Append(value);
                }
                sb.Append(uriParams);
            }

            Uri newViewUri = new Uri(sb.ToString(), UriKind.Relative);

            TraceHelper.WriteInfo("AddView; {0}", newViewUri.ToString());

            // now we can request the navigation
            RegionManager.Regions[region.ToString()].RequestNavigate(newViewUri, OnNavigationCallback);
        }
        /// <summary>
        /// Writes each char's two UTF-16 bytes in memory order and Base64-encodes them. Characters
        /// such as '&amp;', '=' and '?' in the value therefore never reach the query string as-is.
        /// Example: "AB" gives bytes 41 00 42 00 on a little-endian machine, and these encode to
        /// "QQBCAA==".
        /// </summary>
        private static string EncodedString(string uncodedString)
        {
            byte[] bytes = new byte[uncodedString.Length * sizeof(char)];
            Buffer.BlockCopy(uncodedString.ToCharArray(), 0, bytes, 0, bytes.Length);
            return Convert.ToBase64String(bytes);
        }
        /// <summary>
        /// Reverses EncodedString. A missing key is read as empty Base64 and yields an empty
        /// string. Any other input must be valid Base64 with an even byte count, as EncodedString
        /// always produces; anything else throws.
        /// </summary>
        protected static string DecodeString(Microsoft.Practices.Prism.Regions.NavigationContext navigationContext, string key)
        {
            byte[] bytes = Convert.FromBase64String(navigationContext.Parameters[key] ?? string.Empty);
            // Two bytes make one char, so 8 decoded bytes give 4 chars.
            char[] chars = new char[bytes.Length / sizeof(char)];
            Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new string(chars);
        }

        /// <summary>
        /// When a view is requested to NavigateAway
        /// this is called in response to it.
        /// </summary>
        /// <param name="obj"></param>
        protected void OnNavigationCallback(NavigationResult obj)
        {
            try
            {
                // Navigation failures arrive here as NavigationResult.Error and are handled
                // instead of thrown.
                if (obj.Error != null)
                {
                    ExceptionHelper.HandleException(obj.Error);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Only traces the collection; all release work is done in Dispose.
        /// </summary>
        ~ViewModelBase()
        {
            TraceHelper.WriteDebug("Constructor; " + GetType().Name + " finalized.");
        }

        /// <summary>
        /// After Dispose, the cleared command properties and both view delegates read null. The
        /// AddFlag, RemoveFlag, UnassignWell and ReassignWell commands stay assigned.
        /// </summary>
        public virtual void Dispose()
        {
            // release the events related to commands
            // The next time this viewmodel is used this is needed
            // to avoid calling a disposed viewmodel 
            // since the event handlers point to the disposed viewmodel.
            this.CopyToClipboardCommand = null;
            this.PrintCommand = null;
            this.ExportCommand = null;
            this.ExportGraphDataCommand = null;
            this.RedoCommand = null;
            this.UndoCommand = null;
            this.OnGotFocusCommand = null;
            this.PasteCommand = null;
            this.CopyCommand = null;
            this.DuplicateCommand = null;
            this.CutCommand = null;
            this.OnViewLoaded = null;
            this.OnViewClosing = null;
        }

        ViewModelBase _root;
        public ViewModelBase Root
        {
            get
            {
                return _root;
            }

            set
            {
                // Notifies only when a different instance is set. Name, Icon and the other setters
                // here notify on every set.
                if (value == _root)
                {
                    return;
                }
                _root = value; RaisePropertyChanged(() => Root);
            }
        }
        #endregion

        #region Undo

        /// <summary>
        /// gets the undo command
        /// </summary>
        public RelayCommand UndoCommand { get; private set; }

        /// <summary>
        /// evaluates if the command can execute
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
        public virtual bool CanUndo(object arg)
        {
            bool result = false;

            try
            {
                if (SecurityService != null)
                {
                    if (SecurityService.CanDo(Permission.CanUndo))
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

        /// <summary>
        /// executes the undo command
        /// </summary>
        /// <param name="arg"></param>
        public virtual void ExecuteUndo(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteUndo;");
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region Redo

        /// <summary>
        /// gets the redo command
        /// </summary>
        public RelayCommand RedoCommand { get; private set; }

        /// <summary>
        /// evaluates if the command can execute
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public virtual bool CanRedo(object arg)
        {
            bool result = false;

            try
            {
                // Redo checks no permission and is always enabled here.
                result = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return result;
        }

        /// <summary>
        /// executes the redo command
        /// </summary>
        /// <param name="arg"></param>
        public virtual void ExecuteRedo(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteRedo;");
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region UI Thread

        /// <summary>
        /// True when called off the UI thread. Application.Current must exist, so these helpers
        /// cannot run where no WPF Application is present.
        /// </summary>
        public static bool NeedInvoke
        {
            get { return !Application.Current.Dispatcher.CheckAccess(); }
        }

        public static void BeginInvoke(Action cmd, params object[] args)
        {
            // An Action takes no arguments: queued at Normal priority, as BeginInvoke(Delegate, object[]) queues it, in the
            // priority-first form that Mono's WindowsBase implements (the other throws NotImplementedException there).
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, cmd);
        }

        public static void BeginInvoke(DispatcherPriority priority, Delegate cmd, params object[] args)
        {
            Application.Current.Dispatcher.BeginInvoke(priority, cmd, args);
        }
        #endregion

        public virtual void OnNavigatedTo(Microsoft.Practices.Prism.Regions.NavigationContext navigationContext)
        {
        }

        public virtual bool IsNavigationTarget(Microsoft.Practices.Prism.Regions.NavigationContext navigationContext)
        {
            // Returning true tells Prism to reuse an existing instance of this view in the region
            // instead of creating a new one, whatever the navigation parameters.
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return true;
        }

        public virtual void OnNavigatedFrom(Microsoft.Practices.Prism.Regions.NavigationContext navigationContext)
        {
        }

        public virtual void ConfirmNavigationRequest(Microsoft.Practices.Prism.Regions.NavigationContext navigationContext, Action<bool> continuationCallback)
        {
            // Navigation continues at once. An override that asks the user must call
            // continuationCallback exactly once, or the navigation never completes.
            continuationCallback(true);
        }

        protected enum ViewOperation
        {
            create,
            open,
            run,
            template,
            Create,
            Open,
            Copy,
            Template,
            Run,
            Edit,
            NewAssay,
            LoadAssay
        }
        /// <summary>
        /// An empty string means the column has no error.
        /// </summary>
        protected virtual string  GetDataErrorInfo(string columnName)
        {
            return string.Empty;
        }

        #region IDataErrorInfo Members
        public string this[string columnName]
        {
            get { return GetDataErrorInfo(columnName); }
        }

        
        /// <summary>
        /// Never set here, so it stays null; per-property messages come from the indexer.
        /// </summary>
        public string Error
        {
            get;
            private set;
        }

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event.
        /// </summary>
        protected virtual void RaisePropertyChanged(string propertyName)
        {
            // For the name "PasteCommand" only, the event is raised only if the clipboard text
            // parses as a double in the current culture. Otherwise a message is shown and
            // subscribers never hear of the change. Empty clipboard text fails the parse as well.
            if (propertyName == "PasteCommand")
            {
                double pasteValue = 0.0;

                if (!(Double.TryParse(Clipboard.GetText(), out pasteValue)))
                {
                    ServiceLocator.Current.GetInstance<IDialogService>().ShowMessage(
                        "The values you are trying to paste to the normalization plate map are not valid. Please enter a valid rational number.",
                        "OK");
                    return;
                }
            }

            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event for the specified properties.
        /// </summary>
        protected void RaisePropertyChanged(params string[] propertyNames)
        {
            // Each name goes through the single-name overload, so the "PasteCommand" clipboard
            // check applies here too.
            if (propertyNames == null)
                throw new ArgumentNullException("propertyNames");
            foreach (string name in propertyNames)
                RaisePropertyChanged(name);
        }

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event for the specified property.
        /// </summary>
        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            // The expression must be a plain property access such as () => Name.
            string propertyName = PropertySupport.ExtractPropertyName(propertyExpression);
            RaisePropertyChanged(propertyName);
        }
        #endregion

        protected void OpenFileInWaveDesktop(string file)
        {
            // The file opens if either of the two companion viewer installations is found. Only
            // when neither is found is a warning shown, and then nothing starts.
            if (XfeHelper.GetInstallationDate(@"Wave Desktop") == null)
            {
                if (XfeHelper.GetInstallationDate(@"Wave Pro") == null)
                {
                    DialogService.ShowWarning("Wave Desktop Not Installed",
                          "Wave Desktop is required to view Assay Results. Please visit http://www.agilent.example for instructions on how to download and install the application.",
                          "Ok");
                    return;
                }
            }
            ProcessHelper.Start(file);
        }

        /// <summary>
        /// gets the license associated with the name of the product
        /// the imports just need to match ILicenseUsage (the product name comes from ILicense which is a different interface)
        /// </summary>
        /// <param name="productname"></param>
        /// <returns></returns>
        protected virtual ILicense GetLicenseForProduct(string productname)
        {
            // A null name returns null without searching.
            if (productname == null)
            {
                return null;
            }
            // The match is exact and case-sensitive, and the first of several matching imports
            // wins. A null collection, meaning no imports, also returns null.
            ILicenseUsage selectedLicenseUsage = LicensedProducts?.FirstOrDefault(x => productname.Equals(x.LicensedProductName));
            return selectedLicenseUsage == null ? null : selectedLicenseUsage.License;
        }
    }
}
