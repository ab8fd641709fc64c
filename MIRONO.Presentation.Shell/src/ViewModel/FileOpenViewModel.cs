/*
 * Backs the assay file-open dashboard. It keeps a list of places (a locked "Recent Assays" entry
 * plus recent and favorite directories from FileManager), loads the assay files for the selected
 * place, and filters and sorts them for display. Choosing a place through SelectedRecentPlaceItem
 * saves it as LastOpenFileDirectory and calls LoadLists, which gets files back through the
 * AddAnalyzeFile callback; in compliance mode a separate vault list is filled too. Directory-cache
 * events arrive on a background thread and rebuild the place list under a static lock, swapping it
 * in whole. Open requests from commands, AssayLaunchEvent and AssayOpenEvent check extension,
 * device, kit and open state before OpenAssay adds a kit view, and the audit trail viewer copies a
 * file's entries out for review and writes them back on close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using Agilent.MassSpectrometry.Compliance;
using Microsoft.Practices.Prism.Events;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.FileCache;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using MIRONO.Presentation.Shell.View;

namespace MIRONO.Presentation.Shell.ViewModel
{
	/// <summary>
	/// Exported to MEF as one shared instance, so every importer of FileOpenViewModel from that
	/// container gets the same selection, lists and sort mode.
	/// </summary>
	[Export(typeof(FileOpenViewModel))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class FileOpenViewModel : DashboardBase, IDisposable
	{
		#region Private fields

		/// <summary>
		/// Static, so it is shared by every instance; it serializes BuildRecentDirectoryList, which
		/// runs from OnImportsSatisfied and from the background directory-cache event.
		/// </summary>
		private static readonly object _dirLock = new object();
		/// <summary>
		/// Static lock held while AddVaultAnalysisFiles checks for and appends vault files.
		/// </summary>
		private static readonly object _vaultlock = new object();

		/// <summary>
		/// Scratch collection that the RecentDirectories getter clears and refills from
		/// _allDirectories on every read before copying it, sorted, into a fresh collection.
		/// </summary>
		private readonly ObservableCollection<IXfeDirectoryInfo> _recentDirectories = new ObservableCollection<IXfeDirectoryInfo>();
		/// <summary>
		/// Kept across reads of FavoriteDirectories and edited in place, so bindings keep the same
		/// observable instance and existing favorites keep their position.
		/// </summary>
		private readonly ObservableCollection<IXfeDirectoryInfo> _favoriteDirectories = new ObservableCollection<IXfeDirectoryInfo>();
		/// <summary>
		/// Unsorted, unfiltered files for the selected place. AddAnalyzeFile fills it, LoadLists
		/// clears it, and every read or change takes a lock on the list itself.
		/// </summary>
		private readonly List<IXfeAssayFileInfo> _recentAssayItemViewModels;
		/// <summary>
		/// Files found in the compliance vault folder; entries are only added here, and a file
		/// whose FileName is already present is skipped.
		/// </summary>
		private readonly List<IXfeAssayFileInfo> _vaultFiles;

		/// <summary>
		/// Every place shown in the side list. Index 0 is the locked "Recent Assays" entry from the
		/// constructor, followed by directories from FileManager; BuildRecentDirectoryList replaces
		/// the whole list instead of editing it.
		/// </summary>
		private List<IXfeDirectoryInfo> _allDirectories;

		[Import]
		private IUserManager _userManager;
		/// <summary>
		/// Static cache behind ServiceProxy, shared by all instances.
		/// </summary>
		private static IXFEServiceProxy _serviceProxy;

		/// <summary>
		/// Paired view flags: setting either one to true clears the other through its setter.
		/// </summary>
		private bool _listViewOn;
		private bool _iconViewOn;

		/// <summary>
		/// Holds List or Icon; both ListViewState setters save it under MyAssayResultsViewMode as
		/// its integer value.
		/// </summary>
		private TemplateViewMode _listViewState;

		private bool _displayAuditTrailViewer;
		private bool _auditTrailReviewed;

		private bool _isNetworkConnected;

		/// <summary>
		/// One sort mode shared by the recent and vault lists. OnImportsSatisfied loads it from
		/// AssayResultsSortMode, and the sort properties save it back.
		/// </summary>
		private ResultsSortMode _sortMode;

		#endregion

		#region Imports

		/// <summary>
		/// If nothing has been assigned, the getter resolves IXFEServiceProxy from the service
		/// locator on first use and caches it in the static field, so later instances reuse it.
		/// </summary>
		[Import]
		protected static IXFEServiceProxy ServiceProxy
		{
			get { return _serviceProxy ?? (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>()); }
			set { _serviceProxy = value; }
		}

		#endregion

		/// <summary>
		/// Seeds the place list with the Recent Assays entry so that _allDirectories[0] exists
		/// before any rebuild; BuildRecentDirectoryList falls back to that index.
		/// </summary>
		public FileOpenViewModel()
		{
			_allDirectories = new List<IXfeDirectoryInfo>
			{
				new XfeDirectoryInfo
				{
					// The empty Directory marks this as the all-recent view: LoadLists caps it at
					// MaxRecentResults, and AddAnalyzeFile accepts files from any folder for it.
					// IsLocked keeps it through every rebuild.
					Name = "Recent Assays",
					Directory = "",
					DateAdded = DateTime.Now,
					IsLocked = true,
					IsAvailable = true,
					IsNetworkConnected =  true,
					Type = DirectoryType.RecentAssaysFile
				}
			};

			// Default until OnImportsSatisfied reads the saved sort mode.
			this._sortMode = ResultsSortMode.MostRecent;

			_recentAssayItemViewModels = new List<IXfeAssayFileInfo>();
			_vaultFiles = new List<IXfeAssayFileInfo>();

			//Commands
			BrowseCommand = new RelayCommand(ExecuteBrowse, CanBrowse);
			OpenOptionsCommand = new RelayCommand(ExecuteOpenOptions, CanOpenOptions);
			HomeCommand = new RelayCommand(ExecuteHome, CanHome);

			OpenRecentAssayCommand = new RelayCommand(ExecuteOpenRecentAssayCommand, CanOpenRecentAssayCommand);
			EditResultCommand = new RelayCommand(ExecuteEditResult, CanEditResult);

			RemoveRecentPlaceCommand = new RelayCommand(ExecuteRemoveRecentPlace, CanRemoveRecentPlace);
			ClearSearchCommand = new RelayCommand(ExecuteClearSearch, CanClearSearch);

			ViewAuditTrailCommand = new RelayCommand(ExecuteViewAuditTrail, CanViewAuditTrail);
			CloseAuditTrailViewCommand = new RelayCommand(ExecuteCloseAuditTrailView, CanCloseAuditTrailView);


			//Events

			var keepSubscriberReferenceAlive = true;

			// Subscribed here with a strong reference, apart from the events InitializeEvents
			// adds; Dispose removes it along with the others.
			EventAggregator.GetEvent<AssayOpenEvent>().Subscribe(OnOpenAssayRequest, keepSubscriberReferenceAlive);

			// Starts in icon view; the setter also clears ListViewOn and raises both
			// notifications.
			IconViewOn = true;
		}

		/// <summary>
		/// Computed on each read: the backing list is copied under its lock, then the copy is
		/// filtered by a case-insensitive substring match on Name and sorted. Any mode other than
		/// MostRecent and Name, such as InstrumentMode, orders by InsturmentName and then by Name.
		/// For example, with search "cell" and mode Name, files "B cells", "Run 1" and "A Cell"
		/// come back as "A Cell", "B cells".
		/// </summary>
		public List<IXfeAssayFileInfo> RecentAssayItems
		{
			get
			{
				var analyzeItems = new List<IXfeAssayFileInfo>();
				lock (_recentAssayItemViewModels)
				{
					// Filtering and sorting work on this snapshot outside the lock, so
					// AddAnalyzeFile can append meanwhile without the reader seeing a half-changed
					// list.
					analyzeItems = _recentAssayItemViewModels.ToList();
				}

				// filter by search text
				if (!string.IsNullOrWhiteSpace(_searchText))
					analyzeItems = analyzeItems.Where(a => a.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase)).ToList();

				// sort by the chosen value
				if (_sortMode == ResultsSortMode.MostRecent)
					analyzeItems = analyzeItems.OrderByDescending(a => a.LastChange).ToList();
				else if (_sortMode == ResultsSortMode.Name)
					analyzeItems = analyzeItems.OrderBy(a => a.Name).ToList();
				else
					analyzeItems = analyzeItems.OrderBy(a => a.InsturmentName).ThenBy(a => a.Name).ToList();

				return analyzeItems;
			}
		}

		/// <summary>
		/// Returns null, not an empty list, when compliance is off, so bindings must accept null.
		/// Otherwise it snapshots _vaultFiles, filters by SearchVaultText, and sorts only for
		/// MostRecent and Name; any other mode leaves the files in the order they were added.
		/// </summary>
		public List<IXfeAssayFileInfo> VaultAssayItems
		{
			get
			{
				if (!ConfigurationService.Get<bool>(ConfigurationSetting.ComplianceEnabled))
					return null;

				var analyzeItems = new List<IXfeAssayFileInfo>();
				lock (_vaultFiles)
				{
					analyzeItems = _vaultFiles.ToList();
				}

				// filter by search text
				if (!string.IsNullOrWhiteSpace(_searchVaultText))
					analyzeItems = analyzeItems.Where(a => a.Name.Contains(_searchVaultText, StringComparison.OrdinalIgnoreCase)).ToList();

				// sort by the chosen value
				if (_sortMode == ResultsSortMode.MostRecent)
					analyzeItems = analyzeItems.OrderByDescending(a => a.LastChange).ToList();
				else if (_sortMode == ResultsSortMode.Name)
					analyzeItems = analyzeItems.OrderBy(a => a.Name).ToList();

				return analyzeItems;
			}
		}

		/// <summary>
		/// Selection goes through the property setter, so the lists reload; if Recent Assays is
		/// already selected, the setter's same-directory branch still calls LoadLists(true).
		/// </summary>
		internal void SetToRecentAssays()
		{
			SelectedRecentPlaceItem = _allDirectories.FirstOrDefault(a => a.Type == DirectoryType.RecentAssaysFile);
		}

		/// <summary>
		/// Syncs the kept collection with _allDirectories instead of rebuilding it. Entries whose
		/// Directory no longer appears in _allDirectories are removed, and FavoriteFile directories
		/// not yet present are appended. Matching is by Directory string, so two entries with the
		/// same path count as one.
		/// </summary>
		public ObservableCollection<IXfeDirectoryInfo> FavoriteDirectories
		{
			get
			{
				//remove items from our session list that are no longer in the favorite list
				_favoriteDirectories.RemoveAll(f => _allDirectories.All(a => a.Directory != f.Directory));

				foreach (var dir in _allDirectories.Where(l => l.Type == DirectoryType.FavoriteFile))
				{
					if (!_favoriteDirectories.Any(a => a.Directory == dir.Directory))
					{
						_favoriteDirectories.Add(dir);
					}
				}

				return _favoriteDirectories;
			}
		}

		/// <summary>
		/// Built fresh on every read, so each notification hands the view a new collection. It
		/// holds at most MaxRecentMicroplates RecentFile entries; a limit of zero or less yields an
		/// empty list.
		/// </summary>
		public ObservableCollection<IXfeDirectoryInfo> RecentDirectories
		{
			get
			{
				var maxCount = ConfigurationService.Get<int>(ConfigurationSetting.MaxRecentMicroplates);

				_recentDirectories.Clear();
				foreach (var dir in _allDirectories.Where(l => l.Type == DirectoryType.RecentFile))
				{
					_recentDirectories.Add(dir);
				}

				var timeSortedCollection = new ObservableCollection<IXfeDirectoryInfo>();
				// OrderBy followed by Reverse gives newest first, and trimming from the end then
				// drops the oldest. For example, with MaxRecentMicroplates = 5 and 8 recent
				// directories, the 3 oldest are dropped.
				_recentDirectories.OrderBy(dir => dir.DateAdded).Reverse().ToList().ForEach(dir => timeSortedCollection.Add(dir));
				while (timeSortedCollection.Count > maxCount)
					timeSortedCollection.RemoveAt(timeSortedCollection.Count - 1);

				return timeSortedCollection;
			}
		}

		/// <summary>
		/// MEF fills this with every exported IXfeImportService; the Lazy wrapper defers creating
		/// each service until ImportServices reads it.
		/// </summary>
		[ImportMany(typeof(IXfeImportService))]
		protected List<Lazy<IXfeImportService>> LazyImportServices { get; set; }

		/// <summary>
		/// ToList forces Value on every Lazy, so each read creates all import services; the open
		/// paths then keep only those whose LegacyExtension matches.
		/// </summary>
		private IEnumerable<IXfeImportService> ImportServices
		{
			get { return LazyImportServices.Select(lazy => lazy.Value).ToList(); }
		}

		/// <summary>
		/// The two cache events are delivered on a background thread, so their handlers run off the
		/// UI thread; the other three use Prism's default publisher thread. All five hold strong
		/// references and are removed in Dispose.
		/// </summary>
		protected override void InitializeEvents()
		{
			base.InitializeEvents();

			var keepSubscriberReferenceAlive = true;

			// NOTE Cache events are fired in a non-UI background thread
			EventAggregator.GetEvent<AssayCacheUpdatedEvent>()
				.Subscribe(OnFileCacheUpdated, ThreadOption.BackgroundThread, keepSubscriberReferenceAlive);
			EventAggregator.GetEvent<AssayDirectoryCacheUpdatedEvent>()
				.Subscribe(OnDirectoryCacheUpdated, ThreadOption.BackgroundThread, keepSubscriberReferenceAlive);
			EventAggregator.GetEvent<AssayLaunchEvent>().Subscribe(OpenRecentAssay, keepSubscriberReferenceAlive);
			EventAggregator.GetEvent<SystemStatusChangeEvent>().Subscribe(OnSystemStatusChanged, keepSubscriberReferenceAlive);
			EventAggregator.GetEvent<NetworkConnectionChangeEvent>().Subscribe(OnNetworkConnectionChange, keepSubscriberReferenceAlive);
		}

		/// <summary>
		/// Unsubscribes all six handlers, including the AssayOpenEvent handler added in the
		/// constructor, before the base dispose. If any step throws, the exception is handled and
		/// not rethrown, and the remaining steps are skipped.
		/// </summary>
		public override void Dispose()
		{
			try
			{
				EventAggregator.GetEvent<AssayCacheUpdatedEvent>().Unsubscribe(OnFileCacheUpdated);
				EventAggregator.GetEvent<AssayDirectoryCacheUpdatedEvent>().Unsubscribe(OnDirectoryCacheUpdated);
				EventAggregator.GetEvent<SystemStatusChangeEvent>().Unsubscribe(OnSystemStatusChanged);
				EventAggregator.GetEvent<AssayLaunchEvent>().Unsubscribe(OpenRecentAssay);
				EventAggregator.GetEvent<NetworkConnectionChangeEvent>().Unsubscribe(OnNetworkConnectionChange);
				EventAggregator.GetEvent<AssayOpenEvent>().Unsubscribe(OnOpenAssayRequest);

				base.Dispose();
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}

		#region Properties

		#region ListViewOn
		/// <summary>
		/// Setting true clears IconViewOn through its setter. That setter, given false, leaves this
		/// flag alone, so the nested call ends there. Setting false changes only this flag, so both
		/// flags can be false at once.
		/// </summary>
		public bool ListViewOn
		{
			get { return _listViewOn; }
			set
			{
				_listViewOn = value;
				if (value)
				{
					IconViewOn = false;
				}
				RaisePropertyChanged(() => ListViewOn);
				RaisePropertyChanged(() => IconViewOn);
			}
		}
		#endregion

		#region IconViewOn
		/// <summary>
		/// Mirror of ListViewOn: true turns ListViewOn off, and false changes only this flag.
		/// </summary>
		public bool IconViewOn
		{
			get { return _iconViewOn; }
			set
			{
				_iconViewOn = value;
				if (value)
				{
					ListViewOn = false;
				}
				RaisePropertyChanged(() => IconViewOn);
				RaisePropertyChanged(() => ListViewOn);
			}
		}
		#endregion

		#region ListViewStateList
		/// <summary>
		/// True when the mode is List. Assigning true picks List and false picks Icon, and either
		/// way the mode is saved to configuration; both list-state notifications are raised so the
		/// paired toggle updates too.
		/// </summary>
		public bool ListViewStateList
		{
			get { return _listViewState == TemplateViewMode.List; }
			set
			{
				_listViewState = value ? TemplateViewMode.List : TemplateViewMode.Icon;
				ConfigurationService.Set(ConfigurationSetting.MyAssayResultsViewMode.ToString(), ((int)_listViewState).ToString());
				RaisePropertyChanged(() => ListViewStateList);
				RaisePropertyChanged(() => ListViewStateIcon);
			}
		}
		#endregion

		#region ListViewStateIcon
		/// <summary>
		/// Inverse of ListViewStateList: true picks Icon and false picks List, with the same save
		/// and the same notifications.
		/// </summary>
		public bool ListViewStateIcon
		{
			get { return _listViewState == TemplateViewMode.Icon; }
			set
			{
				_listViewState = value ? TemplateViewMode.Icon : TemplateViewMode.List;
				ConfigurationService.Set(ConfigurationSetting.MyAssayResultsViewMode.ToString(), ((int)_listViewState).ToString());
				RaisePropertyChanged(() => ListViewStateList);
				RaisePropertyChanged(() => ListViewStateIcon);
			}
		}
		#endregion

		/// <summary>
		/// The details pane shows only while a result file is selected; SelectedResultFile raises
		/// this whenever it changes.
		/// </summary>
		public bool ShowResultFileDetails
		{
			get { return SelectedResultFile != null; }
		}

		public bool ShowComplianceView			
		{
			get { return ConfigurationService.Get<bool>(ConfigurationSetting.ComplianceEnabled); } 
		}

		/// <summary>
		/// Needs a security service, compliance mode and the AuditTrailReview permission. When
		/// SecurityService is null, the &amp;&amp; chain stops before CanDo is called.
		/// </summary>
		public bool ShowAuditTrailViewer			
		{
			get 
			{
				// trying to determine if the user has permissions to review audit trail entries
				// user must have the compliance setting enabled and be a supervisor or administrator

				bool display = false;
				if ((SecurityService != null) && (ShowComplianceView) && (SecurityService.CanDo(Permission.AuditTrailReview)))
					display = true;
				return display;
			} 
		}

		/// <summary>
		/// Bound to the viewer's visibility. ExecuteCloseAuditTrailView clears it after saving, or
		/// at once when the trail was not marked reviewed.
		/// </summary>
		public bool DisplayAuditTrailViewer
		{
			get 
			{
				return _displayAuditTrailViewer;
			}

			set
			{
				_displayAuditTrailViewer = value;
				RaisePropertyChanged(() => DisplayAuditTrailViewer);
			}
		}

		/// <summary>
		/// ExecuteViewAuditTrail resets this to false when the file has entries, and
		/// ExecuteCloseAuditTrailView writes the trail back only while it is true.
		/// </summary>
		public bool AuditTrailReviewed
		{
			get
			{
				return _auditTrailReviewed;
			}

			set
			{
				_auditTrailReviewed = value;
				RaisePropertyChanged(() => AuditTrailReviewed);
			}
		}

		/// <summary>
		/// Working copy of the selected file's audit trail. ExecuteViewAuditTrail builds a new
		/// instance on each view, and ExecuteCloseAuditTrailView writes the file back from it.
		/// </summary>
		public AuditTrail AuditTrail { get; private set; }

		public List<Agilent.MassSpectrometry.Compliance.AuditTrailEntry> FileAuditTrailEntries { get; set; }

		/// <summary>
		/// Version info of the entry assembly, or of the calling assembly when there is none. It is
		/// read afresh on each access; on failure the exception is handled and null is returned.
		/// </summary>
		private  FileVersionInfo VersionInfo
		{
			get
			{
				FileVersionInfo versionInfo = null;
				try
				{
					versionInfo = FileVersionInfo.GetVersionInfo((Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).Location);
				}
				catch (Exception ex)
				{
					ExceptionHelper.HandleException(ex);
				}

				return versionInfo;
			}
		}

		/// <summary>
		/// Raises a change only when the value actually differs.
		/// </summary>
		public bool IsNetworkConnected
		{
			get { return _isNetworkConnected; }
			set
			{
				if (_isNetworkConnected == value)
					return;

				_isNetworkConnected = value;
				RaisePropertyChanged(() => IsNetworkConnected);
			}
		}

		/// <summary>
		/// The parameter is the new connected state. Every directory receives it, but only network
		/// drives have their availability recomputed; losing the connection marks them unavailable
		/// without touching the disk. If the existence check throws, the handled exception leaves
		/// status false, so the directory is marked unavailable.
		/// </summary>
		private void OnNetworkConnectionChange(bool isChanged)
		{
			IsNetworkConnected = isChanged;
			foreach (var directory in _allDirectories)
			{
				directory.IsNetworkConnected = isChanged;
				if (directory.DriveType == DriveType.Network)
				{
					var status = false;
					if (isChanged)
					{
						try
						{
							// A blank DirectoryName short-circuits the check, so Directory.Exists
							// is not called for it.
							status = !string.IsNullOrWhiteSpace(directory.DirectoryName) && Directory.Exists(directory.Directory);
						}
						catch (Exception ex)
						{
							ExceptionHelper.HandleException(ex);
						}

						directory.IsAvailable = status;
					}
					else
						directory.IsAvailable = false;
				}

			}
		}

		#endregion Properties

		#region private methods

		private void OnFileCacheUpdated(DateTime obj)
		{
		}

		/// <summary>
		/// Runs on a background thread. The rebuild also resets the selection, which reloads the
		/// file lists; exceptions are handled here so they do not escape to the event aggregator.
		/// </summary>
		private void OnDirectoryCacheUpdated(DateTime obj)
		{
			try
			{
				BuildRecentDirectoryList();
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}

		/// <summary>
		/// Re-queries CanExecute for three commands and then the base class's. It is called after
		/// selection changes and system status changes.
		/// </summary>
		public override void UpdateCommands()
		{
			try
			{
				OpenRecentAssayCommand.OnCanExecuteChanged();
				BrowseCommand.OnCanExecuteChanged();
				RemoveRecentPlaceCommand.OnCanExecuteChanged();

				base.UpdateCommands();
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}

		/// <summary>
		/// Finds the kit by id in Kits and asks it for the analyze or design view type for the
		/// template number. An id that matches no kit throws XfeKitNotFoundException to the caller.
		/// </summary>
		private Type GetView(Guid id, bool isDesign, int template)
		{
			// get the analyze view
			var kit = Kits.FirstOrDefault(k => k.Id == id);

			if (kit != null)
			{
				if (!isDesign)
					return kit.GetAnalzeView(template);
				return kit.GetDesignView(template);
			}

			throw new XfeKitNotFoundException(id);
		}


		/// <summary>
		/// Any system status change re-evaluates the commands' CanExecute.
		/// </summary>
		private void OnSystemStatusChanged(SystemStatusChange systemStatusChange)
		{
			try
			{
				UpdateCommands();
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}

		#endregion

		#region Load/Refresh Lists
		/// <summary>
		/// Runs once MEF has set the imports. It casts the stored sort-mode int straight to the
		/// enum, then builds the place list with first set, so Recent Assays starts selected.
		/// </summary>
		public override void OnImportsSatisfied()
		{
			_sortMode = (ResultsSortMode)(ConfigurationService.Get<int>(ConfigurationSetting.AssayResultsSortMode));
			BuildRecentDirectoryList(true);
		}

		/// <summary>
		/// Does nothing until FileManager and ConfigurationService are both available.
		/// </summary>
		protected override void Load()
		{
			try
			{
				if ((FileManager == null) || (ConfigurationService == null))
				{
					return;
				}

				LoadLists(true);
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}

		/// <summary>
		/// Asks FileManager for the selected place's files, with AddAnalyzeFile as the callback
		/// that receives them. When GetRecentAnalysis returns true, the backing list is cleared
		/// after that call and a change is raised. In compliance mode the vault folder's files are
		/// merged in as well. If SelectedRecentPlaceItem is null, the resulting exception is
		/// handled and nothing loads.
		/// </summary>
		protected void LoadLists(bool force)
		{
			try
			{
				if ((FileManager == null) || (ConfigurationService == null))
				{
					return;
				}

				// A specific directory shows every file in it. Only the "Recent Assays" entry,
				// whose Directory is empty, is capped at MaxRecentResults.
				var maxCount = Int32.MaxValue;
				if (String.IsNullOrWhiteSpace(SelectedRecentPlaceItem.Directory))
				{
					maxCount = ConfigurationService.Get<int>(ConfigurationSetting.MaxRecentResults);
				}

				if (FileManager.GetRecentAnalysis(SelectedRecentPlaceItem.Directory, force, maxCount, AddAnalyzeFile))
				{
					lock (_recentAssayItemViewModels)
					{
						_recentAssayItemViewModels.Clear();
					}

					RaisePropertyChanged(() => RecentAssayItems);
				}

				if (ConfigurationService.Get<bool>(ConfigurationSetting.ComplianceEnabled))
				{ 
					// Vault files come from the configured VaultAssayFilesLocation and are merged
					// into the existing vault list, not swapped in.
					AddVaultAnalysisFiles(FileManager.GetAssayInfos(ConfigurationService.Get<string>(ConfigurationSetting.VaultAssayFilesLocation)));
				}
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}

		/// <summary>
		/// Adds each file not already present by reference or FileName, and only when its
		/// instrument is in Devices and its kit is in Kits. Accepted files get the device's name
		/// and icon. A single change notification follows the loop if anything was added; a null
		/// list returns at once.
		/// </summary>
		private void AddVaultAnalysisFiles(IList<IXfeAssayFileInfo> files)
		{
			try
			{
				var raisePropChange = false;

				if (files == null)
					return;

				lock (_vaultlock)
				{
					foreach (var file in files)
					{
						if (!_vaultFiles.Contains(file) && !_vaultFiles.Any(a => a.FileName == file.FileName))
						{
							//Check if we support the Device
							if (!Devices.All(d => d.Id != file.Instrument))
							{
								// a run file is only supported if its Device is supported
								if (!Kits.All(k => k.Id != file.Kit))
								{
									// Display fields are set on the file object passed in, so the
									// instance FileManager returned is modified as well.
									file.InsturmentName = Devices.First(d => d.Id == file.Instrument).Name;
									file.Icon = Devices.First(d => d.Id == file.Instrument).DeviceIcon;
									_vaultFiles.Add(file);
									raisePropChange = true;
								}
							}
						}
					}
				}
					
				if(raisePropChange)
					RaisePropertyChanged(() => VaultAssayItems);

			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}

		/// <summary>
		/// Callback for GetRecentAnalysis; the Exception argument is not read. A file is kept when
		/// it is new by reference and FileName, sits directly in the selected folder (or Recent
		/// Assays is selected), and its device and kit are installed. Both paths are lowercased and
		/// trimmed of separators, so "C:\Data\" matches a file "C:\Data\Run1.xflr" through
		/// "c:\data", while a file in "C:\Data\Sub" does not match.
		/// </summary>
		private void AddAnalyzeFile(List<IXfeAssayFileInfo> files, Exception e)
		{
			try
			{
				var raisePropChange = false;
				if (files != null)
				{
					lock (_recentAssayItemViewModels)
					{
						foreach (var file in files)
						{
							if (!_recentAssayItemViewModels.Contains(file) &&
							    _recentAssayItemViewModels.All(a => a.FileName != file.FileName) &&
							    ((SelectedRecentPlaceItem.Directory.ToLower().Trim(Path.DirectorySeparatorChar) ==
							        Path.GetDirectoryName(file.FileName).ToLower().Trim(Path.DirectorySeparatorChar)) ||
							        SelectedRecentPlaceItem.Type == DirectoryType.RecentAssaysFile))
							{ 
								//Check if we support the Device
								if (Devices.Any(d => d.Id == file.Instrument))
								{
									// a run file is only supported if its Device is supported
									if (Kits.Any(k => k.Id == file.Kit))
									{
										file.InsturmentName = Devices.First(d => d.Id == file.Instrument).Name;
										file.Icon = Devices.First(d => d.Id == file.Instrument).DeviceIcon;
										_recentAssayItemViewModels.Add(file);
										raisePropChange = true;
									}
								}
							}
						}
					}

					// Raised after the lock is released, and only when at least one file was
					// added.
					if (raisePropChange)
						RaisePropertyChanged(() => RecentAssayItems);
				}

			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}

		/// <summary>
		/// Rebuilds the directory list.
		/// </summary>
		private void BuildRecentDirectoryList(bool first = false)
		{
			// Builds a new list from the current list's locked entries plus FileManager's recent
			// directories, then swaps it in. It then selects Recent Assays when first is set or
			// that entry was already selected, else the LastOpenFileDirectory entry, else index 0.
			// Assigning the selection reloads the file lists while _dirLock is still held.
			lock (_dirLock)
			{
				var rebuilt = new List<IXfeDirectoryInfo>(_allDirectories);
				// Walks backwards so that RemoveAt does not shift the entries still to be visited;
				// unlocked entries are dropped here and come back from FileManager below.
				for (var i = rebuilt.Count - 1; i >= 0; i--)
				{
					if (rebuilt[i].IsLocked == false)
						rebuilt.RemoveAt(i);
				}

				// Int32.MaxValue asks for every recent directory; the RecentDirectories getter
				// applies the display limit later.
				foreach (var directory in FileManager.GetRecentDirectories(Int32.MaxValue))
				{
					// The check runs against the list being built, so a directory already kept as
					// locked, or added earlier in this loop, is skipped.
					if (DirectoryAlreadyExists(rebuilt, directory.Directory))
						continue;

					try
					{
						// If this check throws, IsAvailable keeps the value FileManager gave it,
						// and the directory is still added.
						directory.IsAvailable = !string.IsNullOrWhiteSpace(directory.DirectoryName) && Directory.Exists(directory.Directory);
					}
					catch (Exception ex)
					{
						ExceptionHelper.HandleException(ex);
					}
					
					rebuilt.Add(directory);
				}
				// The list is replaced with the rebuilt copy once it is complete. Code that
				// already holds the previous instance keeps enumerating that instance, not the new
				// one.
				_allDirectories = rebuilt;

				// Matching the saved directory uses exact string equality, unlike the full-path
				// comparison used for duplicates.
				var last = ConfigurationService.Get<string>(ConfigurationSetting.LastOpenFileDirectory);
				// Index 0 is the locked Recent Assays entry from the constructor, which no rebuild
				// removes while it stays locked.
				var newSelection = _allDirectories.FirstOrDefault(p => p.Directory == last) ?? _allDirectories[0];

				// IsRecentAssaysSelected reads the selection before it is replaced, so a user
				// viewing Recent Assays stays there after a cache update.
				if (first || IsRecentAssaysSelected)
					newSelection = _allDirectories[0];

				SelectedRecentPlaceItem = newSelection;

				RaisePropertyChanged(() => RecentDirectories);
				RaisePropertyChanged(() => FavoriteDirectories);
			}
		}

		/// <summary>
		/// Checks whether a directory is already in the directory list.
		/// </summary>
		/// <param name="directory"></param>
		private bool DirectoryAlreadyExists(List<IXfeDirectoryInfo> directories, string directory)
		{
			// Returns true at the first non-Recent-Assays entry whose full path equals the given
			// one. The string comparison is ordinal, so paths that differ only in letter case
			// count as different. An exception from GetFullPath is not caught here and leaves
			// BuildRecentDirectoryList.
			var exist = false;
			foreach (var dir in directories)
			{
				if (dir.Type == DirectoryType.RecentAssaysFile)
					continue;

				if (Path.GetFullPath(dir.Directory) == Path.GetFullPath(directory))
				{
					exist = true;
					break;
				}
			}
			return exist;
		}

		/// <summary>
		/// Also handles AssayLaunchEvent. Dispatches on the lowercased extension: templates are
		/// imported, design and result files are opened, and on a device result files go to
		/// OpenFileInWaveDesktop instead. Other extensions go to the import services whose
		/// LegacyExtension matches, and the first converted assay decides the open. A path without
		/// an extension does nothing.
		/// </summary>
		public void OpenRecentAssay(string file)
		{
			try
			{
				var fileExt = Path.GetExtension(file);
				if (!string.IsNullOrWhiteSpace(fileExt))
				{
					switch (fileExt.ToLower())
					{
						case ".asy":
							DialogService.Show("Unsupported File Format",
											   "This file format is no longer supported within Wave.  Please go to www.agilent.com for more information on how to convert these files.");
							break;
						case ".asyt":
							ImportTemplate(file);
							break;
						case ".asyd":
							OpenAssay(file, true);
							break;
						case ".asyr":
							if (XfeSettings.IsRunningOnDevice)
							{
								OpenFileInWaveDesktop(file);
							}
							else
							{
								OpenAssay(file, false);
							}
							break;
						case ".xflr":
							if (XfeSettings.IsRunningOnDevice)
							{
								OpenFileInWaveDesktop(file);
							}
							else
							{
								OpenAssay(file, false);
							}

							break;
						default:
							// Stays false when no import service matches or conversion throws, and
							// the unsupported-file message then follows; a missing device returns
							// before reaching that message.
							var openSuccess = false;
							try
							{
								// Select is lazy, so Convert runs for one matching service at a
								// time, and the break after the first open stops any further
								// conversions.
								foreach (var assay in ImportServices
															.Where(importService => 
																		importService.LegacyExtension.ToLower() == fileExt.ToLower())
															.Select(importService => importService.Convert(file)))
								{
									if (Devices.All(d => d.Id != assay.Instrument))
									{
										TraceHelper.WriteWarning("OpenRecentAssay; Device does not exists {0}", assay.Instrument);
										DialogService.Show("Instrument not installed", "The 'Instrument' required to open this file can not be located on this machine.  Please go to www.agilent.com for details on how to download the required files.", MessageBoxButton.OK);
										return;
									}

									// A converted assay that has run is handed to
									// OpenFileInWaveDesktop on a device. Otherwise OpenAssay gets
									// Guid.Empty as the kit and opens in design mode when the
									// assay has not run.
									if (assay.HasRun() && XfeSettings.IsRunningOnDevice)
									{
										OpenFileInWaveDesktop(file);
									}
									else
									{
										OpenAssay(file, Guid.Empty, !assay.HasRun(), assay.TemplateId);
									}
									openSuccess = true;
									break;
								}
							}
							catch (XfdImportCo2Data)
							{
								// This exception is only traced; openSuccess stays false, so the
								// generic unsupported message is shown.
								TraceHelper.WriteError("OpenRecentAssay; {0} is a CO2 file", file);
							}
							catch (Exception ex)
							{
								ExceptionHelper.HandleException(ex);
							}

							if (!openSuccess)
								DialogService.ShowMessage(
									"Selected file is not supported in this version of Wave Pro.", "OK");

							break;
					}
				}
			}
			catch (Exception ex)
			{
				// Failures outside the import loop are shown to the user, whereas those inside it
				// are only handled.
				ExceptionHelper.ShowException(ex);
			}
		}

		/// <summary>
		/// Reads the template once to check its instrument against AvailableInstruments, not
		/// Devices, and then lets FileManager import it. Only when the import succeeds does it
		/// confirm and open the new-file view, passing the instrument id and template name as
		/// arguments.
		/// </summary>
		private void ImportTemplate(string fileName)
		{
			try
			{
				var template = FileManager.Open(fileName, FileAccess.Read, true, false);

				if (AvailableInstruments.All(i => i.Id != template.Instrument))
				{
					DialogService.ShowWarning("Missing Device",
						"The device required to use this template is not currently installed on this machine, please install the device then try again", "Ok");
					return;
				}

				if (FileManager.ImportAssayTemplate(fileName))
				{
					var args = new Dictionary<string, string>
											{
												{"instrument", template.Instrument.ToString()}, {"template", template.Name}
											};

					DialogService.Show("Assay Template Import",
						"The assay template '" + template.Name + "' has been imported into Wave.");

					// open a new assay dialog and navigate to count and seed
					AddView(Regions.Content, typeof(FileNew), args);
				}
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}
		#endregion


		#region Edit result command
		public RelayCommand EditResultCommand { get; private set; }

		/// <summary>
		/// True while a result file is selected; ret matters only if the check throws.
		/// </summary>
		public bool CanEditResult(object arg)
		{
			var ret = false;
			try
			{
				return SelectedResultFile != null;
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}

			return ret;
		}

		/// <summary>
		/// Returns early if a wait cursor is already busy, so a second click during an open is
		/// ignored. Files already open in a tab are refused; otherwise the file opens with its kit,
		/// in design mode when it has not run.
		/// </summary>
		public void ExecuteEditResult(object arg)
		{
			try
			{
				if (WaitCursor.IsBusy)
					return;

				WaitCursor.Show();
				TraceHelper.WriteInfo("ExecuteEditResult;");

				var item = SelectedResultFile;
				if (item == null)
					return;

				// if the file is already in the assay list, let the user know this isn't allowed and get out
				if (FileManager.IsAssayFileOpen(item.FileName))
				{
					TraceHelper.WriteInfo("ExecuteEditResult; User tried to select an already opened file.");
					DialogService.ShowWarning("File already opened", "The file you are attempting to open is already open in your session. Please select it from among the assay tabs.", "Ok");
					return;
				}

				OpenAssay(item.FileName, item.Kit, !item.HasRun, item.TemplateId);
			}
			catch (Exception ex)
			{
				ExceptionHelper.ShowException(ex);
			}
		}
		#endregion

		#region Open recent assay command

		public RelayCommand OpenRecentAssayCommand { get; private set; }

		/// <summary>
		/// Always enabled; every check happens in the execute handler.
		/// </summary>
		public bool CanOpenRecentAssayCommand(object arg)
		{
			return true;
		}

		/// <summary>
		/// Takes the clicked item as an IXfeAssayFileInfo and checks, in this order, that the file
		/// exists, its device and kit are installed, the app is not running on a device, and the
		/// file is not already open. The first three failures offer to drop the file from
		/// FileManager's cache. On a device the file goes to OpenFileInWaveDesktop before the
		/// already-open check is reached.
		/// </summary>
		public void ExecuteOpenRecentAssayCommand(object arg)
		{
			try
			{
				if (WaitCursor.IsBusy)
					return;

				WaitCursor.Show();
				TraceHelper.WriteInfo("ExecuteOpenRecentAssayCommand;");

				var assayFileInfo = arg as IXfeAssayFileInfo;
				if (assayFileInfo == null)
					return;

				if (!FileManager.Exists(assayFileInfo.FileName))
				{
					TraceHelper.WriteWarning("ExecuteOpenRecentAssayCommand; File does not exist {0}", assayFileInfo.FileName);
					if (DialogService.Question("File does not exist",
						"The selected file does not exist. Do you want to remove it from the recent list?",
						"Yes", "No"))
					{
						// Removing the file from FileManager's cache does not change the displayed
						// list, so the item is also removed from the backing list here when
						// present.
						RemoveFromRecentList(assayFileInfo.FileName);
						lock (_recentAssayItemViewModels)
						{
							if (_recentAssayItemViewModels.Contains(assayFileInfo))
							{
								_recentAssayItemViewModels.Remove(assayFileInfo);
								RaisePropertyChanged(() => RecentAssayItems);
							}					
						}
					}
					return;
				}

				//Check if we support the device
				if (Devices.All(d => d.Id != assayFileInfo.Instrument))
				{
					TraceHelper.WriteWarning("ExecuteOpenRecentAssayCommand; Device does not exists {0}", assayFileInfo.Instrument);
					if (DialogService.Question("Instrument not installed", "The 'Instrument' required to open this file can not be located on this machine.  Please go to www.agilent.com for details on how to download the required files.  Would you like to remove this file from your recent list?", "Yes", "No"))
					{
						RemoveFromRecentList(assayFileInfo.FileName);
					}
					return;
				}

				// and kit is supported
				// a run file is only supported if its kit is supported
				if (Kits.All(k => k.Id != assayFileInfo.Kit))
				{
					TraceHelper.WriteWarning("ExecuteOpenRecentAssayCommand; Kit does not exists {0}", assayFileInfo.Kit);
					if (DialogService.Question("App not installed", "The 'App' required to open this file cannot be located on this machine.  Please go to www.agilent.com for details on how to download the required files.  Would you like to remove this file from your recent list?", "Yes", "No"))
					{
						RemoveFromRecentList(assayFileInfo.FileName);
					}

					return;
				}

				if (XfeSettings.IsRunningOnDevice)
				{
					OpenFileInWaveDesktop(assayFileInfo.FileName);
					return;
				}

				// if the file is already in the assay list, let the user know this isn't allowed and get out
				if (FileManager.IsAssayFileOpen(assayFileInfo.FileName))
				{
					TraceHelper.WriteInfo("ExecuteOpenRecentAssayCommand; User tried to select an already opened file.");
					DialogService.ShowWarning("File already opened", "The file you are attempting to open is already open in your session. Please select it from among the assay tabs.", "Ok");
					return;
				}

				OpenAssay(assayFileInfo.FileName, assayFileInfo.Kit, !assayFileInfo.HasRun, assayFileInfo.TemplateId);
			}
			catch (Exception ex)
			{
				ExceptionHelper.ShowException(ex);
			}

		}

		/// <summary>
		/// Handles AssayOpenEvent: the event's AssayName is used as the file path and opened for
		/// analysis, not design.
		/// </summary>
		private void OnOpenAssayRequest(AssayOpenArgs args)
		{
			OpenAssay(args.AssayName, false);
		}

		private void RemoveFromRecentList(string fileName)
		{
			FileManager.RemoveFromCache(fileName);
		}

		/// <summary>
		/// When FileManager can read assay info, the file is refused if it is read-only, if its
		/// device is missing, or if IsPro_Mini is false; a missing kit prompts a question. It then
		/// opens with the file's kit and template. When no info can be read, it opens with
		/// Guid.Empty and template -1.
		/// </summary>
		private void OpenAssay(string fileName, bool designMode)
		{
			// if its a file open it
			var assayInfo = FileManager.GetAssayInfo(fileName);
			if (assayInfo != null)
			{
				//Check if the file is Read-Only
				if ((File.GetAttributes(fileName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				{
					TraceHelper.WriteWarning("OpenAssay; File '{0}' is read-only and will not open properly.", fileName);
					DialogService.Show("File is Read-Only", "The file you are attempting to open is read-only. Please save a non-read-only copy of this file and open it again.", MessageBoxButton.OK);
					return;
				}

				//Check if we support the Device
				if (Devices.All(d => d.Id != assayInfo.Instrument))
				{
					TraceHelper.WriteWarning("OpenAssay; Device does not exists {0}", assayInfo.Instrument);
					DialogService.Show("Instrument not installed", "The 'Instrument' required to open this file can not be located on this machine.  Please go to www.agilent.com for details on how to download the required files.");
					return;
				}

				// a run file is only supported if its kit is supported
				if (Kits.All(k => k.Id != assayInfo.Kit))
				{
					TraceHelper.WriteWarning("OpenAssay; Kit does not exists {0}", assayInfo.Kit);
					if (DialogService.Question("App not installed", "The 'App' required to open this file can not be located on this machine.  Please go to www.agilent.com for details on how to download the required files.", "Yes", "No"))
						return;
				}

				//Check to see if the device is a Mini or Pro
				if (!assayInfo.IsPro_Mini)
				{
					TraceHelper.WriteWarning("OpenAssay; File not supported not a Mini or Pro {0}", assayInfo.InstrumentSerialNumber);
					DialogService.Show("Instrument not supported", "This file has been run on an instrument that is not supported.  Please go to www.agilent.com for information.");
					return;
				}

				OpenAssay(fileName, assayInfo.Kit, designMode, assayInfo.TemplateId);
				return;
			}

			// anythign else just open it with what ever kit we have set to the "kitId"
			OpenAssay(fileName, Guid.Empty, designMode, -1);
		}

		/// <summary>
		/// Builds the navigation arguments (operation Open, kit id, file name, plus device and
		/// templateId for templates) and adds the kit's analyze or design view to the Title region.
		/// An exception from GetView for an unknown kit reaches the caller. Afterwards it refreshes
		/// RecentDirectories and publishes a scroll-up event.
		/// </summary>
		private void OpenAssay(string fileName, Guid kitId, bool designMode, int template)
		{
			WaitCursor.Show();

			// Stays empty when the path has no extension; Path.GetExtension returns null only for
			// a null path.
			var extension = "";
			var fileExtension = Path.GetExtension(fileName);
			if (fileExtension != null)
			{
				extension = fileExtension.ToLower();
			}

			if (".asy".Equals(extension))
			{
				DialogService.Show("Unsupported File Format",
					"This file format is no longer supported within Wave.  Please go to www.agilent.com for more information on how to convert these files.");
				return;
			}

			// A plain comparison is enough because extension has already been lowercased.
			var isTemplate = string.Equals(extension, ".asyt");

			var args = new Dictionary<string, string>
						   {
							   { "operation", ViewModelBase.ViewOperation.Open.ToString() },
							   { "kit", kitId.ToString() },
							   { "assayFileName", fileName },
						   };

			if (isTemplate)
			{
				var assayInfo = FileManager.GetAssayInfo(fileName);
				args.Add("device", assayInfo.Device.ToString());
				args.Add("templateId", assayInfo.TemplateId.ToString());
			}

			// open the analyze view
			AddView(Regions.Title, GetView(kitId, designMode, template), args);

			RaisePropertyChanged(() => RecentDirectories);

			EventAggregator.GetEvent<ScrollViewerEvent>().Publish(ScrollViewerEventType.Up);
		}
		#endregion

		#region Browse Command
		public RelayCommand BrowseCommand { get; private set; }

		/// <summary>
		/// Enabled only with the FileExplorerBrowseComplete permission; a null SecurityService or a
		/// check that throws leaves it disabled.
		/// </summary>
		public bool CanBrowse(object arg)
		{
			var ret = false;
			try
			{
				if ((SecurityService != null) && SecurityService.CanDo(Permission.FileExplorerBrowseComplete))
					ret = true;
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}

			return ret;
		}

		/// <summary>
		/// Opens the file dialog in the folder of the place passed as the argument, or with
		/// selectedDirName left empty. The filter lists only .xflr, but any chosen extension is
		/// dispatched: .asyd opens as design, .asyr and .xflr open for analysis, .asy is refused,
		/// and others go through the import services as in OpenRecentAssay, without the on-device
		/// branch.
		/// </summary>
		public void ExecuteBrowse(object arg)
		{

			try
			{
				WaitCursor.Show();

				var selectedDir = arg as IXfeDirectoryInfo;
				var selectedDirName = string.Empty;
				if (selectedDir != null)
				{
					selectedDirName = selectedDir.Directory;
				}

				const string filter = "Wave Files|*.xflr";
				var name = DialogService.GetOpenFileName("Open Assay", filter, selectedDirName, true);
				// A null name ends the command without opening anything.
				if (name == null)
					return;

				// if the file is already in the assay list, let the user know this isn't allowed and get out
				if (FileManager.IsAssayFileOpen(name))
				{
					TraceHelper.WriteInfo("ExecuteBrowse; User tried to select an already opened file.");
					DialogService.ShowWarning("File already opened", "The file you are attempting to open is already open in your session. Please select it from among the assay tabs.", "Ok");
					return;
				}

				if (!string.IsNullOrWhiteSpace(name))
				{
					var ext = Path.GetExtension(name);
					if (!string.IsNullOrWhiteSpace(ext))
					{
						switch (ext.ToLower())
						{
							case ".asyd":
								OpenAssay(name, true);
								break;
							case ".asyr":
								OpenAssay(name, false);
								break;
							case ".xflr":
								OpenAssay(name, false);
								break;
							case ".asy":
								DialogService.Show("Unsupported File Format",
												   "This file format is no longer supported within Wave.  Please go to www.agilent.com for more information on how to convert these files.");
								break;
							default:

								var openSuccess = false;
								try
								{
									foreach (var assay in ImportServices
																.Where(importService =>
																			importService.LegacyExtension.ToLower() == ext.ToLower())
																.Select(importService => importService.Convert(name)))
									{
										if (Devices.All(d => d.Id != assay.Instrument))
										{
											TraceHelper.WriteWarning("OpenAssay; Device does not exists {0}", assay.Instrument);
											DialogService.Show("Instrument not installed", "The 'Instrument' required to open this file can not be located on this machine.  Please go to www.agilent.com for details on how to download the required files.", MessageBoxButton.OK);
											return;
										}

										OpenAssay(name, Guid.Empty, !assay.HasRun(), assay.TemplateId);
										openSuccess = true;
										break;
									}
								}
								catch (XfdImportCo2Data)
								{
									TraceHelper.WriteError("OpenAssay; {0} is a CO2 file", name);
								}
								catch (Exception ex)
								{
									ExceptionHelper.HandleException(ex);
								}

								if (!openSuccess)
									DialogService.ShowMessage(
										"Selected file is not supported in this version of Wave Pro.", "OK");

								break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Unlike in OpenRecentAssay, an outer failure here is handled and then followed by
				// a generic unsupported-file message.
				ExceptionHelper.HandleException(ex);
				DialogService.ShowMessage(
					"There was an error opening the file, the selected file is not supported in this version of Wave Pro.",
					"OK");
			}
		}
		#endregion

		#region File Open Options Command
		public RelayCommand OpenOptionsCommand { get; private set; }

		public bool CanOpenOptions(object arg)
		{
			return true;
		}

		/// <summary>
		/// Snapshots MaxRecentResults and MaxRecentMicroplates, shows the options dialog, and reads
		/// both values again; each setting that changed re-raises one list's notification. The
		/// options view model is disposed once the dialog returns.
		/// </summary>
		public void ExecuteOpenOptions(object arg)
		{
			try
			{
				using (var vm = ServiceLocator.Current.GetInstance<FileOpenOptionsViewModel>())
				{
					var originalRecentDirs = ConfigurationService.Get<int>(ConfigurationSetting.MaxRecentResults);
					var originalFavoriteDirs = ConfigurationService.Get<int>(ConfigurationSetting.MaxRecentMicroplates);

					DialogService.LaunchDialog<FileOpenOptions>(vm);

					var newRecentDirs = ConfigurationService.Get<int>(ConfigurationSetting.MaxRecentResults);
					var newFavoriteDirs = ConfigurationService.Get<int>(ConfigurationSetting.MaxRecentMicroplates);

					if (originalRecentDirs != newRecentDirs) 
						RaisePropertyChanged(() => RecentDirectories);

					if (originalFavoriteDirs != newFavoriteDirs)
						RaisePropertyChanged(() => FavoriteDirectories);	
				}
			}
			catch (Exception ex)
			{
				ExceptionHelper.ShowException(ex);
			}
		}
		#endregion

		#region Home Command

		public RelayCommand HomeCommand { get; private set; }

		/// <summary>
		/// Enabled only with the FileExplorerHomeComplete permission; a null SecurityService or a
		/// check that throws leaves it disabled.
		/// </summary>
		public bool CanHome(object arg)
		{
			var ret = false;
			try
			{
				if ((SecurityService != null) && SecurityService.CanDo(Permission.FileExplorerHomeComplete))
					ret = true;
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}

			return ret;
		}

		public void ExecuteHome(object arg)
		{
		}

		#endregion

		#region Properties

		#region Recent places list
		#region IsRecentAssaysSelected
		/// <summary>
		/// False while nothing is selected.
		/// </summary>
		public bool IsRecentAssaysSelected
		{
			get
			{
				return _selectedRecentPlaceItem != null && _selectedRecentPlaceItem.Type == DirectoryType.RecentAssaysFile;
			}
		}
		#endregion

		#region SelectedFavoriteRecentPlaceItem
		/// <summary>
		/// Exposes the selection only when it is a favorite, so the favorites list shows no
		/// highlight otherwise; setting it selects through SelectedRecentPlaceItem.
		/// </summary>
		public IXfeDirectoryInfo SelectedFavoriteRecentPlaceItem
		{
			get { return _selectedRecentPlaceItem == null || _selectedRecentPlaceItem.Type != DirectoryType.FavoriteFile ? null : SelectedRecentPlaceItem; }
			set { SelectedRecentPlaceItem = value; }
		}
		#endregion

		#region SelectedRecentRecentPlaceItem
		/// <summary>
		/// Exposes the selection only when it is neither a favorite nor the Recent Assays entry, so
		/// the recent-directories list highlights only its own entries.
		/// </summary>
		public IXfeDirectoryInfo SelectedRecentRecentPlaceItem
		{
			get { return _selectedRecentPlaceItem == null || _selectedRecentPlaceItem.Type == DirectoryType.FavoriteFile || _selectedRecentPlaceItem.Type == DirectoryType.RecentAssaysFile ? null : SelectedRecentPlaceItem; }
			set { SelectedRecentPlaceItem = value; }
		}
		#endregion
		#endregion Recent places list

		#region Remove recent place
		public RelayCommand RemoveRecentPlaceCommand { get; private set; }

		private IXfeDirectoryInfo _selectedRecentPlaceItem;
		/// <summary>
		/// Picking the already-selected directory only reloads the lists and raises nothing.
		/// Otherwise the new place is stored, saved as LastOpenFileDirectory and loaded, followed
		/// by the dependent notifications and a command refresh. Null clears the selection without
		/// saving or loading. Places are compared by Directory string, so two entries with the same
		/// path count as the same place.
		/// </summary>
		public IXfeDirectoryInfo SelectedRecentPlaceItem
		{
			get { return _selectedRecentPlaceItem; }
			set
			{
				if ((_selectedRecentPlaceItem != null) && (value != null) && _selectedRecentPlaceItem.Directory == value.Directory)
				{
					LoadLists(true);
					return;
				}

				_selectedRecentPlaceItem = value;
				// The dependent flags are raised here, before loading, and raised again after
				// LoadLists has run.
				RaisePropertyChanged(() => IsRecentAssaysSelected);
				RaisePropertyChanged(() => SelectedFavoriteRecentPlaceItem);
				RaisePropertyChanged(() => SelectedRecentRecentPlaceItem);

				if (value != null)
				{
					ConfigurationService.Set(ConfigurationSetting.LastOpenFileDirectory, _selectedRecentPlaceItem.Directory);
					LoadLists(true);
				}

				RaisePropertyChanged(() => IsRecentAssaysSelected);
				RaisePropertyChanged(() => SelectedFavoriteRecentPlaceItem);
				RaisePropertyChanged(() => SelectedRecentRecentPlaceItem);
				RaisePropertyChanged(() => SelectedRecentPlaceItem);

				UpdateCommands();
			}
		}
		/// <summary>
		/// Only a RecentFile selection can be removed; favorites and the Recent Assays entry
		/// cannot.
		/// </summary>
		public bool CanRemoveRecentPlace(object arg)
		{
			if (_selectedRecentPlaceItem != null && _selectedRecentPlaceItem.Type == DirectoryType.RecentFile)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Acts on the argument, not on the selection, and only for RecentFile entries. This method
		/// does not edit _allDirectories; the place list changes only on a later rebuild.
		/// </summary>
		public void ExecuteRemoveRecentPlace(object arg)
		{
			var item = arg as IXfeDirectoryInfo;
			if (item != null && item.Type == DirectoryType.RecentFile)
			{
				FileManager.RemoveADirectoryFromRecentDirectories(item);
			}
		}
		#endregion

		#region clear search command/text
		public RelayCommand ClearSearchCommand { get; private set; }
		public bool CanClearSearch(object arg)
		{
			return true;
		}
		/// <summary>
		/// Clears both search boxes; each setter refreshes its own list and its entered flag.
		/// </summary>
		public void ExecuteClearSearch(object arg)
		{
			SearchText = string.Empty;
			SearchVaultText = string.Empty;
		}

		#endregion

		/// <summary>
		/// Currently selected assay file in the result grid.
		/// </summary>
		private IXfeAssayFileInfo _selectedResultFile;
		/// <summary>
		/// Assigning the same reference does nothing; a new value refreshes the details and
		/// audit-viewer flags and re-evaluates the commands.
		/// </summary>
		public IXfeAssayFileInfo SelectedResultFile
		{
			get { return _selectedResultFile; }
			set
			{
				if (_selectedResultFile == value)
					return;

				_selectedResultFile = value;

				RaisePropertyChanged(() => SelectedResultFile);
				RaisePropertyChanged(() => ShowResultFileDetails);
				RaisePropertyChanged(() => ShowAuditTrailViewer);
				UpdateCommands();
			}
		}

		#region view audit trail details

		public RelayCommand ViewAuditTrailCommand { get; private set; }

		public bool CanViewAuditTrail(object arg)
		{
			return true;
		}

		/// <summary>
		/// Opens the selected file read-only and copies its shown entries, in file order, into a
		/// new AuditTrail. It publishes AuditDataFound when the file has any entries at all. A null
		/// selection throws, and that is shown to the user. When the file has no entries, or all of
		/// them are hidden, a no-entries message appears.
		/// </summary>
		public void ExecuteViewAuditTrail(object arg)
		{
			try
			{
				WaitCursor.Show();
				TraceHelper.WriteInfo("ExecuteViewAuditTrail;");

				var fileName = SelectedResultFile.FileName;
				var assay = FileManager.Open(fileName, FileAccess.Read, true, false);

				if ((assay == null) || (!(assay is XfeAssay)))
				{
					MessageBox.Show("There was an error getting the Audit Trail for this file. Please contact Agilent Cell Analysis Technical Support.", "Error");
					return;
				}

				var foundEntries = false;
				var fileAssay = (XfeAssay)assay;
				AuditTrail = new AuditTrail();

				if (fileAssay.AuditTrail.Count > 0)
				{
					// Reset for each viewed file, so the close handler writes back only after a
					// fresh review.
					AuditTrailReviewed = false;

					foreach (var entry in fileAssay.AuditTrail)
					{
						// Templates hide their Settings entries and other files hide their Create
						// entries. The save path keeps the hidden entries and writes the shown ones
						// back under a type that stays shown.
						if ((fileAssay.IsTemplate) || (fileAssay.IsUserTemplate) || (fileAssay.IsSeahorseTemplate))
						{
							// only skip settings as templates don't need this level of detail
							if (entry.AuditTrailType == EventType.Settings)
								continue;
						}
						else
						{
							if (entry.AuditTrailType == EventType.Create)
								continue;
						}

						foundEntries = true;
						var a1Entry = new Agilent.MassSpectrometry.Compliance.AuditTrailEntry();

						a1Entry.EntryType = entry.AuditTrailType.ToString();
						double version = entry.EntityVersion;
						// F1 keeps one decimal place, so 3 shows as "3.0" and 2.47 as "2.5".
						a1Entry.EntityVersion = $"{version:F1}"; // only one digit of precision
						a1Entry.UserName = entry.UserId;
						a1Entry.FullName = a1Entry.UserName;
						a1Entry.ID = entry.ID;
						a1Entry.LocalTime = entry.TimeStamp;
						a1Entry.Category = entry.Category;
						a1Entry.Description = entry.Description;
						// Reason is blanked for every entry rather than copied.
						a1Entry.Reason = "";
						a1Entry.SwName = entry.SwName;
						a1Entry.SwVersion = entry.SwVersion;
						a1Entry.InstrumentName = entry.InstrumentName;
						a1Entry.InstrumentType = entry.InstrumentType;
						a1Entry.HostName = entry.HostName;

						// The patches below use LastOrDefault, which relies on AddEntry appending
						// the new entry at the end of AuditTrailEntries.
						AuditTrail.AddEntry(a1Entry);

						// now copy over the things that the object does not have attributes for
						AuditTrail.AuditTrailEntries.LastOrDefault().ID = entry.ID;
						AuditTrail.AuditTrailEntries.LastOrDefault().IsNew = entry.IsNew;
						AuditTrail.AuditTrailEntries.LastOrDefault().ReviewedBy = entry.ReviewedBy;
						AuditTrail.AuditTrailEntries.LastOrDefault().ReviewTime = entry.ReviewTime;
						AuditTrail.AuditTrailEntries.LastOrDefault().ReviewComment = entry.ReviewComment;
					}

					// Published once per viewed file, with Settings as its payload, after all
					// entries are copied.
					EventAggregator.GetEvent<AuditDataFound>().Publish(EventType.Settings);
				}

				if (!foundEntries)
				{
					// if we don't have editable entries then just say that there are no entries
					MessageBox.Show("There are no audit trail entries in this file.", "No Entries");
				}
			}
			catch (Exception ex)
			{
				ExceptionHelper.ShowException(ex);
			}
		}


		/// <summary>
		/// Fills an entry for the current user with the entry assembly's file name, product name
		/// and version, plus the instrument serial from ServiceProxy; the other fields keep their
		/// defaults.
		/// </summary>
		public Agilent.MassSpectrometry.Compliance.AuditTrailEntry GenerateDefaultAuditTrailEntry()
		{
			Agilent.MassSpectrometry.Compliance.AuditTrailEntry ate = new Agilent.MassSpectrometry.Compliance.AuditTrailEntry {
				EntityName = VersionInfo.FileName,
				UserName = _userManager.CurrentUser
			};
			ate.FullName = ate.UserName;
			ate.SwName = VersionInfo.ProductName;
			ate.SwVersion = VersionInfo.ProductVersion;
			ate.InstrumentName = ServiceProxy.InstrumentSerial;
			ate.InstrumentType = "XFe96P";
			
			return ate;
		}

		public RelayCommand CloseAuditTrailViewCommand { get; private set; }

		public bool CanCloseAuditTrailView(object arg)
		{
			return true;
		}

		/// <summary>
		/// When the review flag is set, reopens the selected file for writing, rebuilds its audit
		/// trail from the reviewed copy, and saves it; the viewer is hidden afterwards. If the file
		/// cannot be read as an XfeAssay, a message is shown and the viewer stays open.
		/// </summary>
		public void ExecuteCloseAuditTrailView(object arg)
		{
			if (AuditTrailReviewed == true)
			{
				AuditTrail audit = AuditTrail;

				TraceHelper.WriteInfo("ExecuteCloseAuditTrailView;");

				var fileName = SelectedResultFile.FileName;
				var assay = FileManager.Open(fileName, FileAccess.ReadWrite, true, false);

				if ((assay == null) || (!(assay is XfeAssay)))
				{
					MessageBox.Show("There was an error getting the Audit Trail for this file. Please contact Agilent Cell Analysis Technical Support.", "Error");
					return;
				}

				var fileAssay = (XfeAssay) assay;
				// The file's audit trail is rewritten from the reviewed copy. Entries the viewer
				// hides and "Audit trail review" entries are kept from the file; review entries
				// from the copy are not written back.
				var isTemplateFile = (fileAssay.IsTemplate) || (fileAssay.IsUserTemplate) || (fileAssay.IsSeahorseTemplate);
				// Copied before Clear so the kept entries can be re-added first, ahead of the
				// reviewed ones.
				var originalEntries = fileAssay.AuditTrail.ToList();
				fileAssay.AuditTrail.Clear();
				// For a non-template file with one Create entry, one review-category entry and
				// three other entries, the first two are re-added here and the other three come
				// back from the reviewed copy below.
				foreach (var kept in originalEntries.Where(e => string.Equals(e.Category, "Audit trail review", StringComparison.OrdinalIgnoreCase) || e.AuditTrailType == (isTemplateFile ? EventType.Settings : EventType.Create)))
					fileAssay.AuditTrail.Add(kept);

				foreach (var entry in audit.AuditTrailEntries)
				{
					// we can skip all of the features audit trail entries
					if (!entry.Category.Equals("Audit trail review", StringComparison.OrdinalIgnoreCase))
					{
						MIRONO.Infrastructure.Diagnostics.AuditTrailEntry aEntry = new MIRONO.Infrastructure.Diagnostics.AuditTrailEntry();
						// The entry keeps the type it was read with (the viewer shows it as its
						// entry type), so it stays shown wherever it was shown before.
						aEntry.AuditTrailType = (EventType)Enum.Parse(typeof(EventType), entry.EntryType);

						aEntry.UserId = entry.UserName;
						aEntry.ID = entry.ID;
						aEntry.TimeStamp = entry.LocalTime.DateTime;
						aEntry.Category = entry.Category;
						aEntry.Description = entry.Description;
						aEntry.SwName = entry.SwName;
						aEntry.SwVersion = entry.SwVersion;
						aEntry.InstrumentName = entry.InstrumentName;
						aEntry.InstrumentType = entry.InstrumentType;
						aEntry.HostName = entry.HostName;
						aEntry.IsNew = entry.IsNew;
						// Any entry that has a reviewer is stamped with the current user, which
						// replaces the name held in the copy.
						aEntry.ReviewedBy = string.IsNullOrEmpty(entry.ReviewedBy) ? "" : _userManager.CurrentUser;
						// ReviewTime is copied only when the entry has one.
						if (entry.ReviewTime.HasValue)
							aEntry.ReviewTime = entry.ReviewTime.Value.DateTime; 
						aEntry.ReviewComment = entry.ReviewComment;

						fileAssay.AuditTrail.Add(aEntry);
					}
				}

				// Saves the whole assay back to the same path.
				FileManager.Save(assay, fileName, true, false, true, false, true);
			}

			DisplayAuditTrailViewer = false;
		}
		#endregion

		#region Assay Results: Sort Order

		/// <summary>
		/// Setting true selects Name, and setting false leaves the mode unchanged. Either way the
		/// current mode is saved and all three sort flags are raised, but RecentAssayItems is not
		/// re-raised here; SortResults does that.
		/// </summary>
		public bool AssayResultsSortName
		{
			get { return _sortMode == ResultsSortMode.Name; }
			set
			{
				if (value)
				{
					// the current value was changed to name, incase it was something else
					_sortMode = ResultsSortMode.Name;
				}


				//if we were called by the menu item it will set both
				//menu items but we only need to save it once
				ConfigurationService.Set(ConfigurationSetting.AssayResultsSortMode.ToString(), ((int)_sortMode).ToString());
				RaisePropertyChanged(() => AssayResultsSortName);
				RaisePropertyChanged(() => AssayResultsSortMostRecent);
				RaisePropertyChanged(() => AssayResultsSortInstrument);
			}
		}

		/// <summary>
		/// Same pattern as AssayResultsSortName, for MostRecent.
		/// </summary>
		public bool AssayResultsSortMostRecent
		{
			get { return _sortMode == ResultsSortMode.MostRecent; }
			set
			{
				if (value)
				{
					// the current value was changed to most recent, incase it was something else
					_sortMode = ResultsSortMode.MostRecent;
				}

				//if we were called by the menu item it will set both
				//menu items but we only need to save it once
				ConfigurationService.Set(ConfigurationSetting.AssayResultsSortMode.ToString(), ((int)_sortMode).ToString());
				RaisePropertyChanged(() => AssayResultsSortName);
				RaisePropertyChanged(() => AssayResultsSortMostRecent);
				RaisePropertyChanged(() => AssayResultsSortInstrument);
			}
		}

		/// <summary>
		/// Same pattern as AssayResultsSortName, for InstrumentMode, which RecentAssayItems sorts
		/// by instrument and then name.
		/// </summary>
		public bool AssayResultsSortInstrument
		{
			get { return _sortMode == ResultsSortMode.InstrumentMode; }
			set
			{
				if (value)
				{
					// the current value was changed to most instrument, incase it was something else
					_sortMode = ResultsSortMode.InstrumentMode;
				}


				//if we were called by the menu item it will set both
				//menu items but we only need to save it once
				ConfigurationService.Set(ConfigurationSetting.AssayResultsSortMode.ToString(), ((int)_sortMode).ToString());
				RaisePropertyChanged(() => AssayResultsSortName);
				RaisePropertyChanged(() => AssayResultsSortMostRecent);
				RaisePropertyChanged(() => AssayResultsSortInstrument);
			}
		}

		/// <summary>
		/// Changes the mode shared with the vault list without saving it, and raises only
		/// RecentAssayItems; the vault list picks up the new mode on its next read.
		/// </summary>
		public void SortResults(ResultsSortMode mode)
		{
			_sortMode = mode;

			RaisePropertyChanged(() => RecentAssayItems);
		}

		/// <summary>
		/// Changes the shared mode without saving it, and raises only VaultAssayItems.
		/// </summary>
		public void SortVaultResults(ResultsSortMode mode)
		{
			_sortMode = mode;

			RaisePropertyChanged(() => VaultAssayItems);
		}

		#endregion

		#region Search
		/// <summary>
		/// Read directly by RecentAssayItems; it starts null, which that getter treats as no
		/// filter.
		/// </summary>
		private string _searchText;

		/// <summary>
		/// Matching in RecentAssayItems is a case-insensitive substring test on Name.
		/// Whitespace-only text turns the filter off but still counts as entered, because
		/// IsSearchTextEntered checks Length.
		/// </summary>
		public string SearchText
		{
			get { return _searchText; }
			set
			{
				if (_searchText == value)
					return;

				_searchText = value;
				RaisePropertyChanged(() => SearchText);
				RaisePropertyChanged(() => RecentAssayItems);
				IsSearchTextEntered = _searchText.Length > 0;
			}
		}

		private bool _isSearchTextEntered;

		/// <summary>
		/// Raised only when the value actually changes.
		/// </summary>
		public bool IsSearchTextEntered
		{
			get { return _isSearchTextEntered; }
			set
			{
				if (_isSearchTextEntered == value)
					return;

				_isSearchTextEntered = value;
				RaisePropertyChanged(() => IsSearchTextEntered);
			}
		}
		#endregion Search

		#region Vault Search
		/// <summary>
		/// Read directly by VaultAssayItems; it starts null, which that getter treats as no filter.
		/// </summary>
		private string _searchVaultText;

		/// <summary>
		/// Works like SearchText but filters VaultAssayItems; for example, "run" matches "Run 12"
		/// and "prerun".
		/// </summary>
		public string SearchVaultText
		{
			get { return _searchVaultText; }
			set
			{
				if (_searchVaultText == value)
					return;

				_searchVaultText = value;
				RaisePropertyChanged(() => SearchVaultText);
				RaisePropertyChanged(() => VaultAssayItems);
				IsSearchVaultTextEntered = _searchVaultText.Length > 0;
			}
		}

		private bool _isSearchVaultTextEntered;

		/// <summary>
		/// Raised only when the value actually changes.
		/// </summary>
		public bool IsSearchVaultTextEntered
		{
			get { return _isSearchVaultTextEntered; }
			set
			{
				if (_isSearchVaultTextEntered == value)
					return;

				_isSearchVaultTextEntered = value;
				RaisePropertyChanged(() => IsSearchVaultTextEntered);
			}
		}
		#endregion Search
		#endregion
	}

}
