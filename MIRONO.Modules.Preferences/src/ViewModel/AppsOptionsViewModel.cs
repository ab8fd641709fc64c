namespace MIRONO.Modules.Preferences.ViewModel
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel.Composition;
	using System.Diagnostics.CodeAnalysis;
	using System.Diagnostics.Contracts;
	using System.Linq;
	using System.Windows;
	using MIRONO.Infrastructure.Interfaces;
	using MIRONO.Infrastructure.Interfaces.Options;
	using MIRONO.Infrastructure.Interfaces.Services;
	using MIRONO.Infrastructure.Helpers;
	using MIRONO.Presentation.Controls;

	/// <summary>
	/// ViewModel class encapsulating the ApplicationView.
	/// </summary>
	public class AppsOptionsViewModel : XfeOptionsViewModelBase, IXfeOptionsPart
	{
        /// <summary>
        /// Keeps the latest set of imported parts. The visible list is rebuilt from it whenever the
        /// imports are assigned.
        /// </summary>
        private IEnumerable<Lazy<IAppOptionsPart, IExportOrderMap>> lazyAppsOptionsParts;

		[ImportMany]
		public IEnumerable<Lazy<IAppOptionsPart, IExportOrderMap>> LazyAppsOptionsParts
		{
			set
			{
                this.lazyAppsOptionsParts = value;

                // Clearing first means that recomposition replaces the list instead of appending
                // duplicates.
                this.appsOptions.Clear();
                // The parts are ordered by their export metadata ID. Reading Value creates every
                // part immediately, not when it is first shown.
                foreach (var onePart in this.lazyAppsOptionsParts.OrderBy(s => s.Metadata.ID))
                {
                    this.appsOptions.Add(onePart.Value);
                }
            }
		}

		/// <summary>
		/// Gets AppsOptions property.  This property returns a list of IAppOptionsPart.
		/// </summary>
        public ObservableCollection<IAppOptionsPart> AppsOptions
		{
			get { return this.appsOptions; }
		}

	    /// <summary>
		/// This property defines the currently selected apps options.
		/// </summary>
		public static readonly DependencyProperty selectedIndexProperty = DependencyProperty.Register("SelectedIndex", typeof(int), typeof(AppsOptionsViewModel), new PropertyMetadata(0));

		/// <summary>
		/// Gets or sets SelectedIndex property.  This property returns an int the represents the SelectedIndex for the Apps.
		/// </summary>
		public int SelectedIndex
		{
			get
			{
				return (int)this.GetValue(selectedIndexProperty);
			}

			set
			{
				this.SetValue(selectedIndexProperty, value);
			}
		}

		/// <summary>
		/// Gets a value indicating whether the current state is dirty.
		/// </summary>
		public override bool IsDirty
		{
			get
			{
				// The options are dirty if any of the app options parts are dirty.
				return appsOptions.Any(part =>
				{
				    var optionsPart = part as ViewModelBase;
				    return optionsPart != null && optionsPart.IsDirty;
				});
			}
		}

		/// <summary>
		/// Gets Header property.
		/// </summary>
		public string Header
		{
			get { return "Apps"; }
		}

		/// <summary>
		/// Gets second header property.
		/// </summary>
		public string Header2
		{
			get { return ""; }
		}

		/// <summary>
		/// Gets a value indicating whether header second line property.
		/// </summary>
		public bool HasSecondHeaderLine
		{
			get { return false; }
		}

		/// <summary>
		/// Initializes a new instance of the AppsOptionsViewModel class.
		/// </summary>
		public AppsOptionsViewModel()
		{
		}

		/// <summary>
		/// The Apps Options.
		/// </summary>
        private ObservableCollection<IAppOptionsPart> appsOptions = new ObservableCollection<IAppOptionsPart>();

		/// <summary>
		/// Initialize all the settings.
		/// </summary>
		public override void Initialize()
		{
            base.Initialize();
        }

        /// <summary>
		/// Update the commands for the view model.
		/// </summary>
		public override void UpdateCommands()
		{
            base.UpdateCommands();
        }

		/// <summary>
		/// On property changed.
		/// </summary>
		/// <param name="e">A DependencyPropertyChangedEventArgs.</param>
		public override void OnXfeOptionsViewModelBasePropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnXfeOptionsViewModelBasePropertyChanged(e);
		}

		/// <summary>
		/// Save any changes that have been made.
		/// </summary>
		public override void SaveChanges()
		{
            base.SaveChanges();
		}

		/// <summary>
		/// Reset the value back to their initial values.
		/// </summary>
		public override void CancelChanges()
		{
            base.CancelChanges();

            // Clearing initialized lets the base Initialize run its first-load path again after a
            // cancel.
            this.initialized = false;
            this.Initialize();
        }

		/// <summary>
		/// Generic parameter changed property.
		/// </summary>
		/// <param name="o">The dependency object.</param>
		/// <param name="e">A DependencyPropertyChangedEventArgs.</param>
		private static void OnPropertyValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
			AppsOptionsViewModel vm = o as AppsOptionsViewModel;
			if (vm.initialized)
			{
			    if (!vm.IsDirty)
			    {
			        vm.IsDirty = true;
			    }
            }
		}
	}
}
