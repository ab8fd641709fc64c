using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Library;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using System.Collections.ObjectModel;
using MIRONO.Presentation.Controls;
using MIRONO.Infrastructure.Interfaces.Services;
using System.IO;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Pretreatments
{
    /// <summary>
    /// Edits one pretreatment condition. Reagent and solvent fields are written straight through to
    /// the condition's Pretreatment object, and the library lists come from the catalog service.
    /// </summary>
    public class PretreatmentConditionDetailViewModel : ConditionBaseViewModel
    {
        /// <summary>
        /// The catalog data service
        /// </summary>
        private ICatalogDataService _catalogDataService;

        /// <summary>
        /// The reagent visibility
        /// </summary>
        private Visibility _reagentVisibility;

        /// <summary>
        /// Gets the Catalog Data Service
        /// </summary>
        /// <value>The Catalog Data Service</value>
        [Import]
        protected ICatalogDataService CatalogDataService
        {
            // Resolved lazily from the service locator when MEF has not injected a value, then
            // cached.
            get { return _catalogDataService ?? (_catalogDataService = CommonServiceLocator.ServiceLocator.Current.GetInstance<ICatalogDataService>()); }
            set { _catalogDataService = value; }
        }

        /// <summary>
        /// Gets the pretreatment.
        /// </summary>
        /// <value>
        /// The pretreatment.
        /// </value>
        protected PretreatmentCondition Pretreatment
        {
            get
            {
                return Condition as PretreatmentCondition;
            }
        }

        #region Library Properties

        /// <summary>
        /// Gets the library pretreatments.
        /// </summary>
        /// <value>
        /// The library pretreatments.
        /// </value>
        public ObservableCollection<Pretreatment> LibraryPretreatments
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description
        {
            get
            {
                // Unlike the setters, the getters assume Pretreatment and its inner Pretreatment
                // are not null. A condition that is not a PretreatmentCondition throws when these
                // getters are read.
                return Pretreatment.Pretreatment.Details;
            }
            set
            {
                if (Pretreatment == null
                    || Pretreatment.Pretreatment == null
                    || Pretreatment.Pretreatment.Details == value)
                {
                    return;
                }

                Pretreatment.Pretreatment.Details = value;
                RaisePropertyChanged(() => Description);
                // Refreshing the commands matters here because saving is enabled only while
                // Description is non-empty.
                UpdateCommands();

            }
        }

        /// <summary>
        /// Gets the reagents.
        /// </summary>
        /// <value>
        /// The reagents.
        /// </value>
        public ObservableCollection<Compound> Reagents
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the units of measure.
        /// </summary>
        /// <value>
        /// The units of measure.
        /// </value>
        public List<string> UnitsOfMeasure { get; private set; }

        /// <summary>
        /// Gets or sets the name of the compound.
        /// </summary>
        /// <value>
        /// The name of the compound.
        /// </value>
        public string CompoundName
        {
            get
            {
                return Pretreatment.Pretreatment.CompoundName;
            }
            set
            {
                if (Pretreatment == null
                    || Pretreatment.Pretreatment == null
                    || Pretreatment.Pretreatment.CompoundName == value)
                {
                    return;
                }

                Pretreatment.Pretreatment.CompoundName = value;
                RaisePropertyChanged(() => CompoundName);
                UpdateCommands();

            }
        }

        /// <summary>
        /// Gets or sets the concentration.
        /// </summary>
        /// <value>
        /// The concentration.
        /// </value>
        public double? Concentration
        {
            get
            {
                return Pretreatment.Pretreatment.Concentration;
            }
            set
            {
                if (Pretreatment == null
                    || Pretreatment.Pretreatment == null
                    || Pretreatment.Pretreatment.Concentration == value)
                {
                    return;
                }

                // The group concentration event is published only when a previous concentration
                // exists. Setting the first value is silent, and clearing to null reports a new
                // concentration of 0.
                if (Pretreatment.Pretreatment.Concentration != null)
                {
                    var oldValue = (double)Pretreatment.Pretreatment.Concentration;
                    var newValue = value != null ? (double)value : 0;

                    // The compound and unit are read before the assignment, so the event describes
                    // the reagent the old concentration belonged to.
                    var groupConcenctrationEvent = new GroupConcentrationChangeEventArgs
                    {
                        AssayID = Assay.Guid,
                        Compound = CompoundName,
                        OldConcentration = oldValue,
                        NewConcentration = newValue,
                        ConcentrationUnit = ConcentrationUnit,
                        PortLocation = null
                    };

                    this.EventAggregator.GetEvent<GroupConcentrationChangeEvent>().Publish(groupConcenctrationEvent);
                }

                // The value is stored only after the event is published, so handlers still see the
                // old concentration on the model.
                Pretreatment.Pretreatment.Concentration = value;
                RaisePropertyChanged(() => Concentration);
                UpdateCommands();
            }
        }

        /// <summary>
        /// Gets or sets the concentration unit.
        /// </summary>
        /// <value>
        /// The concentration unit.
        /// </value>
        public string ConcentrationUnit
        {
            get
            {
                return Pretreatment.Pretreatment.ConcentrationUnit;
            }
            set
            {
                if (Pretreatment == null
                    || Pretreatment.Pretreatment == null
                    || Pretreatment.Pretreatment.ConcentrationUnit == value)
                {
                    return;
                }

                Pretreatment.Pretreatment.ConcentrationUnit = value;
                RaisePropertyChanged(() => ConcentrationUnit);
                UpdateCommands();

            }
        }

        /// <summary>
        /// Gets or sets the solvent.
        /// </summary>
        /// <value>
        /// The solvent.
        /// </value>
        public string Solvent
        {
            get
            {
                return Pretreatment.Pretreatment.Solvent;
            }
            set
            {
                if (Pretreatment == null
                    || Pretreatment.Pretreatment == null
                    || Pretreatment.Pretreatment.Solvent == value)
                {
                    return;
                }

                Pretreatment.Pretreatment.Solvent = value;
                RaisePropertyChanged(() => Solvent);
                UpdateCommands();

            }
        }

        /// <summary>
        /// Gets or sets the solvent percentage.
        /// </summary>
        /// <value>
        /// The solvent percentage.
        /// </value>
        public decimal? SolventPercentage
        {
            get
            {
                return Pretreatment.Pretreatment.SolventPercentage;
            }
            set
            {
                if (Pretreatment == null
                    || Pretreatment.Pretreatment == null
                    || Pretreatment.Pretreatment.SolventPercentage == value)
                {
                    return;
                }

                Pretreatment.Pretreatment.SolventPercentage = value;
                RaisePropertyChanged(() => SolventPercentage);
                UpdateCommands();
            }
        }
        /// <summary>
        /// Gets or sets the reagent visibility.
        /// </summary>
        /// <value>
        /// The reagent visibility.
        /// </value>
        public Visibility ReagentVisibility
        {
            get
            {
                return _reagentVisibility;
            }
            set
            {
                _reagentVisibility = value;
                RaisePropertyChanged(() => ReagentVisibility);
            }
        }

        #endregion Library Properties

        /// <summary>
        /// Initializes a new instance of the <see cref="PretreatmentConditionDetailViewModel"/> class.
        /// </summary>
        /// <param name="xfeAssay">The xfe assay.</param>
        /// <param name="condition">The pretreatment condition.</param>
        public PretreatmentConditionDetailViewModel(IXfeAssay xfeAssay, PretreatmentCondition condition)
            : base(xfeAssay, condition)
        {
            // Commands are created before LoadData and the subscription, because property setters
            // call UpdateCommands, which uses these commands.
            Icon = "Pretreat_Icon";

            SelectPretreatmentCommand = new RelayCommand(ExecuteSelectPretreatmentCommand, CanSelectPretreatmentCommand);
            SavePretreatmentCommand = new RelayCommand(ExecuteSavePretreatmentCommand, CanSavePretreatmentCommand);
            SelectPreTreatmentReagentCommand = new RelayCommand(ExecuteSelectPreTreatmentReagent, CanSelectPreTreatmentReagent);
            RemoveReagentCommand = new RelayCommand(ExecuteRemoveReagent, CanRemoveReagent);


            LoadData();

            Name = "Edit Pretreatment";

            // Subscribe to catalog changes
            this.EventAggregator.GetEvent<CatalogItemChangeEvent>().Subscribe(RefreshList);
        }

        #region Events

        public void RefreshList(CatalogItemChangeEventArgs obj)
        {
            //Reload any list affected by the subdirectory change

            if (ViewModelBase.NeedInvoke)
            {
                // Re-enters on the dispatcher, because LibraryPretreatments is bound to the view.
                BeginInvoke(() =>
                {
                    RefreshList(obj);
                });
                return;
            }


            if ("Pretreatments" == obj.SubDir)
            {
                switch (obj.ChangeType)
                {
                
                    // Only a newly created pretreatment file reloads the list. Changes and
                    // deletions leave it as it is.
                    case WatcherChangeTypes.Created:
                        {
                            LibraryPretreatments.Clear();
                            // Entries arrive through the AddPretreatment callback, which marshals
                            // each one onto the UI thread.
                            this.CatalogDataService.Get<Pretreatment>(AddPretreatment);

                            break;
                        }
                }
            }
        }

        #endregion

        #region SelectPreTreatmentReagentCommand

        /// <summary>
        /// Gets the select Pre Treatment Reagent command.
        /// </summary>
        /// <value>
        /// The select Pre Treatment Reagent command.
        /// </value>
        public RelayCommand SelectPreTreatmentReagentCommand { get; private set; }

        /// <summary>
        /// Determines whether this instance [can select Pre Treatment Reagent] the specified ARG.
        /// </summary>
        /// <param name="arg">The arg.</param>
        /// <returns><c>true</c> if this instance [can select Pre Treatment Reagent] the specified ARG; otherwise ,<c>false</c>.</returns>
        public virtual bool CanSelectPreTreatmentReagent(object arg)
        {
            var retVal = false;

            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.SelectPreTreatmentReagent))
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return retVal;
        }

        /// <summary>
        /// Executes the select Pre Treatment Reagent.
        /// </summary>
        /// <param name="arg">The arg.</param>
        public virtual void ExecuteSelectPreTreatmentReagent(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSelectPreTreatmentReagent;");
                var compound = arg as Compound;

                SetReagent(compound);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public void SetReagent(Compound compound)
        {
            try
            {
                // A null compound throws here, and the catch handles it. Fields are copied one at
                // a time, so if a setter throws, the earlier fields stay changed.
                // Setting Concentration before ConcentrationUnit means the concentration event
                // reports the unit that was in place before this reagent was chosen.
                Concentration = compound.WorkingConcentration;
                CompoundName = compound.CompoundName;
                ConcentrationUnit = compound.WorkingUnitMeasure;
                SolventPercentage = compound.SolventPercentage;
                Solvent = compound.Solvent;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        #region SavePretreatmentCommand

        /// <summary>
        /// Gets the save pretreatment command.
        /// </summary>
        /// <value>
        /// The save pretreatment command.
        /// </value>
        public RelayCommand SavePretreatmentCommand { get; private set; }

        /// <summary>
        /// Determines whether this instance [can save pretreatment command] the specified ARG.
        /// </summary>
        /// <param name="arg">The arg.</param>
        /// <returns><c>true</c> if this instance [can save pretreatment command] the specified ARG; otherwise ,<c>false</c>.</returns>
        public virtual bool CanSavePretreatmentCommand(object arg)
        {
            var retVal = false;

            try
            {
                // Saving needs both the permission and a non-empty Description.
                if (SecurityService != null && SecurityService.CanDo(Permission.SavePretreatment)
                                                && !string.IsNullOrEmpty(Description))
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return retVal;
        }

        /// <summary>
        /// Executes the save pretreatment command.
        /// </summary>
        /// <param name="arg">The arg.</param>
        public virtual void ExecuteSavePretreatmentCommand(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSavePretreatmentCommand;");

                var pretreatment = new Pretreatment
                {
                    Name = ConditionName,
                    Details = Description,
                    CompoundName = CompoundName,
                    Concentration = Concentration,
                    ConcentrationUnit = ConcentrationUnit,
                    Solvent = Solvent,
                    SolventPercentage = SolventPercentage,
                };

                // Passing false to Save tells the service not to send an event for this save.
                // LoadData then rebuilds the library lists by itself.
                CatalogDataService.Save<Pretreatment>(pretreatment, false);
                LoadData();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region SelectPretreatmentCommand

        public RelayCommand SelectPretreatmentCommand { get; private set; }

        /// <summary>
        /// Determines whether this instance [can select pretreatment] the specified ARG.
        /// </summary>
        /// <param name="arg">The arg.</param>
        /// <returns><c>true</c> if this instance [can select pretreatment] the specified ARG; otherwise ,<c>false</c>.</returns>
        public virtual bool CanSelectPretreatmentCommand(object arg)
        {
            bool retVal = false;
            try
            {
                if (SecurityService != null &&
                    SecurityService.CanDo(Permission.SelectPretreatment))
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex); ;
            }

            return retVal;
        }

        /// <summary>
        /// Executes the select pretreatment.
        /// </summary>
        /// <param name="arg">The arg.</param>
        public virtual void ExecuteSelectPretreatmentCommand(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSelectPretreatmentCommand;");

                var element = arg as Pretreatment;

                if (element != null)
                {
                    ConditionName = element.Name;
                    // ConditionName is set before the other fields. Each setter raises its own
                    // change and refreshes the commands.
                    Description = element.Details;

                    Concentration = element.Concentration;
                    CompoundName = element.CompoundName;
                    ConcentrationUnit = element.ConcentrationUnit;

                    Solvent = element.Solvent;
                    SolventPercentage = element.SolventPercentage;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region RemoveReagentCommand

        /// <summary>
        /// Gets the RemoveReagentCommand command.
        /// </summary>
        /// <value>
        /// The remove reagent command.
        /// </value>
        public RelayCommand RemoveReagentCommand { get; private set; }

        /// <summary>
        /// Determines whether this instance [can remove reagent command] the specified ARG.
        /// </summary>
        /// <param name="arg">The arg.</param>
        /// <returns><c>true</c> if this instance [can remove reagent command] the specified ARG; otherwise ,<c>false</c>.</returns>
        public virtual bool CanRemoveReagent(object arg)
        {
            var retVal = false;

            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.RemovePreTreatmentReagentFromAssay))
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return retVal;
        }

        /// <summary>
        /// Executes the remove reagent.
        /// </summary>
        /// <param name="arg">The arg.</param>
        public virtual void ExecuteRemoveReagent(object arg)
        {
            try
            {
                // The clearing happens only after the user confirms.
                if (DialogService.Question("Are you sure",
                                           "Are you sure you want to clear this compound?",
                                            "Yes", "No"))
                {
                    // The setter already raises the change, so each extra RaisePropertyChanged
                    // here only repeats it. Clearing a known concentration also publishes the
                    // concentration event with a new value of 0.
                    Concentration = 0;
                    RaisePropertyChanged(() => Concentration);
                    CompoundName = string.Empty;
                    RaisePropertyChanged(() => CompoundName);
                    ConcentrationUnit = string.Empty;
                    RaisePropertyChanged(() => ConcentrationUnit);

                    Solvent = string.Empty;
                    RaisePropertyChanged(() => Solvent);

                    SolventPercentage = 0;
                    RaisePropertyChanged(() => SolventPercentage);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion RemoveReagentCommand

        /// <summary>
        /// Updates the commands.
        /// </summary>
        public override void UpdateCommands()
        {
            base.UpdateCommands();
            SavePretreatmentCommand.OnCanExecuteChanged();
            RemoveReagentCommand.OnCanExecuteChanged();
        }

        /// <summary>
        /// Loads the data.
        /// </summary>
        private void LoadData()
        {
            try
            {
                // New collection instances replace the old ones, and a change is raised for each
                // so that bound views pick up the new lists.
                LibraryPretreatments = new ObservableCollection<Pretreatment>();
                RaisePropertyChanged(() => LibraryPretreatments);

                CatalogDataService.Get<Pretreatment>(AddPretreatment);

                Reagents = new ObservableCollection<Compound>();
                RaisePropertyChanged(() => Reagents);

                CatalogDataService.Get<Compound>(AddReagent);

                UnitsOfMeasure = new List<string>();

                // The setting is split on ';' into entries and each entry on '|'. Only the part
                // before '|' is kept. For example, "uM|micromolar;nM" gives "uM" and "nM". An
                // empty entry adds an empty string.
                foreach (var units in this.ConfigurationService.Get<string>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.LiquidInjectionUnits).Split(';'))
                {
                    var unitValue=string.Empty;
                    var unitText=string.Empty;

                    var unitParts= units.Split('|');
                    if (unitParts.Length>0)
                    {
                        unitValue = unitParts[0];
                    }

                    if (unitParts.Length > 1)
                    {
                        unitText= unitParts[1];
                    }

                    UnitsOfMeasure.Add(unitValue);
                }
                RaisePropertyChanged(() => UnitsOfMeasure);

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Adds the reagent.
        /// </summary>
        /// <param name="data">The data.</param>
        private void AddReagent(Compound data)
        {
            // Catalog callbacks may arrive on another thread, so each item is posted back to the
            // UI thread before it is added. Null items are skipped.
            if (ViewModelBase.NeedInvoke)
            {
                BeginInvoke(() =>
                {
                    AddReagent(data);
                });
                return;
            }

            if (data != null)
            {
                Reagents.Add(data);
            }
        }

        /// <summary>
        /// Gets the data error information.
        /// </summary>
        /// <param name="columnName">Name of the column.</param>
        /// <returns>System.String.</returns>
        protected override string GetDataErrorInfo(string columnName)
        {
            // SolventPercentage must lie between 0 and 100 inclusive. A null value passes this
            // check, because comparisons with null are false.
            const int MaxPercentage = 100;

            if (columnName == "SolventPercentage")
            {
                if (SolventPercentage > MaxPercentage || SolventPercentage < 0)
                {
                    return "Percentage out of range";
                }
            }


            return base.GetDataErrorInfo(columnName);
        }

        /// <summary>
        /// Adds the pretreatment.
        /// </summary>
        /// <param name="pretreatment">The pretreatment.</param>
        private void AddPretreatment(Pretreatment pretreatment)
        {
            if (ViewModelBase.NeedInvoke)
            {
                BeginInvoke(() =>
                {
                    AddPretreatment(pretreatment);
                });
                return;
            }

            // Unlike AddReagent, this accepts a null item.
            LibraryPretreatments.Add(pretreatment);
        }

        #region .:: Visibility properties ::.

        /// <summary>
        /// Gets a value indicating whether [hide add button].
        /// </summary>
        /// <value><c>true</c> if [hide add button]; otherwise, <c>false</c>.</value>
        public bool HideAddButton
        {
            // Hides the add button for this view. It declares its own property rather than
            // overriding one.
            get
            {
                return true;
            }
        }

        #endregion .:: Visibility properties ::.

        #region .:: Catalog ::.

        /// <summary>
        /// Checks if exist in catalog.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>EXISTS</returns>
        public bool CheckIfExistInCatalog(String name, Boolean compound = false)
        {
            // Only the pretreatment path does anything. When compound is true, the method returns
            // false without checking or saving.
            if (compound == false)
            {
                // The lookup key carries only the name and the modification stamp. Exist is
                // expected to match on these.
                var element = new Pretreatment { Name = name, ModifiedBy = Environment.UserName, ModifiedOn = DateTime.Now, ModifiedOnOffset = DateTimeOffset.Now };

                // Uses the backing field directly, skipping the lazy lookup. If no service was
                // injected or resolved earlier, the field is still null here.
                var exist = _catalogDataService.Exist<Pretreatment>(element);
                var menssage = "Pretreatment " + name + " exists in the Pretreatment catalog. Do you want to use the content of the catalog?";

                if (exist)
                {
                    if (DialogService.Question("Pretreatment Catalog", menssage, "Yes", "No"))
                    {
                        _catalogDataService.Get<Pretreatment>(element, LoadElement);
                    }
                    // Returns true whenever the name already exists, whether or not the user chose
                    // to load the catalog content.
                    return true;
                }
                else
                {
                    // A new name is saved straight to the catalog with an event, so other views
                    // receive a CatalogItemChangeEvent.
                    SavePretreatment(compound: false, SendEvent: true);
                }
            }
            return false;
        }

        public void SaveToCatalog(Boolean compound = false)
        {
            // Saves with the event turned on. The compound flag is passed through, and when it is
            // true nothing is saved.
            SavePretreatment(compound, true);
        }

        /// <summary>
        /// Loads an library pretreatment.
        /// </summary>
        /// <param name="contentElement">The content element.</param>
        protected void LoadElement(ILibraryElement contentElement)
        {
            if (contentElement is Pretreatment)
            {
                ExecuteSelectPretreatmentCommand(contentElement);
            }
        }

        /// <summary>
        /// Loads an library compound.
        /// </summary>
        /// <param name="contentElement">The content element.</param>
        protected void LoadCompoundElement(ILibraryElement contentElement)
        {
            if (contentElement is Compound)
            {
                ExecuteSelectPreTreatmentReagent(contentElement);
            }
        }

        /// <summary>
        /// Saves the pretreatment.
        /// </summary>
        /// <param name="compound">if set to <c>true</c> [compound].</param>
        /// <param name="SendEvent">if set to <c>true</c> [send event].</param>
        private void SavePretreatment(Boolean compound, Boolean SendEvent = false)
        {
            if (compound == false)
            {
                // The catalog entry is a new object built from the current fields, so later edits
                // to the condition do not affect the saved entry.
                var pretratment = new Pretreatment
                {
                    Name = ConditionName,
                    Details = Description,
                    CompoundName = CompoundName,
                    Concentration = Concentration,
                    ConcentrationUnit = ConcentrationUnit,
                    Solvent = Solvent,
                    SolventPercentage = SolventPercentage,
                };

                CatalogDataService.Save<Pretreatment>(pretratment, SendEvent);
            }
        }

        #endregion .:: Catalog ::.
    }
}
