/*
 * Backs an options dialog for recent-file counts and favourite folders. When MEF composition
 * completes, it loads three counts from the configuration service and the favourite folder list
 * from the directory cache provider. The user can add, repoint and remove folders through
 * dialog-driven commands, and Save writes everything back. An initialized flag separates loading
 * from editing: the property callbacks and folder commands mark the model dirty only after
 * Initialize has finished, and Save is enabled only while dirty. Cancel reloads the stored values
 * and clears the dirty flag before closing the window passed as the command argument.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Diagnostics;
using System.ComponentModel.Composition;
using MIRONO.Presentation.Controls;


namespace MIRONO.Presentation.Shell.ViewModel
{
	/// <summary>
	/// NonShared creation means each MEF import gets its own view model, so dirty state and the
	/// edited folder list are never shared between dialogs.
	/// </summary>
	[Export(typeof(FileOpenOptionsViewModel))]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public class FileOpenOptionsViewModel : ViewModelBase, IPartImportsSatisfiedNotification
	{
		#region Properties and Fields
		#region IsDirty DependencyProperty Regristration
		/// <summary>
		/// Has no change callback, so setting IsDirty inside the other callbacks does not re-enter
		/// them.
		/// </summary>
		public static readonly DependencyProperty isDirtyProperty =
		    DependencyProperty.Register("IsDirty", typeof(bool), typeof(FileOpenOptionsViewModel), new PropertyMetadata(false));

		#endregion
		#region DependencyProperty Registry

		/// <summary>
		/// The three counts share OnPropertyValueChanged, which marks the model dirty only once
		/// initialized is true; their defaults are 0, 0 and 1 until Initialize loads the stored
		/// values.
		/// </summary>
		public static readonly DependencyProperty NumberOfDesignFilesProperty =
			 DependencyProperty.Register("NumberOfDesignFiles", typeof(int), typeof(FileOpenOptionsViewModel),
			 new PropertyMetadata(0, OnPropertyValueChanged));

		public static readonly DependencyProperty NumberOfResultFilesProperty =
			 DependencyProperty.Register("NumberOfResultFiles", typeof(int), typeof(FileOpenOptionsViewModel),
			 new PropertyMetadata(0, OnPropertyValueChanged));

		public static readonly DependencyProperty NumberOfRecentPlacesProperty =
			 DependencyProperty.Register("NumberOfRecentPlaces", typeof(int), typeof(FileOpenOptionsViewModel),
			 new PropertyMetadata(1, OnPropertyValueChanged));

		/// <summary>
		/// The default collection in metadata is one instance shared by every view model, so the
		/// constructor gives each view model its own collection before Initialize refills it.
		/// </summary>
		public static readonly DependencyProperty FavoritePlacesProperty =
			DependencyProperty.Register("FavoritePlaces", typeof(ObservableCollection<string>), typeof(FileOpenOptionsViewModel),
			new PropertyMetadata(new ObservableCollection<string>(), OnPropertyValueChanged));

		public static readonly DependencyProperty SelectedFavoritePlaceItemProperty =
			DependencyProperty.Register("SelectedFavoritePlaceItem", typeof(string), typeof(FileOpenOptionsViewModel),
			new PropertyMetadata(null, OnSelectedFavoritePlaceItemValueChanged));
		#endregion

		#region Imports
		[Import]
		public IDirectoryCacheProvider DirectoryCacheProvider
		{
			get; set;
		}
		#endregion

		/// <summary>
		/// Stays false while Initialize fills the properties, so values loaded from configuration
		/// do not count as user edits.
		/// </summary>
		protected bool initialized = false;

		public override bool IsDirty
		{
			get { return (bool)GetValue(isDirtyProperty); }
			set { SetValue(isDirtyProperty, value); }
		}

		public int NumberOfDesignFiles
		{
			get { return (int)GetValue(NumberOfDesignFilesProperty); }
			set { SetValue(NumberOfDesignFilesProperty, value); }
		}

		public int NumberOfResultFiles
		{
			get { return (int)GetValue(NumberOfResultFilesProperty); }
			set { SetValue(NumberOfResultFilesProperty, value); }
		}

		public int NumberOfRecentPlaces
		{
			get { return (int)GetValue(NumberOfRecentPlacesProperty); }
			set { SetValue(NumberOfRecentPlacesProperty, value); }
		}

		public ObservableCollection<string> FavoritePlaces
		{
			get { return (ObservableCollection<string>)GetValue(FavoritePlacesProperty); }
			private set { SetValue(FavoritePlacesProperty, value); }
		}

		public string SelectedFavoritePlaceItem
		{
			get { return (string)GetValue(SelectedFavoritePlaceItemProperty); }
			set { SetValue(SelectedFavoritePlaceItemProperty, value); }
		}



		#endregion

		#region Commands
		public RelayCommand AddFolderCommand
		{
			get;
			private set;
		}

		public bool CanAddFolder(object arg)
		{
			return true;
		}

		/// <summary>
		/// Changing the collection's contents raises no dependency-property change, so this method
		/// marks the model dirty itself; a cancelled dialog (empty path) or a folder already in the
		/// list leaves everything unchanged.
		/// </summary>
		public void ExecuteAddFolder(object arg)
		{
			string directory = DialogService.GetFolder(true);
			if (!string.IsNullOrEmpty(directory) && !FavoritePlaces.Contains(directory))
			{
				FavoritePlaces.Add(directory);
				if (initialized)
				{
					IsDirty = true;
					UpdateCommands();
				}
	
			}
		}

		public RelayCommand RemoveFolderCommand
		{
			get;
			private set;
		}

		public bool CanRemoveFolder(object arg)
		{
			return true;
		}

		/// <summary>
		/// The argument's ToString is the folder path to remove; a null argument does nothing.
		/// </summary>
		public void ExecuteRemoveFolder(object sender)
		{
			if (sender == null)
			{
				return;
			}
			var place = sender.ToString();
			FavoritePlaces.Remove(place);
			if (initialized)
			{
				IsDirty = true;
				UpdateCommands();
			}
		}

		public RelayCommand BrowseFolderCommand
		{
			get;
			private set;
		}

		public bool CanBrowseFolder(object arg)
		{
			return true;
		}

		public void ExecuteBrowseFolder(object arg)
		{
			if (arg == null)
			{
				return;
			}
			string directory = DialogService.GetFolder(true);
			// The argument is the favourite place to point at the chosen folder, as for Remove;
			// a cancelled dialog or a folder already in the list changes nothing.
			int index = FavoritePlaces.IndexOf(arg.ToString());
			if (!string.IsNullOrEmpty(directory) && index >= 0 && !FavoritePlaces.Contains(directory))
			{
				FavoritePlaces[index] = directory;
				if (initialized)
				{
					IsDirty = true;
					UpdateCommands();
				}
			}
		}

		public RelayCommand SaveCommand
		{
			get;
			private set;
		}

		/// <summary>
		/// Save is enabled only while there are unsaved edits; UpdateCommands makes bound buttons
		/// re-query this after each edit.
		/// </summary>
		public virtual bool CanSave(object arg)
		{
			return IsDirty;
		}

		public virtual void ExecuteSave(object arg)
		{
			SaveChanges();
			(arg as Window).Close();
		}

		public RelayCommand CancelCommand
		{
			get;
			private set;
		}

		public virtual bool CanCancel(object arg)
		{
			return true;
		}

		public virtual void ExecuteCancel(object arg)
		{
			// An unchanged model closes straight away; otherwise the user is asked, and answering
			// No keeps the window open with the edits intact.
			if (!IsDirty || (IsDirty && DialogService.Question("Cancel Changes", "Are you sure you want to discard the changes?", "Yes", "No")))
			{
				CancelChanges();
				(arg as Window).Close();
			}
		}

		#endregion

		#region Constructors
		public FileOpenOptionsViewModel() : base()
		{
			FavoritePlaces = new ObservableCollection<string>();
			AddFolderCommand = new RelayCommand(ExecuteAddFolder, CanAddFolder);
			RemoveFolderCommand = new RelayCommand(ExecuteRemoveFolder, CanRemoveFolder);
			BrowseFolderCommand = new RelayCommand(ExecuteBrowseFolder, CanBrowseFolder);
			SaveCommand = new RelayCommand(ExecuteSave, CanSave);
			CancelCommand = new RelayCommand(ExecuteCancel, CanCancel);
		}

		public override void Initialize()
		{
			base.Initialize();
			if (ConfigurationService != null)
			{
				if (!initialized)
				{
					// Each count is read as an int; these assignments fire OnPropertyValueChanged,
					// which ignores them because initialized is still false.
					NumberOfDesignFiles = ConfigurationService.Get<int>(ConfigurationSetting.MaxRecentAssayDesigns);
					NumberOfResultFiles = ConfigurationService.Get<int>(ConfigurationSetting.MaxRecentResults);
					NumberOfRecentPlaces = ConfigurationService.Get<int>(ConfigurationSetting.MaxRecentMicroplates);
					FavoritePlaces.Clear();
					foreach (IXfeDirectoryInfo info in DirectoryCacheProvider.GetFavoriteDirectoryInfo())
					{
						FavoritePlaces.Add(info.Directory);
					}
					// Set last so that edits made from now on, including the command-driven
					// changes to FavoritePlaces, mark the model dirty.
					initialized = true;

				}
			}
		}

		/// <summary>
		/// Raises CanExecuteChanged on all five commands so bound buttons re-query; for example,
		/// Save becomes enabled after IsDirty turns true.
		/// </summary>
		public override void UpdateCommands()
		{
			base.UpdateCommands();
			AddFolderCommand.OnCanExecuteChanged();
			RemoveFolderCommand.OnCanExecuteChanged();
			BrowseFolderCommand.OnCanExecuteChanged();
			SaveCommand.OnCanExecuteChanged();
			CancelCommand.OnCanExecuteChanged();
		}


		private static void OnPropertyValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			FileOpenOptionsViewModel viewModel = o as FileOpenOptionsViewModel;
			if (viewModel.initialized)
			{
				if (viewModel.IsDirty == false)
				{
					viewModel.IsDirty = true;
				}
				viewModel.UpdateCommands();
			}
		}

		/// <summary>
		/// A selection change is not a setting change, so it only refreshes the Remove command and
		/// leaves IsDirty alone.
		/// </summary>
		private static void OnSelectedFavoritePlaceItemValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			FileOpenOptionsViewModel viewModel = o as FileOpenOptionsViewModel;
			if (viewModel.initialized)
			{
				viewModel.RemoveFolderCommand.OnCanExecuteChanged();
			}
		}

		#endregion

		private void SaveChanges()
		{
			if (ConfigurationService != null)
			{
				// Counts are written as invariant-culture strings, so 10 becomes "10" whatever the
				// user's locale.
				ConfigurationService.Set(ConfigurationSetting.MaxRecentAssayDesigns, 
					                     NumberOfDesignFiles.ToString(CultureInfo.InvariantCulture), "");
				ConfigurationService.Set(ConfigurationSetting.MaxRecentResults,
										 NumberOfResultFiles.ToString(CultureInfo.InvariantCulture), "");
				ConfigurationService.Set(ConfigurationSetting.MaxRecentMicroplates,
										 NumberOfRecentPlaces.ToString(CultureInfo.InvariantCulture), "");
				// ToList hands the provider a snapshot of the current favourites rather than the
				// bound collection itself.
				DirectoryCacheProvider.SyncFavorites(FavoritePlaces.ToList());
				IsDirty = false;
				UpdateCommands();
			}
			else
			{
				DialogService.ShowMessage("Unable to save changes", "OK");
			}
		}

		private void CancelChanges()
		{
		       // Clearing initialized lets Initialize reload the stored counts and folders,
		       // dropping unsaved edits without marking them dirty; IsDirty is then cleared
		       // explicitly because reloading does not reset it.
		       initialized = false;
			   Initialize();
			   IsDirty = false;
		}

		#region IPartImportsSatisfiedNotification Members

		/// <summary>
		/// MEF calls this once imports are set, so DirectoryCacheProvider is available when
		/// Initialize reads the favourites; any failure goes to ExceptionHelper instead of escaping
		/// composition.
		/// </summary>
		public void OnImportsSatisfied()
		{
			try
			{
				Initialize();
			}
			catch(Exception e)
			{
				ExceptionHelper.HandleException(e);
			}
	
		}


		#endregion
	}
}
