namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions
{
    #region

    using Microsoft.Practices.Prism;
    using Microsoft.Practices.Prism.Events;
    using Microsoft.Win32;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using CsvHelper;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Media;
    using MIRONO.Client.Domain;
    using MIRONO.Client.Domain.Assay;
    using MIRONO.Client.Domain.Assay.Groups;
    using MIRONO.Client.Domain.Assay.Groups.Conditions;
    using MIRONO.Client.Domain.Assay.Protocol;
    using MIRONO.Client.Domain.Assay.Protocol.Commands;
    using MIRONO.Client.Domain.Assay.Strategies;
    using MIRONO.Client.Domain.Assay.Titration;
    using MIRONO.Client.Domain.Controls;
    using MIRONO.Client.Domain.Library;
    using MIRONO.Infrastructure;
    using MIRONO.Infrastructure.Commands;
	using MIRONO.Infrastructure.Diagnostics;
	using MIRONO.Infrastructure.Events;
	using MIRONO.Infrastructure.Exceptions;
	using MIRONO.Infrastructure.Helpers;
	using MIRONO.Infrastructure.Interfaces;
    using MIRONO.Infrastructure.Interfaces.Services;
    using MIRONO.Presentation.Controls;
    using Xfe.View.Base.Events;
    using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.BioMaterial;
    using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Injections;
    using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Media;
    using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Pretreatments;
    using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Groups;
    using ColorItem = Xceed.Wpf.Toolkit.ColorItem;
    using RadTreeViewItem = Telerik.Windows.Controls.RadTreeViewItem;

    #endregion

    public class AssayStrategiesViewModel : AssayBaseViewModel
    {
        /// <summary>
        /// Rows read under the "Project Name" header. UploadImportedMetadata clears the assay for
        /// each row before copying it, so when there are several rows only the last one survives.
        /// </summary>
        public List<AssayInformation> AssayMetadata;
        /// <summary>
        /// One row per well, from the plain plating layout. It is filled only when the file has no
        /// titration-related header, and UploadImportedGroupData consumes it.
        /// </summary>
        public List<GroupData> AssayGroupData;
        /// <summary>
        /// Titrate rows. CreateWizardTitrate expands each one into a dose series with one group per
        /// dose.
        /// </summary>
        public List<TitrateData> AssayTitrateData;
        /// <summary>
        /// Control rows. CreateWizardControl turns each one into a single-dose compound and group.
        /// </summary>
        public List<ControlData> AssayControlData;
        /// <summary>
        /// Titration rows. UploadTitration reads only the first entry, which sets the source
        /// (injection or pretreatment) and the port for every control and titrate in the file.
        /// </summary>
        public List<TitrationInformation> AssayTitrationInfo;
        /// <summary>
        /// Background rows. ImportBackgroundWells turns each row's well list into background wells.
        /// </summary>
        public List<BackgroundWellsData> BackgroundWellsData;
        /// <summary>
        /// Protocol rows. UploadProtocol rebuilds the assay's instruction list from them.
        /// </summary>
        public List<ProtocolData> ProtocolCommands;

        /// <summary>
        /// Name sets whose values are always "undefined". A key is added the first time a condition
        /// or group of that name is created, so later rows or doses with the same name reuse it.
        /// ExecuteDeleteAllGroupsCommand clears only the injection, pretreatment and group sets;
        /// the media and cell sets keep their names.
        /// </summary>
        public Dictionary<string, string> MediaDictionary;
        public Dictionary<string, string> CellDictionary;
        public Dictionary<string, string> PreTreatDictionary;
        public Dictionary<string, string> InjectDictionary;
        public Dictionary<string, string> GroupDictionary;

        /// <summary>
        /// Four slots indexed 0 to 3 for ports A to D. PopulateAlternatePorts fills them from the
        /// selected injection condition, and BuildTitrateInjection copies every non-null slot,
        /// other than the titrated port, into each generated dose. A null slot leaves that port
        /// empty.
        /// </summary>
        public Compound[] OtherInjections;

        /// <summary>
        /// Display item for the concentration unit combo. The five molar abbreviations get a
        /// superscript exponent; any other unit is shown as plain text.
        /// </summary>
        public class UnitOfMeasureComboItem
        {
            #region Constructor
            /// <summary>
            /// For example, "nM" gives AbbreviationDisplay " (nM)", Unit "nM" and ExponentDisplay
            /// of superscript minus (U+207B) followed by "9". An unrecognised abbreviation,
            /// including the empty string, sets ShowExponent to false and shows the bare
            /// abbreviation.
            /// </summary>
            public UnitOfMeasureComboItem(string abbreviation)
            {
                AbbreviationDisplay = " (" + abbreviation + ")";
                Unit = abbreviation;
                ShowExponent = true;
                switch (abbreviation)
                {
                    case "pM":
                        ExponentDisplay = "\x207B" + "12";
                        break;
                    case "nM":
                        ExponentDisplay = "\x207B" + "9";
                        break;
                    case "µM":
                        ExponentDisplay = "\x207B" + "6";
                        break;
                    case "mM":
                        ExponentDisplay = "\x207B" + "3";
                        break;
                    case "M":
                        // Plain molar is ten to the power zero, so it gets "0" with no minus sign.
                        ExponentDisplay = "0";
                        break;
                    default:
                        ShowExponent = false;
                        AbbreviationDisplay = abbreviation;
                        ExponentDisplay = "";
                        break;
                }
            }
			#endregion

            #region Properties

            public string ExponentDisplay { get; set; }
            public string Unit { get; set; }
            public string AbbreviationDisplay { get; set; }
            public bool ShowExponent { get; set; }

			#endregion
        }

        #region Constructor
        /// <summary>
        /// Each command pairs an Execute method with a Can method that RelayCommand consults
        /// through CanExecute.
        /// </summary>
        public AssayStrategiesViewModel(IXfeAssay xfeAssay)
            : base(xfeAssay)
        {
            AssayStrategies = new ObservableCollection<StrategyBaseViewModel>();

            NewConditionCommand = new RelayCommand(ExecuteNewCondition, CanNewCondition);
            MoveUpCommand = new RelayCommand(ExecuteMoveUp, CanMoveUp);
            MoveDownCommand = new RelayCommand(ExecuteMoveDown, CanMoveDown);
            RemoveConditionCommand = new RelayCommand(ExecuteRemoveCondition, CanRemoveCondition);
            GenerateGroupsCommand = new RelayCommand(ExecuteGenerateGroups, CanGenerateGroups);
            DuplicationConditionCommand = new RelayCommand(ExecuteDuplicationCondition, CanDuplicationCondition);
            ImportAssayCSVCommand = new RelayCommand(ExecuteImportAssayCSVCommandAsync, CanImportAssayCSVCommand);
            ImportConfirmCommand = new RelayCommand(ExecuteImportConfirmCommand, CanImportConfirmCommand);
            CopyImportExamplesCommand = new RelayCommand(ExecuteCopyImportExamples, CanCopyImportExamples);
            CancelImportCommand = new RelayCommand(ExecuteCancelImportCommand, CanCancelImportCommand);
            LaunchTitrationSetupCommand = new RelayCommand(ExecuteLaunchTitrationSetupCommand, CanLaunchTitrationSetupCommand);
            CancelTitrationSetupCommand = new RelayCommand(ExecuteCancelTitrationSetupCommand, CanCancelTitrationSetupCommand);
            CompleteTitrationSetupCommand = new RelayCommand(ExecuteCompleteTitrationSetup, CanCompleteTitrationSetup);
            ContinueTitrationSetupCommand = new RelayCommand(ExecuteContinueTitrationSetup, CanContinueTitrationSetup);
            CreateWizardTitrateCommand = new RelayCommand(ExecuteCreateWizardTitrateCommand, CanCreateWizardTitrateCommand);
            CreateWizardControlCommand = new RelayCommand(ExecuteCreateWizardControlCommand, CanCreateWizardControlCommand);
            DeleteAllGroupsCommand = new RelayCommand(ExecuteDeleteAllGroupsCommand, CanDeleteAllGroupsCommand);
            DeleteCompoundCommand = new RelayCommand(ExecuteDeleteCompound, CanDeleteCompound);
            CleanTitratePlateCommand = new RelayCommand(ExecuteCleanTitratePlate, CanCleanTitratePlate);
            EditTitrateConditionsCommand = new RelayCommand(ExecuteEditTitrateConditions, CanEditTitrateConditions);
            FinishEditTitrateConditionsCommand = new RelayCommand(ExecuteFinishEditTitrateConditions, CanFinishEditTitrateConditions);
            // Runs last because it sets SelectedStrategyItem, whose setter calls UpdateCommands
            // and raises CanExecuteChanged on the commands created above. If it ran earlier, those
            // commands would still be null.
            InitializeViewModel();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Each list holds a placeholder "Undefined" entry first, then the strategy's condition
        /// names, then a "+ Add ..." entry last; the Refresh*List methods rebuild them.
        /// </summary>
        public ObservableCollection<string> InjectionDisplayList { get; private set; }
        public ObservableCollection<string> PretreatmentDisplayList { get; private set; }
        public ObservableCollection<string> MediaDisplayList { get; private set; }
        public ObservableCollection<string> CellTypeDisplayList { get; private set; }
        public ObservableCollection<Compound> Reagents { get; private set; }
        /// <summary>
        /// Holds the four strategy view models in the order injection, pretreatment, media, cell
        /// type. The Refresh*List and Add*Condition methods find them by their Name text
        /// ("Injection Strategies", "Pretreatments", "Assay Media", "Cell Type"), so those names
        /// must not change.
        /// </summary>
        public ObservableCollection<StrategyBaseViewModel> AssayStrategies { get; set; }

        /// <summary>
        /// Builds the strategy view models, the palette, the reagent list, the event subscriptions,
        /// the combos, the ports and the import dictionaries. It clears AssayStrategies first, so
        /// calling it again replaces the strategies instead of adding to them.
        /// </summary>
        public void InitializeViewModel()
        {
            try
            {
                // Without this, a second call would leave the old four strategy view models in the
                // tree next to the new ones.
                AssayStrategies.Clear();

                InjectionStrategyViewModel injectionStrategy = new InjectionStrategyViewModel(Assay, Assay.AssayStrategies.InjectionStrategy);
                PreTreatmentStrategyViewModel pretreatmentStrategy = new PreTreatmentStrategyViewModel(Assay, Assay.AssayStrategies.PretreatmentStrategy);
                RunningMediaStrategyViewModel assaymediaStrategy = new RunningMediaStrategyViewModel(Assay, Assay.AssayStrategies.RunningMediaStrategy);
                BioMaterialStrategyViewModel cellTypeStrategy = new BioMaterialStrategyViewModel(Assay, Assay.AssayStrategies.BioMaterialStrategy);

                // Every port content of every injection condition is forced to carry its own
                // port's location before the view models are shown. This keeps PortLocation in
                // agreement with the port that holds the content.
                foreach (ConditionBase condition in Assay.AssayStrategies.InjectionStrategy.Conditions)
                {
                    if (condition is InjectionCondition)
                    {
                        InjectionCondition injCondition = condition as InjectionCondition;
                        foreach (PortInjection portInjection in injCondition.Injections)
                        {
                            foreach (PortContent portContent in portInjection.PortContents)
                            {
                                if (portContent.PortLocation != portInjection.Port.PortLocation)
                                    portContent.PortLocation = portInjection.Port.PortLocation;
                            }
                        }
                    }
                }

                InjectionStrategyViewModel otherInjectionStrategy = new InjectionStrategyViewModel(Assay, Assay.AssayStrategies.InjectionStrategy);
                otherInjectionStrategy.Name = "Additional Compound Injections";

                // Adds 15 base colours times 10 shades, which is 150 palette entries.
                SetAvailableColors();
                // The same hex value as the _compoundColor default, so the palette selection and
                // the wizard colour start out matching.
                SelectedColor = "#F55044";

                Reagents = new ObservableCollection<Compound>();
                // The catalog service calls AddReagent once per compound. AddReagent moves each
                // call onto the UI thread before touching Reagents.
                CatalogDataService.Get<Compound>(AddReagent);

                AssayStrategies.Add(injectionStrategy);
                AssayStrategies.Add(pretreatmentStrategy);
                AssayStrategies.Add(assaymediaStrategy);
                AssayStrategies.Add(cellTypeStrategy);

                // The injection strategy starts selected. The setter refreshes this view model's
                // commands and the strategy's own commands.
                SelectedStrategyItem = injectionStrategy;

                // Passed as Prism's keepSubscriberReferenceAlive flag, so the aggregator holds
                // strong references to these handlers. Dispose must unsubscribe each one, or the
                // view model stays alive and keeps reacting to events.
                var refresh = true;
                EventAggregator.GetEvent<StrategyConditionRemovedEvent>().Subscribe(UpdateConditions, refresh);
                EventAggregator.GetEvent<WellUsageChangedEvent>().Subscribe(UpdateWellCounts, refresh);
                EventAggregator.GetEvent<CompoundSelectedChangeEvent>().Subscribe(UpdateCompoundSelection, refresh);
                EventAggregator.GetEvent<GroupColorChangeEvent>().Subscribe(UpdateCompoundGroupColor, refresh);
                EventAggregator.GetEvent<GroupNameChangeEvent>().Subscribe(UpdateCompoundGroupName, refresh);
                EventAggregator.GetEvent<GroupConcentrationChangeEvent>().Subscribe(UpdateCompoundConcentration, refresh);

                // Initialize the collections for the condition menus
                InjectionDisplayList = new ObservableCollection<string>();
                // These lists must exist before RefreshAllConditionDisplayLists or
                // ExecuteLaunchTitrationSetupCommand clear and fill them.
                PretreatmentDisplayList = new ObservableCollection<string>();
                MediaDisplayList = new ObservableCollection<string>();
                CellTypeDisplayList = new ObservableCollection<string>();

                // Copies the assay's type and titrate source into the selections and reads the
                // unit list from configuration.
                InitializeCombos();

                // The letters must match the case labels in BuildTitrateInjection and the
                // PortLocation.ToString() comparisons in UpdateConcentration and UpdateCompound.
                TitratePorts = new List<string>();
                TitratePorts.Add("A");
                TitratePorts.Add("B");
                TitratePorts.Add("C");
                TitratePorts.Add("D");

                SelectedTitratePort = TitratePorts[0];
                // The setter writes through to Assay.TitrateSource, so this resets the assay's
                // stored source to None after InitializeCombos copied it.
                // ExecuteLaunchTitrationSetupCommand later takes the source back from the first
                // typed titrate compound.
                SelectedTitrateSource = TitrateSource.None;

                // The CSV import button is shown only for the three instrument ids listed and is
                // collapsed for every other instrument.
                if (Assay.Instrument.ToString() == "b4658cbe-352d-4f01-8dc2-0a6cddba2b89" ||        // Pro 96 well
                    Assay.Instrument.ToString() == "723d9963-b411-4930-a6a3-eb157fb72abb" ||       // Pro 24/48 well
                    Assay.Instrument.ToString() == "c1f41e85-096e-4965-bc64-ad940a2e98d7")         // Flux 24 well
                {
                    ImportCSVVisibility = Visibility.Visible;
                }
                else
                {
                    ImportCSVVisibility = Visibility.Collapsed;
                }
                // ImportCSVVisibility is an auto-property with no change notification, so it has
                // to be raised by hand.
                RaisePropertyChanged(() => ImportCSVVisibility);

                // The compounds shown in the titration wizard. The create and delete methods keep
                // it aligned with Assay.TitrateCompounds, and ImportTitratesFromAssay refills it
                // from the assay.
                AllCompounds = new ObservableCollection<TitrateCompound>();

                MediaDictionary = new Dictionary<string, string>();
                CellDictionary = new Dictionary<string, string>();
                PreTreatDictionary = new Dictionary<string, string>();
                InjectDictionary = new Dictionary<string, string>();
                GroupDictionary = new Dictionary<string, string>();
                // The group editor is marked for titrate setup use. CreateWizardTitrate and
                // CreateWizardControl update its PlateMap well views directly during imports.
                this._groupEditor = new AssayGroupsViewModel(this.Assay);
                this._groupEditor.IsUsedInTitrateSetup = true;
                // Publishes the default fill direction (horizontal, not increasing) so the plate
                // map starts in the same orientation as the wizard.
                this.UpdatePlateMapOrientations();
                // Starts with the full plate free. UpdateWellCounts adjusts this value when a
                // WellUsageChangedEvent arrives.
                this.WellsRemaining = this.Assay.Plate.Wells.Count;
                this.RefreshAllowGroupCreation();
            }
            catch (Exception exception)
            {
                // A failure at any step ends initialisation there, so the members set after that
                // step stay at their defaults.
                exception.HandleException();
            }
        }
        /// <summary>
        /// Writes the red, green and blue bytes as two upper-case hex digits each and drops alpha.
        /// For example, R=245, G=80, B=68 gives "#F55044".
        /// </summary>
        public static string ColorToHex(Color c)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }

        /// <summary>
        /// For each base colour, makes 10 shades by scaling the third component returned by RGB2HSL
        /// by (1 + factor × (i + 1)) and capping it at 1. With a component of 0.5 and a factor of
        /// 0.10, i=0 gives 0.55, i=4 gives 0.75, and from i=9 onward the value is capped at 1.0.
        /// </summary>
        private void SetAvailableColors()
        {

            string[] baseColors = new string[] { "#D32F2F", "#F44336", "#E91E63", "#673AB7", "#3F51B5", "#00BCD4", "#009688",
                                             "#4CAF50", "#8BC34A", "#FFEB3B", "#FF9800", "#FF5722", "#FF1493", "#00FF00", "#FF4500" };

            // Paired by index with baseColors. Both arrays must stay the same length, or the
            // lookup below fails for the extra colours.
            double[] adjustmentFactors = new double[] { 0.10, 0.05, 0.10, 0.10, 0.10, 0.10, 0.10, 0.10, 0.10, 0.05, 0.10, 0.05, 0.10, 0.10, 0.10 };

            for (int baseColorIndex = 0; baseColorIndex < baseColors.Length; baseColorIndex++)
            {
                string baseColorHex = baseColors[baseColorIndex];
                double adjustmentFactor = adjustmentFactors[baseColorIndex];

                // Generate 10 similar colors of increasing luminance
                for (int i = 0; i < 10; i++)
                {
                    // Convert hex to Color

                    var convertedColor = ColorConverter.ConvertFromString(baseColorHex);
                    // ConvertFromString returns an object. A null result skips that shade instead
                    // of failing the cast.
                    if (convertedColor != null)
                    {
                        Color CurrentColor = (Color)convertedColor;

                        double baseH, baseS, baseV;
                        ColorConversionHelper.RGB2HSL(new ColorConversionHelper.ColorRGB(CurrentColor), out baseH, out baseS, out baseV);

                        // Increase luminance incrementally
                        double adjustedV = baseV * (1 + adjustmentFactor * (i + 1));
                        // Keeps the scaled component in the 0 to 1 range that HSL2RGB expects.
                        // Otherwise the larger steps would overflow on light base colours.
                        if (adjustedV > 1.0)
                        {
                            adjustedV = 1.0;
                        }

                        // Convert back to RGB
                        ColorConversionHelper.ColorRGB adjustedRGB = ColorConversionHelper.HSL2RGB(baseH, baseS, adjustedV);

                        // Every palette entry is fully opaque.
                        Color newColor = Color.FromArgb(255, adjustedRGB.R, adjustedRGB.G, adjustedRGB.B);

                        string hex = ColorToHex(newColor);

                        AvailableColors.Add(new ColorItem(newColor, hex));
                    }
                }
            }
        }


        /// <summary>
        /// Plain storage with no change notification. InitializeViewModel sets it once.
        /// </summary>
        public string SelectedColor
        {
            get
            {
                return this._selectedColor;
            }
            set
            {
                this._selectedColor = value;
            }
        }

        private string _selectedColor;

        public ObservableCollection<ColorItem> AvailableColors
        {
            get { return this._availableColors; }
        }

        public ObservableCollection<Infragistics.Controls.Editors.ColorPatch> CompoundPalette = null;

        private ObservableCollection<ColorItem> _availableColors = new ObservableCollection<ColorItem>();    

        /// <summary>
        /// The catalog callback may arrive off the dispatcher thread. When NeedInvoke is true, the
        /// call re-posts itself through BeginInvoke and returns, so Reagents is only ever changed
        /// on the UI thread. Null entries are dropped.
        /// </summary>
        private void AddReagent(Compound data)
        {
			if (ViewModelBase.NeedInvoke)
			{
                ViewModelBase.BeginInvoke(new Action(() => AddReagent(data)));
                return;
			}

            if (data != null)
                this.Reagents.Add(data);
        }

        private void InitializeCombos()
        {
            // Set the current type of assay - plating or titration
            this.SelectedAssayType = this.Assay.AssayType;
            this.RaisePropertyChanged(() => this.SelectedAssayType);

            // Determine the titration source using the AssayType
            this.SelectedTitrateSource = this.Assay.TitrateSource;

            // Update the titration source
            this.RaisePropertyChanged(() => this.SelectedTitrateSource);

            // Create the list of control types
            this.ControlTypes = new List<string>();
            // These strings must match the cases in the SelectedControlType setter exactly, or
            // choosing one changes no control flags.
            this.ControlTypes.Add("Positive");
            this.ControlTypes.Add("Negative");
            this.ControlTypes.Add("Vehicle");
            this.ControlTypes.Add("Rot/AA");
 
            // Create a new list of units of measure
            UnitsOfMeasure = new List<UnitOfMeasureComboItem>();

            // Add the available units of measure
            string availableUnits = this.ConfigurationService.Get<string>(ConfigurationSetting.DefaultUnitsList);
            try
            {
                string[] UnitsArray = availableUnits.Split(';');
                foreach (string unit in UnitsArray)
                {
                    string abbreviation = "";
                    string[] components = unit.Split('|');
                    if (components.Length >= 1)
                        abbreviation = components[0];
                    this.UnitsOfMeasure.Add(new UnitOfMeasureComboItem(abbreviation));
                }

                // Set a default unit of measure
                this.ConcentrationUnit = this.UnitsOfMeasure[1].Unit;
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }
		}

        /// <summary>
        /// Disposes each strategy view model and unsubscribes the six handlers that
        /// InitializeViewModel subscribed with strong references. base.Dispose runs outside the
        /// try, so the base class is cleaned up even if one of these steps fails.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                foreach (var strategyBaseViewModel in this.AssayStrategies)
                {
                    strategyBaseViewModel.Dispose();
                }

                this.EventAggregator.GetEvent<StrategyConditionRemovedEvent>().Unsubscribe(UpdateConditions);
                this.EventAggregator.GetEvent<WellUsageChangedEvent>().Unsubscribe(UpdateWellCounts);
                this.EventAggregator.GetEvent<CompoundSelectedChangeEvent>().Unsubscribe(UpdateCompoundSelection);
                this.EventAggregator.GetEvent<GroupColorChangeEvent>().Unsubscribe(UpdateCompoundGroupColor);
                this.EventAggregator.GetEvent<GroupNameChangeEvent>().Unsubscribe(UpdateCompoundGroupName);
                this.EventAggregator.GetEvent<GroupConcentrationChangeEvent>().Unsubscribe(UpdateCompoundConcentration);
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }

            base.Dispose();
        }

        /// <summary>
        /// Rebuilds all four condition menus. Each rebuild also resets its selection to the first
        /// real condition, or to the placeholder when there is none.
        /// </summary>
        public void RefreshAllConditionDisplayLists()
        {
            this.RefreshInjectionList();
            this.RefreshPretreatmentList();
            this.RefreshMediaList();
            this.RefreshCellTypeList();
            this.RaisePropertyChanged(() => SelectedInjectionStrategy);
            this.RaisePropertyChanged(() => this.SelectedPretreatmentStrategy);
            this.RaisePropertyChanged(() => this.SelectedAssayMedia);
            this.RaisePropertyChanged(() => this.SelectedCellType);
        }

        /// <summary>
        /// With injection conditions "X" and "Y", the list becomes ["Injection Strategy Undefined",
        /// "X", "Y", "+ Add Strategy"] and "X" is selected. With no conditions it holds only the
        /// two fixed entries, and the placeholder is selected.
        /// </summary>
        public void RefreshInjectionList()
        {
            this.InjectionDisplayList.Clear();
            this.InjectionDisplayList.Add("Injection Strategy Undefined");

            foreach (StrategyBaseViewModel strategyBaseViewModel in this.AssayStrategies)
            {
                // Matches by display name, so only the strategy named "Injection Strategies"
                // contributes entries.
                if (strategyBaseViewModel.Name == "Injection Strategies")
                {
                    if (strategyBaseViewModel.ConditionCount > 0)
                    {
                        foreach (ConditionBaseViewModel conditionBaseViewModel in strategyBaseViewModel.Conditions)
                        {
                            this.InjectionDisplayList.Add(conditionBaseViewModel.ConditionName);
                        }
                    }
                }
            }
            // The selection setter treats any value containing "+ Add" as this entry and opens the
            // add-condition view instead of storing it.
            this.InjectionDisplayList.Add("+ Add Strategy");

            this.RaisePropertyChanged(() => this.InjectionDisplayList);

            // A count above 2 means at least one real condition sits between the placeholder and
            // the "+ Add" entry.
            if (this.InjectionDisplayList.Count > 2)
                this.SelectedInjectionStrategy = this.InjectionDisplayList[1];
            else
                this.SelectedInjectionStrategy = this.InjectionDisplayList[0];
            this.RaisePropertyChanged(() => this.SelectedInjectionStrategy);
        }

        /// <summary>
        /// Same layout as the injection list: placeholder, condition names, then "+ Add
        /// Pretreatment". The first real condition is selected when one exists.
        /// </summary>
        public void RefreshPretreatmentList()
        {
            this.PretreatmentDisplayList.Clear();
            this.PretreatmentDisplayList.Add("Pretreatment Undefined");
            foreach (StrategyBaseViewModel strategyBaseViewModel in this.AssayStrategies)
            {
                if(strategyBaseViewModel.Name == "Pretreatments")
                {
                    if(strategyBaseViewModel.ConditionCount > 0)
                    {
                        foreach (ConditionBaseViewModel conditionBaseViewModel in strategyBaseViewModel.Conditions)
                        {
                            this.PretreatmentDisplayList.Add(conditionBaseViewModel.ConditionName);
                        }
                    }
                }
            }
            this.PretreatmentDisplayList.Add("+ Add Pretreatment");

            this.RaisePropertyChanged(() => this.PretreatmentDisplayList);

            if (this.PretreatmentDisplayList.Count > 2)
                this.SelectedPretreatmentStrategy = this.PretreatmentDisplayList[1];
            else
                this.SelectedPretreatmentStrategy = this.PretreatmentDisplayList[0];
            this.RaisePropertyChanged(() => this.SelectedPretreatmentStrategy);


        }

        /// <summary>
        /// Same layout for the "Assay Media" strategy. The media selection later decides which
        /// running media condition CreateAndAddGroup attaches to new groups.
        /// </summary>
        public void RefreshMediaList()
        {
            this.MediaDisplayList.Clear();
            this.MediaDisplayList.Add("Assay Media Undefined");
            foreach (StrategyBaseViewModel strategyBaseViewModel in this.AssayStrategies)
            {
                if (strategyBaseViewModel.Name == "Assay Media")
                {
                    if (strategyBaseViewModel.ConditionCount > 0)
                    {
                        foreach (ConditionBaseViewModel conditionBaseViewModel in strategyBaseViewModel.Conditions)
                        {
                            this.MediaDisplayList.Add(conditionBaseViewModel.ConditionName);
                        }
                    }
                }
            }
            this.MediaDisplayList.Add("+ Add Assay Media");

            this.RaisePropertyChanged(() => this.MediaDisplayList);

            if (this.MediaDisplayList.Count > 2)
                this.SelectedAssayMedia = this.MediaDisplayList[1];
            else
                this.SelectedAssayMedia = this.MediaDisplayList[0];
            this.RaisePropertyChanged(() => this.SelectedAssayMedia);
        }

        /// <summary>
        /// Same layout for the "Cell Type" strategy. The cell type selection decides which
        /// biomaterial condition CreateAndAddGroup attaches to new groups.
        /// </summary>
        public void RefreshCellTypeList()
        {
            this.CellTypeDisplayList.Clear();
            this.CellTypeDisplayList.Add("Cell Type Undefined");
            foreach (StrategyBaseViewModel strategyBaseViewModel in this.AssayStrategies)
            {
                if (strategyBaseViewModel.Name == "Cell Type")
                {
                    if (strategyBaseViewModel.ConditionCount > 0)
                    {
                        foreach (ConditionBaseViewModel conditionBaseViewModel in strategyBaseViewModel.Conditions)
                        {
                            this.CellTypeDisplayList.Add(conditionBaseViewModel.ConditionName);
                        }
                    }
                }
            }
            this.CellTypeDisplayList.Add("+ Add Cell Type");

            this.RaisePropertyChanged(() => this.CellTypeDisplayList);

            if (this.CellTypeDisplayList.Count > 2)
                this.SelectedCellType = this.CellTypeDisplayList[1];
            else
                this.SelectedCellType = this.CellTypeDisplayList[0];
            this.RaisePropertyChanged(() => this.SelectedCellType);
        }

        /// <summary>
        /// Refreshes CanExecute only for the selection-dependent tree commands and the import
        /// command. The titration wizard commands are not re-queried here.
        /// </summary>
        public override void UpdateCommands()
        {
            base.UpdateCommands();

            NewConditionCommand.OnCanExecuteChanged();
            MoveUpCommand.OnCanExecuteChanged();
            MoveDownCommand.OnCanExecuteChanged();
            RemoveConditionCommand.OnCanExecuteChanged();
            GenerateGroupsCommand.OnCanExecuteChanged();
            DuplicationConditionCommand.OnCanExecuteChanged();
            ImportAssayCSVCommand.OnCanExecuteChanged();
        }

        /// <summary>
        /// Puts the domain condition of the selected condition node on the clipboard. When a
        /// strategy node is selected, null is passed instead.
        /// </summary>
        public override void ExecuteCopy(object arg)
        {
            try
            {
                var conditionBaseViewModel = this.SelectedStrategyItem as ConditionBaseViewModel;
                if (conditionBaseViewModel != null)
                    this.SerializeObjectToClipboard<ConditionBase>(conditionBaseViewModel.Condition);
                else
                    this.SerializeObjectToClipboard<ConditionBase>(null);
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }
        }

        /// <summary>
        /// Copies first and then goes through ExecuteRemoveCondition, which asks for confirmation.
        /// If the user answers No, the condition stays in place but the clipboard already holds it.
        /// </summary>
        public override void ExecuteCut(object arg)
        {
            try
            {
                var conditionBaseViewModel = this.SelectedStrategyItem as ConditionBaseViewModel;
                if (conditionBaseViewModel != null)
                {
                    this.SerializeObjectToClipboard<ConditionBase>(conditionBaseViewModel.Condition);
                    this.ExecuteRemoveCondition(this.SelectedStrategyItem);
                }
                else
                    this.SerializeObjectToClipboard<ConditionBase>(null);
            }
            catch (Exception exception)
            {
                exception.HandleException() ;
            }
        }

        /// <summary>
        /// Uses the same path as DuplicationConditionCommand, so the copy lands in the selected
        /// condition's own strategy.
        /// </summary>
        public override void ExecuteDuplicate(object arg)
        {
            try
            {
                this.ExecuteDuplicationCondition(arg);
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }
        }

        /// <summary>
        /// Needs both a clipboard condition and a selected condition node. The pasted condition
        /// goes to the strategy that owns the selected node; with a strategy node selected, nothing
        /// happens.
        /// </summary>
        public override void ExecutePaste(object arg)
        {
            try
            {
                var conditionBase = this.DeserializedObjectFromClipboard<ConditionBase>();
                var conditionBaseViewModel = this.SelectedStrategyItem as ConditionBaseViewModel;

                if (conditionBase != null && conditionBaseViewModel != null)
                {
                    conditionBaseViewModel.ParentStrategyViewModel.DuplicateCondition(conditionBase);
                }
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }
        }

        public ObservableCollection<TitrateCompound> AllCompounds { get; set; }

        /// <summary>
        /// The wizard inputs from here down are read by CheckCompoundForCompletion and the create
        /// methods. The setters only store the value and notify.
        /// </summary>
        public string CompoundName
        {
            get
            {
                return this._compoundName;
            }
            set
            {
                this._compoundName = value;
                this.RaisePropertyChanged(() => this.CompoundName);
            }
        }

        public Color CompoundColor
        {
            get
            {
                return this._compoundColor;
            }
            set
            {
                this._compoundColor = value;
                this.RaisePropertyChanged(() => this.CompoundColor);
            }
        }

        public List<UnitOfMeasureComboItem> UnitsOfMeasure { get; private set; }
        public List<string> ControlTypes { get; private set; }


        /// <summary>
        /// The unit in which MaxConcentration and a linear DilutionFactor are entered.
        /// FindConversionFactor(ConcentrationUnit, "M") turns those values into molar amounts for
        /// storage.
        /// </summary>
        public string ConcentrationUnit
        {
            get
            {
                return this._concentrationUnit;
            }
            set
            {
                this._concentrationUnit = value;
                this.RaisePropertyChanged(() => this.ConcentrationUnit);
            }
        }

        /// <summary>
        /// Requested number of doses, 10 by default. A linear series that reaches zero is rejected
        /// by CheckCompoundForCompletion before any doses are built.
        /// </summary>
        public int DoseCount
        {
            get
            {
                return this._doseCount;
            }
            set
            {
                this._doseCount = value;
                this.RaisePropertyChanged(() => this.DoseCount);
            }
        }

        public List<string> TitratePorts { get; set; }

        public string SelectedTitratePort
        {
            get
            {
                return this._selectedTitratePort;
            }
            set
            {
                this._selectedTitratePort = value;
                this.RaisePropertyChanged(() => this.SelectedTitratePort);
            }
        }

        /// <summary>
        /// For a serial series this is the divisor between doses: 10 with factor 2 gives 10, 5,
        /// 2.5, and so on. For a linear series it is the step subtracted per dose, in
        /// ConcentrationUnit: 10 with step 2 gives 10, 8, 6, and so on.
        /// </summary>
        public double DilutionFactor
        {
            get
            {
                return this._dilutionFactor;
            }
            set
            {
                this._dilutionFactor = value;
                this.RaisePropertyChanged(() => this.DilutionFactor);
            }
        }

        public double MaxConcentration
        {
            get
            {
                return this._maxConcentration;
            }
            set
            {
                this._maxConcentration = value;
                this.RaisePropertyChanged(() => this.MaxConcentration);
            }
        }

        public string SolventName
        {
            get
            {
                return this._solventName;
            }
            set
            {
                this._solventName = value;
                this.RaisePropertyChanged(() => this.SolventName);
            }
        }

        public double SolventPercentage
        {
            get
            {
                return this._solventPercentage;
            }
            set
            {
                this._solventPercentage = value;
                this.RaisePropertyChanged(() => this.SolventPercentage);
            }
        }

        public bool IsCompoundDefined
        {
            get
            {
                return this._isCompoundDefined;
            }
            set
            {
                this._isCompoundDefined = value;
                this.RaisePropertyChanged(() => this.IsCompoundDefined);
            }
        }

        public string CompoundNotDefinedError
        {
            get
            {
                return this._compoundNotDefinedError;
            }
            set
            {
                this._compoundNotDefinedError = value;
                this.RaisePropertyChanged(() => this.CompoundNotDefinedError);
            }
        }

        /// <summary>
        /// Republishes the plate orientation only when the value actually changes. Setting the same
        /// value does not trigger a republish.
        /// </summary>
        public bool IsFillIncreasing
        {
            get
            {
                return this._isFillIncreasing;
            }
            set
            {
                if (this._isFillIncreasing != value)
                {
                    this._isFillIncreasing = value;
                    this.RaisePropertyChanged(() => this.IsFillIncreasing);
                    this.UpdatePlateMapOrientations();
                }
            }
        }

        /// <summary>
        /// Same pattern as IsFillIncreasing: a change republishes the orientation so the plate map
        /// fills in the new direction.
        /// </summary>
        public bool IsFillHorizontal
        {
            get
            {
                return this._isFillHorizontal;
            }
            set
            {
                if (this._isFillHorizontal != value)
                {
                    this._isFillHorizontal = value;
                    this.RaisePropertyChanged(() => this.IsFillHorizontal);
                    this.UpdatePlateMapOrientations();
                }
            }
        }

        /// <summary>
        /// True selects the serial (divide) series and false the linear (subtract) series in
        /// ExecuteCreateWizardTitrateCommand. CheckCompoundForCompletion checks the linear series
        /// for zero doses.
        /// </summary>
        public bool IsSerialDilution
        {
            get
            {
                return this._isSerialDilution;
            }
            set
            {
                if (this._isSerialDilution != value)
                {
                    this._isSerialDilution = value;
                    this.RaisePropertyChanged(() => this.IsSerialDilution);
                }
            }
        }

        /// <summary>
        /// When true, CheckCompoundForCompletion waives the positive-concentration rule, and
        /// CreateAndAddGroup marks new groups as controls. The import paths reset it to false for
        /// rows without a control type.
        /// </summary>
        public bool IsControlGroup
        {
            get
            {
                return this._isControlGroup;
            }
            set
            {
                this._isControlGroup = value;
                this.RaisePropertyChanged(() => this.IsControlGroup);
            }
        }

        /// <summary>
        /// Group creation is allowed only below 100 groups. With 99 groups it is true; with 100 it
        /// is false.
        /// </summary>
        public void RefreshAllowGroupCreation()
        {
            this.AllowGroupCreation = this.Assay.Groups.Count < 100;
        }

        public bool AllowGroupCreation
        {
            get
            {
                return this._allowGroupCreation;
            }
            set
            {
                this._allowGroupCreation = value;
                this.RaisePropertyChanged(() => this.AllowGroupCreation);
            }
        }


        public bool IsControlPositive
        {
            get
            {
                return this._isControlPositive;
            }
            set
            {
                this._isControlPositive = value;
                this.RaisePropertyChanged(() => this.IsControlPositive);
            }
        }

        public bool IsControlNegative
        {
            get
            {
                return this._isControlNegative;
            }
            set
            {
                this._isControlNegative = value;
                this.RaisePropertyChanged(() => this.IsControlNegative);
            }
        }

        public bool IsControlVehicle
        {
            get
            {
                return this._isControlVehicle;
            }
            set
            {
                this._isControlVehicle = value;
                this.RaisePropertyChanged(() => this.IsControlVehicle);
            }
        }

        public bool IsControlRotenone
        {
            get
            {
                return this._isControlRotenone;
            }
            set
            {
                this._isControlRotenone = value;
                this.RaisePropertyChanged(() => this.IsControlRotenone);
            }
        }

        /// <summary>
        /// The setter also drives SelectedTitrateSource, which writes through to the assay and sets
        /// PortVisibility. False means pretreatment, never None.
        /// </summary>
        public bool IsInjection
        {
            get
            {
                return this._isInjection;
            }
            set
            {
                this._isInjection = value;
                this.RaisePropertyChanged(() => this.IsInjection);

                if (value)
                    this.SelectedTitrateSource = TitrateSource.Injection;
                else
                    this.SelectedTitrateSource = TitrateSource.Pretreatment;
            }
        }

        public Visibility PortVisibility
        {
            get
            {
                return this._portVisibility;
            }
            set
            {
                this._portVisibility = value;
                this.RaisePropertyChanged(() => this.PortVisibility);
            }
        }

        /// <summary>
        /// ExecuteCleanTitratePlate resets this to null after clearing the plate.
        /// </summary>
        public RadTreeViewItem TreeViewItem
        {
            get
            {
                return this._treeViewItem;
            }
            set
            {
                this._treeViewItem = value;
                this.RaisePropertyChanged(() => this.TreeViewItem);
            }
        }

        public bool IsConditionDisplayMode
        {
            get
            {
                return this._isConditionDisplayMode;
            }
            set
            {
                this._isConditionDisplayMode = value;
                this.RaisePropertyChanged(() => this.IsConditionDisplayMode);
            }
        }

        /// <summary>
        /// Setting true also disables compound creation. Setting false does not re-enable it, so
        /// callers set IsCompoundCreationDisabled themselves.
        /// </summary>
        public bool IsConditionEditMode
        {
            get
            {
                return this._isConditionEditMode;
            }
            set
            {
                this._isConditionEditMode = value;
                this.RaisePropertyChanged(() => this.IsConditionEditMode);

                if(value == true)
                {
                    this.IsCompoundCreationDisabled = true;
                }
            }
        }

        /// <summary>
        /// Setting true also disables compound creation and leaves display mode, which is the start
        /// screen shown before a new titration is configured.
        /// </summary>
        public bool IsTitrationStartMode
        {
            get
            {
                return this._isTitrationStartMode;
            }
            set
            {
                this._isTitrationStartMode = value;

                this.RaisePropertyChanged(() => this.IsTitrationStartMode);

                if(value == true)
                {
                    this.IsCompoundCreationDisabled = true;
                    this.IsConditionDisplayMode = false;
                }
            }
        }

        public bool IsCompoundCreationDisabled
        {
            get
            {
                return this._isCompoundCreationDisabled;
            }
            set
            {
                this._isCompoundCreationDisabled = value;
                this.RaisePropertyChanged(() => this.IsCompoundCreationDisabled);
            }
        }

        /// <summary>
        /// A null value is ignored and keeps the previous selection. Choosing the "+ Add" entry, or
        /// any text containing "+ Add", does not store it; instead it closes the titration setup so
        /// the conditions editor is shown. This name also decides which injection condition
        /// PopulateAlternatePorts and CreateAndAddGroup pick up.
        /// </summary>
        public string SelectedInjectionStrategy
        {
            get
            {
                return this._selectedInjectionStrategy;
            }
            set
            {
                if (value == null)
                    return;
                if (value.Contains("+ Add"))
                {
                    this.SwitchToAddConditionsView("Injection");
                }
                else
                {
                    this._selectedInjectionStrategy = value;
                    this.RaisePropertyChanged(() => this.SelectedInjectionStrategy);
                }
            }
        }

        /// <summary>
        /// Same sentinel handling as the injection selection. CreateAndAddGroup uses this name to
        /// find the pretreatment condition only when the titration source is Injection.
        /// </summary>
        public string SelectedPretreatmentStrategy
        {
            get
            {
                return this._selectedPretreatmentStrategy;
            }
            set
            {
                if (value == null)
                    return;
                if (value.Contains("+ Add"))
                {
                    this.SwitchToAddConditionsView("Pretreatment");
                }
                else
                {
                    this._selectedPretreatmentStrategy = value;
                    this.RaisePropertyChanged(() => this.SelectedPretreatmentStrategy);
                }
            }
        }

        /// <summary>
        /// Same sentinel handling. CreateAndAddGroup attaches the running media condition whose
        /// name equals this value.
        /// </summary>
        public string SelectedAssayMedia
        {
            get
            {
                return this._selectedAssayMedia;
            }
            set
            {
                if (value == null)
                    return;
                if (value.Contains("+ Add"))
                {
                    this.SwitchToAddConditionsView("AssayMedia");
                }
                else
                {
                    this._selectedAssayMedia = value;
                    this.RaisePropertyChanged(() => this.SelectedAssayMedia);
                }
            }
        }

        /// <summary>
        /// Same sentinel handling. CreateAndAddGroup attaches the biomaterial condition whose name
        /// equals this value.
        /// </summary>
        public string SelectedCellType
        {
            get
            {
                return this._selectedCellType;
            }
            set
            {
                if (value == null)
                    return;
                if (value.Contains("+ Add"))
                {
                    this.SwitchToAddConditionsView("CellType");
                }
                else
                {
                    this._selectedCellType = value;
                    this.RaisePropertyChanged(() => this.SelectedCellType);
                }
            }
        }

        /// <summary>
        /// The conditionType argument is not read. Hiding the titration setup makes the
        /// DisplayTitrationSetup setter show the conditions editor and uncover the groups.
        /// </summary>
        public void SwitchToAddConditionsView(string conditionType)
        {
            this.DisplayTitrationSetup = false;
        }


        public AssayGroupsViewModel GroupEditor
        {
            get
            {
                return this._groupEditor;
            }
            set
            {
                if (this._groupEditor != value)
                {
                    this._groupEditor = value;
                    this.RaisePropertyChanged(() => this.GroupEditor);
                }
            }
        }


        /// <summary>
        /// When true, both UseEnhancedViews and DisplayTitrationSetupButton return false regardless
        /// of the assay.
        /// </summary>
        public bool AnalysisMode
		{
			get
			{
                return this._analysisMode;
            }
			set
			{
                if (this._analysisMode != value)
                {
                    this._analysisMode = value;
                    this.RaisePropertyChanged(() => this.AnalysisMode);
                }
            }
		}

		/// <summary>
		/// Returns false in analysis mode. Otherwise the result combines template status, the
		/// license state with a validated kit, and whether this is a titration assay running off
		/// the device.
		/// </summary>
		public bool UseEnhancedViews
		{
			get
			{
                if (AnalysisMode)
                    return false;

                // The ?. operator guards only against a null AutomationService. The cast itself
                // expects the service to implement ILicenseUsage.
                var license = ((ILicenseUsage)this.AutomationService)?.License;

                var isCustomAssay = !this.Assay.IsTemplate;
                var LicensedAndValidated = license != null && (license.IsLicensed || license.IsDemo) && this.Assay.AssayKitValidated;
                var TaskAssay = this.Assay.AssayType == AssayType.Titration && !XfeSettings.IsRunningOnDevice;

                return
                    isCustomAssay ||
                    this.Assay.IsTemplate ||
                    LicensedAndValidated ||
                    TaskAssay;
            }
		}

        /// <summary>
        /// Shown for every non-template assay and for titration templates, and hidden in analysis
        /// mode.
        /// </summary>
        public bool DisplayTitrationSetupButton
        {
            get
            {
                if (AnalysisMode)
                    return false;

                var isCustomAssay = !this.Assay.IsTemplate;
                var isTitrationAssay = this.Assay.AssayType == AssayType.Titration;
                return
                    isCustomAssay ||
                    isTitrationAssay;
            }
        }


        public bool HideAddButton
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// No change notification here. InitializeViewModel raises it by hand after choosing the
        /// value.
        /// </summary>
        public Visibility ImportCSVVisibility
        {
            get;
            set;
        }

        public Visibility BusyMessageVisibility
        {
            get
            {
                return this._busyMessageVisibility;
            }
            set
            {
                this._busyMessageVisibility = value;
                this.RaisePropertyChanged(() => this.BusyMessageVisibility);
            }
        }

        public bool ShowConditionsEditor
        {
            get
            {
                return this._showConditionsEditor;
            }
            set
            {
                this._showConditionsEditor = value;
                this.RaisePropertyChanged(() => this.ShowConditionsEditor);
            }
        }

        /// <summary>
        /// Showing the confirmation hides the conditions editor and publishes a cover over the
        /// groups; hiding it reverses both. DisplayTitrationSetup drives the same
        /// ShowConditionsEditor flag, so whichever of the two is set last wins.
        /// </summary>
        public bool DisplayImportConfirmation
        {
            get
            {
                return this._displayImportConfirmation;
            }
            set
            {
                this._displayImportConfirmation = value;
                this.RaisePropertyChanged(() => this.DisplayImportConfirmation);
                if (value == true)
                {
                    ShowConditionsEditor = false;
                    this.EventAggregator.GetEvent<GroupConditionsCoverEvent>().Publish(true);
                }
                else
                {
                    ShowConditionsEditor = true;
                    this.EventAggregator.GetEvent<GroupConditionsCoverEvent>().Publish(false);
                }
            }
        }

        /// <summary>
        /// Same cover pattern as DisplayImportConfirmation. Every assignment publishes
        /// GroupConditionsCoverEvent, even when the value does not change.
        /// </summary>
        public bool DisplayTitrationSetup
        {
            get
            {
                return this._displayTitrationSetup;
            }
            set
            {
                this._displayTitrationSetup = value;
                this.RaisePropertyChanged(() => this.DisplayTitrationSetup);
                if(value == true)
                {
                    ShowConditionsEditor = false;
                    this.EventAggregator.GetEvent<GroupConditionsCoverEvent>().Publish(true);
                }
                else
                {
                    ShowConditionsEditor = true;
                    this.EventAggregator.GetEvent<GroupConditionsCoverEvent>().Publish(false);
                }
            }
        }

        public bool IsBackgroundSelected
        {
            get
            {
                return this._isBackgroundSelected;
            }
            set
            {
                this._isBackgroundSelected = value;
                this.RaisePropertyChanged(() => this.IsBackgroundSelected);
            }
        }

        /// <summary>
        /// True while a CSV import runs. ExecuteCleanTitratePlate then forces a full clear,
        /// CreateAndAddGroup reads each row's ControlGroupType, and the group builders reset
        /// IsControlGroup for rows without one.
        /// </summary>
        public bool IsImportBusy
        {
            get
            {
                return this._isImportBusy;
            }
            set
            {
                this._isImportBusy = value;
                this.RaisePropertyChanged(() => this.IsImportBusy);
            }
        }

        public PlateMapViewModel PlateMap { get; set; }

        /// <summary>
        /// Set together with WellsRemaining by UpdateWellCounts whenever well usage is published.
        /// </summary>
        public int WellsInUse
        {
            get
            {
                return this._wellsInUse;
            }
            set
            {
                this._wellsInUse = value;
                this.RaisePropertyChanged(() => this.WellsInUse);
            }
        }

        public int WellsRemaining
        {
            get
            {
                return this._wellsRemaining;
            }
            set
            {
                this._wellsRemaining = value;
                this.RaisePropertyChanged(() => this.WellsRemaining);
            }
        }

        #endregion

        #region Commands

        #region NewCondition

        public RelayCommand NewConditionCommand { get; private set; }

        /// <summary>
        /// Requires the create permission and a strategy node as the current selection; a condition
        /// node disables the command.
        /// </summary>
        public virtual bool CanNewCondition(object arg)
        {
            var result = false;

            try
            {
                if (this.SecurityService != null &&
                    this.SecurityService.CanDo(Permission.CreateAssayGroupCondition) &&
                    this.SelectedStrategyItem is StrategyBaseViewModel)
                    result = true;
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }

            return result;
        }

        /// <summary>
        /// A non-empty string argument also expands the strategy node so the new condition is
        /// visible. Any other argument leaves the node's expansion as it is.
        /// </summary>
        public virtual void ExecuteNewCondition(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteNewCondition;");
                var strategyBaseViewModel = this.SelectedStrategyItem as StrategyBaseViewModel;
                if (strategyBaseViewModel != null)
                {
					strategyBaseViewModel.AddCondition();
					if (!string.IsNullOrEmpty(arg as String) && !strategyBaseViewModel.IsExpanded)
						strategyBaseViewModel.IsExpanded = true;
				}
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }
        }

        #endregion

        #region MoveUp

        public RelayCommand MoveUpCommand { get; private set; }

        /// <summary>
        /// Depends only on the permission, not on where the selection sits in the tree.
        /// </summary>
        public virtual bool CanMoveUp(object arg)
        {
            var result = false;

            try
            {
                if (this.SecurityService != null &&
                    this.SecurityService.CanDo(Permission.MoveAssayGroupConditionUp))
                    result = true;
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }

            return result;
        }

        public virtual void ExecuteMoveUp(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteMoveUp;");
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }
        }

        #endregion

        #region MoveDown

        public RelayCommand MoveDownCommand { get; private set; }

        /// <summary>
        /// Like CanMoveUp, this checks only the permission.
        /// </summary>
        public virtual bool CanMoveDown(object arg)
        {
            var result = false;

            try
            {
                if (this.SecurityService != null &&
                    this.SecurityService.CanDo(Permission.MoveAssayGroupConditionDown))
                    result = true;
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }

            return result;
        }

        public virtual void ExecuteMoveDown(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteMoveDown;");
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }
        }

        #endregion

        #region RemoveConditionCommand

        public RelayCommand RemoveConditionCommand { get; private set; }

        /// <summary>
        /// Needs a selected condition node that is not locked, plus the delete permission.
        /// </summary>
        public virtual bool CanRemoveCondition(object arg)
        {
            var result = false;

            try
            {
                var conditionBaseViewModel = this.SelectedStrategyItem as ConditionBaseViewModel;
                if (this.SecurityService != null &&
                    this.SecurityService.CanDo(Permission.DeleteAssayGroupCondition) &&
                    conditionBaseViewModel != null && !conditionBaseViewModel.IsLocked)
                    result = true;
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }

            return result;
        }

        /// <summary>
        /// Locked conditions in a titration assay are refused with a warning before any
        /// confirmation. After a confirmed removal, the selection moves to the previous sibling, or
        /// to the strategy node when the first condition was removed.
        /// </summary>
        public virtual void ExecuteRemoveCondition(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteRemoveCondition;");
                ConditionBaseViewModel conditionBaseViewModel = this.SelectedStrategyItem as ConditionBaseViewModel;
                if(conditionBaseViewModel.IsLocked && Assay.AssayType == AssayType.Titration)
                {
                    DialogService.ShowWarning("Warning", "This Condition cannot be deleted because it is used by a titration group.", "Ok");
                    return;
                }

                if (!DialogService.Question("Are you sure?", "Are you sure you want to remove this condition?", "Yes", "No"))
                    return;

                if (conditionBaseViewModel != null)
                {
                    var parentStrategyViewModel = conditionBaseViewModel.ParentStrategyViewModel;
                    if (parentStrategyViewModel != null)
                    {
                        // Taken before removal, because afterwards IndexOf would no longer find
                        // the condition. Removing the condition at index 2 selects the one now at
                        // index 1.
                        var index = parentStrategyViewModel.Conditions.IndexOf(conditionBaseViewModel);

                        // Remove the condition from the Assay
                        conditionBaseViewModel.ParentStrategyViewModel.RemoveCondition(conditionBaseViewModel);

                        // Update the selected item since the parent needed to be refreshed before selecting another item in the tree
                        if (index > 0)
                        {
                            this.SelectedStrategyItem = parentStrategyViewModel.Conditions[index - 1];
                        }
                        else
                        {
                            this.SelectedStrategyItem = parentStrategyViewModel;
                        }
                    }
                }



            }
            catch (Exception exception)
            {
                exception.HandleException();
            }
        }


        #endregion

        #region LaunchTitrationSetupCommand

        public RelayCommand LaunchTitrationSetupCommand { get; private set; }

        public bool CanLaunchTitrationSetupCommand(object arg)
        {
            if (this.SecurityService == null ||
                !this.SecurityService.CanDo(Permission.LaunchTitrationSetup))
                return false;

            return true;
        }

        /// <summary>
        /// Takes one of two paths. For a new titration (assay not yet a titration and not editing),
        /// it shows the start screen with the port picker matching IsInjection. For an existing
        /// titration, it restores source and port from the first typed titrate compound, reloads
        /// AllCompounds from the assay and leaves edit mode. Both paths then show the setup panel.
        /// </summary>
        public void ExecuteLaunchTitrationSetupCommand(object arg)
        {
            // Runs first so the four selections point at the first real condition of each strategy
            // before the setup panel reads them.
            RefreshAllConditionDisplayLists();
            if(SelectedAssayType != AssayType.Titration && !IsConditionEditMode)
            {
                this.IsTitrationStartMode = true;
                if (IsInjection)
                    this.PortVisibility = Visibility.Visible;
                else
                    this.PortVisibility = Visibility.Collapsed;
            }

            else
            {
                IsTitrationStartMode = false;  
                if(this.Assay.TitrateCompounds != null)
                {
                    // Stops at the first compound with a definite type; compounds typed None are
                    // passed over. Setting IsInjection already sets SelectedTitrateSource, so the
                    // next assignment repeats it.
                    foreach(TitrateCompound compound in this.Assay.TitrateCompounds)
                    {
                        if (compound.TitrateType == TitrateSource.Injection)
                        {
                            IsInjection = true;
                            SelectedTitrateSource = TitrateSource.Injection;
                            SelectedTitratePort = compound.TitratePort;
                            break;
                        }
                        else if(compound.TitrateType == TitrateSource.Pretreatment)
                        {
                            IsInjection = false;
                            SelectedTitrateSource = TitrateSource.Pretreatment;
                            SelectedTitratePort = "";
                            break;
                        }
                        
                    }
                    // Runs whenever the assay has a titrate compound collection, even if no
                    // compound had a definite type.
                    ImportTitratesFromAssay();
                }
                IsConditionDisplayMode = true;
                IsCompoundCreationDisabled = false;

                if(IsConditionEditMode)
                {
                    ExecuteFinishEditTitrateConditions(null);
                }
            }
            this.DisplayTitrationSetup = true;
            this.RefreshAllowGroupCreation();
        }
        #endregion

        #region CancelTitrationSetupCommand

        public RelayCommand CancelTitrationSetupCommand { get; private set; }

        public bool CanCancelTitrationSetupCommand(object arg)
        {
            if (this.SecurityService == null ||
                !this.SecurityService.CanDo(Permission.CancelTitrationSetup))
                return false;

            return true;
        }

        /// <summary>
        /// Closes the setup and, through the setters, writes Plating and TitrateSource.None back
        /// into the assay. Compounds, conditions and groups that were already created are kept.
        /// </summary>
        public void ExecuteCancelTitrationSetupCommand(object arg)
        {
            DisplayTitrationSetup = false;
            SelectedAssayType = AssayType.Plating;

            SelectedTitratePort = "A";
            SelectedTitrateSource = TitrateSource.None;
            IsConditionDisplayMode = true;
            IsConditionEditMode = false;
            IsCompoundCreationDisabled = false;
        }


        #endregion

        #region ContinueTitrationSetupCommand

        public RelayCommand ContinueTitrationSetupCommand { get; private set; }

        public bool CanContinueTitrationSetup(object arg)
        {
            return true;
        }

        /// <summary>
        /// Leaves the start screen and, through SelectedAssayType, marks the assay as a titration.
        /// If the user picked no source, pretreatment is the default.
        /// </summary>
        public void ExecuteContinueTitrationSetup(object arg)
        {
            IsTitrationStartMode = false;
            SelectedAssayType = AssayType.Titration;
            if (SelectedTitrateSource == TitrateSource.None)
                SelectedTitrateSource = TitrateSource.Pretreatment;
            IsConditionDisplayMode = true;
            IsCompoundCreationDisabled = false;
        }

        #endregion

        #region CompleteTitrationSetupCommand

        public RelayCommand CompleteTitrationSetupCommand { get; private set; }

        public bool CanCompleteTitrationSetup(object arg)
        {
            return true;
        }

        /// <summary>
        /// Leaves edit mode, closes the setup panel and moves the selection from a condition up to
        /// its strategy node.
        /// </summary>
        public void ExecuteCompleteTitrationSetup(object arg)
        {
            IsCompoundCreationDisabled = false;
            IsConditionDisplayMode = true;
            IsConditionEditMode = false;
            DisplayTitrationSetup = false;
            var conditionBaseViewModel = this.SelectedStrategyItem as ConditionBaseViewModel;
            if (conditionBaseViewModel != null)
            {
                var parentStrategyViewModel = conditionBaseViewModel.ParentStrategyViewModel;
                if (parentStrategyViewModel != null)
                {
                    this.SelectedStrategyItem = parentStrategyViewModel;
                }
            }
        }

        #endregion

        #region CreateWizardTitrateCommand

        public RelayCommand CreateWizardTitrateCommand { get; private set; }

        public bool CanCreateWizardTitrateCommand(object arg)
        {
            if (this.SecurityService == null ||
                !this.SecurityService.CanDo(Permission.CreateTitrations))
                return false;

            return true;
        }

        /// <summary>
        /// Validates the inputs, builds the dose list in molar units, gives each dose a shade of
        /// the compound colour, creates a locked condition and group per dose through the injection
        /// or pretreatment builder, and records the compound on the assay. Afterwards only doses
        /// that ended up with a matching group stay in TitrateConcentrations.
        /// </summary>
        public void ExecuteCreateWizardTitrateCommand(object arg)
        {
            CheckCompoundForCompletion();
            if (IsCompoundDefined)
            {
                // Multiplying by this factor turns values in the chosen unit into molar. For
                // example, "mM" gives 0.001, so a maximum of 10 mM is stored as 0.01 M.
                double conversionFactor = FindConversionFactor(ConcentrationUnit, "M");
                CompoundNotDefinedError = string.Empty;
                WaitCursor.Show();

                testCompound = new TitrateCompound();
                testCompound.CompoundName = CompoundName;
                testCompound.HighestConcentration = MaxConcentration * conversionFactor;
                testCompound.ConcentrationUnit = ConcentrationUnit;
                testCompound.CompoundColor = new byte[3] { CompoundColor.R, CompoundColor.G, CompoundColor.B };

                if (IsSerialDilution)
                {
                    // Serial series: each dose is the previous dose divided by DilutionFactor. For
                    // 10 µM, 4 doses and factor 2, the doses are 10, 5, 2.5 and 1.25 µM, stored as
                    // molar values. A quotient that is not positive is stored as 0.
                    double nextConcentration = testCompound.HighestConcentration.Value;
                    for (int i = 0; i < DoseCount; i++)
                    {
                        if (i == 0)
                        {
                            testCompound.AllConcentrations.Add(nextConcentration);
                        }
                        else
                        {
                            nextConcentration = nextConcentration / DilutionFactor;
                            if(nextConcentration > 0)
                                testCompound.AllConcentrations.Add(nextConcentration);
                            else
                                testCompound.AllConcentrations.Add(0);
                        }
                    }
                }
                else
                {
                    // Linear series: dose i is the highest concentration minus i × step, with the
                    // step converted to molar. For 10 µM, step 2 and 4 doses, the doses are 10, 8,
                    // 6 and 4 µM. Values below zero are clamped to 0, and repeated values are
                    // skipped, so the list can come out shorter than DoseCount.
                    double nextConcentration = testCompound.HighestConcentration.Value ;
                    for (int i = 0; i < DoseCount; i++)
                    {
                        nextConcentration = testCompound.HighestConcentration.Value - i * DilutionFactor * conversionFactor;
                        if (nextConcentration < 0)
                            nextConcentration = 0;
                        if (!testCompound.AllConcentrations.Contains(nextConcentration))
                            testCompound.AllConcentrations.Add(nextConcentration);
                    }
                }

                // Taken from the built list rather than DoseCount, because the linear path can
                // skip duplicate doses.
                int doseCount = testCompound.AllConcentrations.Count;
                List<byte[]> colorSeries = CreateColorSeries(doseCount, testCompound.CompoundColor);
                for (int i = 0; i < doseCount; i++)
                {
                    double conc = (double)testCompound.AllConcentrations[i];
                    // Dose numbers start at 1. The stored molar value is divided by the factor to
                    // show it in the user's unit: 0.01 M / 0.001 gives 10 mM.
                    CompoundConcentration compoundConcentration = new CompoundConcentration(i + 1, testCompound.CompoundName, colorSeries[i], (conc / conversionFactor), testCompound.ConcentrationUnit);
                    testCompound.TitrateConcentrations.Add(compoundConcentration);
                }

                // When no source is chosen, the compound is dropped before anything reaches the
                // assay, and only the error text is set.
                if (SelectedTitrateSource == TitrateSource.Injection)
                {
                    // Overwrite existing conditions
                    this.BuildTitrateInjection(testCompound, colorSeries);
                    this.Assay.TitrateSource = TitrateSource.Injection;
                }
                else if (SelectedTitrateSource == TitrateSource.Pretreatment)
                {
                    // Overwrite existing conditions
                    this.BuildTitratePretreatment(testCompound, colorSeries);
                    this.Assay.TitrateSource = TitrateSource.Pretreatment;
                } 
                else
                {
                    string errors = "Error:" + Environment.NewLine;
                    errors += "  * The titration type was not defined.";
                    CompoundNotDefinedError = errors;
                    return;
                }


                // Only now does the assay become a titration. The port is recorded only for
                // injection titrations.
                this.Assay.AssayType = AssayType.Titration;
                testCompound.TitrateType = SelectedTitrateSource;
                if (SelectedTitrateSource == TitrateSource.Injection)
                {
                    this.Assay.TitratePort = this.SelectedTitratePort;
                    testCompound.TitratePort = SelectedTitratePort;
                }

               // Group names equal the dose display names. They are used below to find the groups
               // the builders created.
               testCompound.AllGroupNames.Clear();
                foreach(CompoundConcentration conc in testCompound.TitrateConcentrations)
                {
                    testCompound.AllGroupNames.Add(conc.DisplayName);
                }

                AllCompounds.Add(testCompound);

                if (this.Assay.TitrateCompounds == null)
                    this.Assay.TitrateCompounds = new ObservableCollection<TitrateCompound>();

                // The assay list is replaced wholesale by AllCompounds, so AllCompounds must
                // already hold every earlier compound. ImportTitratesFromAssay on launch keeps
                // that true.
                this.Assay.TitrateCompounds.Clear();
                this.Assay.TitrateCompounds.AddRange(this.AllCompounds);

                // Collects the dose names that match a group name in the assay.
                List<string> platableConcentrations = new List<string>();
                foreach (string group in testCompound.AllGroupNames)
                {
                    foreach (WellGroup wg in Assay.Groups)
                    {
                        if (wg.GroupName == group)
                        {
                            platableConcentrations.Add(group);
                        }
                    }
                }

                // Doses whose display name has no matching group are removed from
                // TitrateConcentrations. AllGroupNames keeps every name.
                testCompound.TitrateConcentrations.RemoveAll(tc => !platableConcentrations.Contains(tc.DisplayName));

                SelectedAssayType = AssayType.Titration;
                RaisePropertyChanged(() => SelectedAssayType);
                // The second tuple item is a fresh GUID string, so each publication carries a
                // token that differs from every earlier one.
                EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(this.Assay.Guid, System.Guid.NewGuid().ToString()));

                // Cleared so the same name is not submitted twice; the uniqueness check would
                // reject it anyway.
                CompoundName = string.Empty;
            }
        }

        #endregion

        #region CreateWizardControlCommand

        public RelayCommand CreateWizardControlCommand { get; private set; }

        public bool CanCreateWizardControlCommand(object arg)
        {
            if (this.SecurityService == null ||
                !this.SecurityService.CanDo(Permission.CeateControls))
                return false;

            return true;
        }

        /// <summary>
        /// Builds a single-dose control compound. If a group already carries the chosen control
        /// kind, the user is asked to replace it; on Yes, the flag is cleared from that group and
        /// from the first titrate compound with the same flag, and then the new control is added.
        /// </summary>
        public void ExecuteCreateWizardControlCommand(object arg)
        {
            CheckCompoundForCompletion();
            if (IsCompoundDefined)
            {
                bool onFile = false;
                string replaceGroupName = string.Empty;
                string replaceCaption = string.Empty;
                string replaceText = string.Empty;
                // The first group carrying the flag chosen through SelectedControlType stops the
                // search. Only one control flag is set at a time, so at most one kind is searched.
                foreach (WellGroup group in Assay.Groups)
                {
                    if (IsControlPositive)
                    {
                        if (group.IsPositiveControl == true)
                        {
                            onFile = true;
                            replaceGroupName = group.GroupName;
                            replaceCaption = "Duplicate positive control.";
                            replaceText = "Do you want to replace the positive control group " + group.GroupName + "?";
                            break;
                        }
                    }
                    if (IsControlVehicle)
                    {
                        if (group.IsVehicleControl == true)
                        {
                            onFile = true;
                            replaceGroupName = group.GroupName;
                            replaceCaption = "Duplicate vehicle control.";
                            replaceText = "Do you want to replace the vehicle control group " + group.GroupName + "?";
                            break;
                        }
                    }
                    if (IsControlNegative)
                    {
                        if (group.IsNegativeControl == true)
                        {
                            onFile = true;
                            replaceGroupName = group.GroupName;
                            replaceCaption = "Duplicate negative control.";
                            replaceText = "Do you want to replace the negative control group " + group.GroupName + "?";
                            break;
                        }
                    }
                    if (IsControlRotenone)
                    {
                        if (group.IsRotenoneControl == true)
                        {
                            onFile = true;
                            replaceGroupName = group.GroupName;
                            replaceCaption = "Duplicate Rot/AA control.";
                            replaceText = "Do you want to replace the Rot/AA control group " + group.GroupName + "?";
                            break;
                        }
                    }

                }
                if (onFile)
                {
                    if (!DialogService.Question(replaceCaption, replaceText, "Yes", "No"))
                        return;

                    // Finds the group by the name recorded above. The if-else chain clears
                    // whichever single control flag is active.
                    foreach (WellGroup group in Assay.Groups)
                    {
                        if (group.GroupName == replaceGroupName)
                        {
                            if (IsControlPositive)
                            {
                                group.IsPositiveControl = false;
                                break;
                            }
                            else if (IsControlNegative)
                            {
                                group.IsNegativeControl = false;
                                break;
                            }
                            else if (IsControlVehicle)
                            {
                                group.IsVehicleControl = false;
                                break;
                            }
                            else if (IsControlRotenone)
                            {
                                group.IsRotenoneControl = false;
                                break;
                            }
                        }
                    }

                    if(Assay.TitrateCompounds != null)
                    {
                        foreach (TitrateCompound titrate in Assay.TitrateCompounds)
                        {
                            if (IsControlVehicle && titrate.IsVehicleControl)
                            {
                                titrate.IsVehicleControl = false;
                                break;
                            }
                            else if (IsControlPositive && titrate.IsPositiveControl)
                            {
                                titrate.IsPositiveControl = false;
                                break;
                            }
                            else if (IsControlNegative && titrate.IsNegativeControl)
                            {
                                titrate.IsNegativeControl = false;
                                break;
                            }
                            else if (IsControlRotenone && titrate.IsRotenoneControl)
                            {
                                titrate.IsRotenoneControl = false;
                                break;
                            }
                        }
                    }


                }
                
                CompoundNotDefinedError = string.Empty;
                WaitCursor.Show();

                // Molar units are stored as "M" with the converted value. Other units keep their
                // text, and FindConversionFactor returns 1 for them, so the value is unchanged.
                testCompound = new TitrateCompound();
                testCompound.CompoundName = CompoundName;
                testCompound.HighestConcentration = MaxConcentration * FindConversionFactor(ConcentrationUnit, "M");
                if (CompoundConcentration.IsMolarUnit(ConcentrationUnit))
                {
                    testCompound.ConcentrationUnit = "M";
                }
                else
                {
                    testCompound.ConcentrationUnit = ConcentrationUnit;
                }
                testCompound.IsNegativeControl = IsControlNegative;
                testCompound.IsPositiveControl = IsControlPositive;
                testCompound.IsVehicleControl = IsControlVehicle;
                testCompound.IsRotenoneControl = IsControlRotenone;
                testCompound.CompoundColor = new byte[3] { CompoundColor.R, CompoundColor.G, CompoundColor.B };

                // One dose only, coloured with the compound colour itself.
                testCompound.AllConcentrations.Add(testCompound.HighestConcentration);
                List<byte[]> colorSeries = CreateColorSeries(1, testCompound.CompoundColor);
                CompoundConcentration compoundConcentration = new CompoundConcentration(1, testCompound.CompoundName, testCompound.CompoundColor, (double)testCompound.HighestConcentration, testCompound.ConcentrationUnit);

                compoundConcentration.IsRotenoneControl = testCompound.IsRotenoneControl;
                compoundConcentration.IsNegativeControl = testCompound.IsNegativeControl;
                compoundConcentration.IsVehicleControl = testCompound.IsVehicleControl;
                compoundConcentration.IsPositiveControl = testCompound.IsPositiveControl;

                testCompound.TitrateConcentrations.Add(compoundConcentration);

                // The builders create the group through CreateAndAddGroup, which reads
                // IsControlGroup and the IsControl* flags currently on this view model. Unlike the
                // titrate path, the assay's type and source are not changed here.
                if (SelectedTitrateSource == TitrateSource.Injection)
                {
                    // Overwrite existing conditions
                    this.BuildTitrateInjection(testCompound, colorSeries);
                }
                else if (SelectedTitrateSource == TitrateSource.Pretreatment)
                {
                    // Overwrite existing conditions
                    this.BuildTitratePretreatment(testCompound, colorSeries);
                }
                else
                {
                    string errors = "Error:" + Environment.NewLine;
                    errors += "  * The titration type was not defined.";
                    CompoundNotDefinedError = errors;
                    return;
                }

                AllCompounds.Add(testCompound);

                if (this.Assay.TitrateCompounds == null)
                    this.Assay.TitrateCompounds = new ObservableCollection<TitrateCompound>();

                testCompound.AllGroupNames.Clear();
                foreach (CompoundConcentration conc in testCompound.TitrateConcentrations)
                {
                    testCompound.AllGroupNames.Add(conc.DisplayName);
                }

                // Appended directly to the assay list instead of replacing the list from
                // AllCompounds.
                this.Assay.TitrateCompounds.Add(testCompound);

                EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(this.Assay.Guid, System.Guid.NewGuid().ToString()));

                CompoundName = string.Empty;
            }
        }

        /// <summary>
        /// Refills AllCompounds with the assay's own compound objects, so an edit through either
        /// list changes the same instance. Assay.TitrateCompounds must not be null. The published
        /// event asks listeners to refresh titrate colours.
        /// </summary>
        public void ImportTitratesFromAssay()
        {
            AllCompounds.Clear();
            foreach (TitrateCompound titrate in Assay.TitrateCompounds)
            {
                AllCompounds.Add(titrate);
            }
            EventAggregator.GetEvent<RequestTitrateColorRefreshEvent>().Publish(true);
        }
        #endregion

        #region DeleteAllGroupsCommand

        public RelayCommand DeleteAllGroupsCommand { get; private set; }

        public bool CanDeleteAllGroupsCommand(object arg)
        {
            if (this.SecurityService == null ||
                !this.SecurityService.CanDo(Permission.ClearTitrations))
                return false;

            return true;
        }

        /// <summary>
        /// Runs without confirmation; DeleteAllGroups adds the question. When strategies exist, it
        /// clears the plate with Force, asks for all groups to be removed, drops every compound,
        /// empties the alternate ports, resets the assay's titration source and port, removes every
        /// condition and returns to the start screen. The wizard fields and dictionaries are reset
        /// either way.
        /// </summary>
        public void ExecuteDeleteAllGroupsCommand(object arg)
        {
            if (AssayStrategies.Count > 0)
            {
                WaitCursor.Show();

                TitrateWellPlateClearEventArgs args = new TitrateWellPlateClearEventArgs();
                args.AssayId = this.AssayId;
                args.Force = true;

                EventAggregator.GetEvent<TitrateWellPlateClearEvent>().Publish(args);
                EventAggregator.GetEvent<RequestClearAllGroupsEvent>().Publish(AssayId);

                AllCompounds.Clear();
                if (Assay.TitrateCompounds != null)
                    Assay.TitrateCompounds.Clear();

                if (OtherInjections != null)
                {
                    OtherInjections[0] = null;
                    OtherInjections[1] = null;
                    OtherInjections[2] = null;
                    OtherInjections[3] = null;
                }

                Assay.TitrateSource = TitrateSource.None;
                Assay.TitratePort = string.Empty;

                foreach (var strategyBaseViewModel in this.AssayStrategies)
                {
                    // Each strategy is selected before its conditions go, so the selection is
                    // never a condition being removed. The last strategy stays selected
                    // afterwards.
                    this.SelectedStrategyItem = strategyBaseViewModel;

                    // Always removes the first condition and loops until ConditionCount reaches 0.
                    // This relies on RemoveCondition lowering ConditionCount each time.
                    while (strategyBaseViewModel.ConditionCount > 0)
                    {
                        var unneeded = strategyBaseViewModel.Conditions[0];
                        unneeded.ParentStrategyViewModel.RemoveCondition(unneeded);
                    }
                }

                IsTitrationStartMode = true;
            }

            RefreshAllConditionDisplayLists();
            CompoundName = string.Empty;
            MaxConcentration = 0;
            // Back to the same colour as the _compoundColor field default.
            CompoundColor = (Color)ColorConverter.ConvertFromString("#F55044");
            CompoundNotDefinedError = string.Empty;
            // Clearing these lets a later titration recreate conditions and groups with the same
            // names. Otherwise the builders would see the old names and create nothing.
            InjectDictionary.Clear();
            PreTreatDictionary.Clear();
            GroupDictionary.Clear();
        }

        /// <summary>
        /// Asks only when strategies exist. With none, it returns true without asking, and the
        /// delete resets only the wizard fields.
        /// </summary>
        public bool DeleteAllGroups()
        {
            if (AssayStrategies.Count == 0 || DialogService.Question("Are you sure?", "Are you sure you want to delete all groups and conditions?", "Yes", "No"))
            {
                ExecuteDeleteAllGroupsCommand(null);
                RefreshAllowGroupCreation();
                return true;
            }

            return false;
        }

        #endregion

        #region DeleteCompoundCommand
        public RelayCommand DeleteCompoundCommand { get; private set; }

        public bool CanDeleteCompound(object arg)
        {
            if (this.SecurityService == null ||
                !this.SecurityService.CanDo(Permission.DeleteCompound))
                return false;

            return true;
        }

        public bool ConfirmDeleteCompound()
        {
            if (!DialogService.Question("Are you sure?", "Are you sure you want to delete this compound?", "Yes", "No"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses SelectedCompound and SelectedCompoundConditions, which UpdateCompoundSelection
        /// fills from the compound selection event. It asks the plate to drop the compound's
        /// groups, removes every condition whose name contains the compound name, drops the
        /// compound from both lists, and returns the assay to plating when no compound is left.
        /// </summary>
        public void DeleteCurrentCompound()
        {
            WaitCursor.Show();

            RemoveCompoundEventArgs args = new RemoveCompoundEventArgs();
            args.AssayID = Assay.Guid;
            args.CompoundName = SelectedCompound;
            args.ConditionNames = SelectedCompoundConditions;
            // Remove the compound from the Well Plate
            EventAggregator.GetEvent<RequestRemoveCompoundGroupEvent>().Publish(args);
            
            // Remove the compound condition from the Assay
            List<ConditionBaseViewModel> toRemove = new List<ConditionBaseViewModel>();
            // Matches are collected first and removed afterwards, because removing a condition
            // while indexing its strategy's Conditions would shift later items and skip them.
            foreach (var strategyBaseViewModel in this.AssayStrategies)
            {

                this.SelectedStrategyItem = strategyBaseViewModel;

                string nameToFind;
                // A one-character name gets a trailing space, so "A" matches "A 1.0000 M" but not
                // "Abc 1.0000 M". Longer names are matched as plain substrings.
                if (SelectedCompound.Length < 2)
                {
                    nameToFind = SelectedCompound + " ";
                }
                else
                {
                    nameToFind = SelectedCompound;
                }

                for (int i = 0; i < strategyBaseViewModel.ConditionCount; i++)
                {
                    ConditionBaseViewModel conditionBaseViewModel = strategyBaseViewModel.Conditions[i];
                    if(conditionBaseViewModel.ConditionName.Contains(nameToFind))
                            toRemove.Add(conditionBaseViewModel);
                }
            }
            foreach (ConditionBaseViewModel conditionBaseViewModel in toRemove)
            {
                conditionBaseViewModel.ParentStrategyViewModel.RemoveCondition(conditionBaseViewModel);
                if (this.InjectDictionary.ContainsKey(conditionBaseViewModel.ConditionName))
                        this.InjectDictionary.Remove(conditionBaseViewModel.ConditionName);
                if (this.PreTreatDictionary.ContainsKey(conditionBaseViewModel.ConditionName))
                        this.PreTreatDictionary.Remove(conditionBaseViewModel.ConditionName);
                if (this.GroupDictionary.ContainsKey(conditionBaseViewModel.ConditionName))
						this.GroupDictionary.Remove(conditionBaseViewModel.ConditionName);
			}

            // Get a TitrateCompound object by its compound name
            foreach(TitrateCompound titrateCompound in this.AllCompounds)
            {
                if(titrateCompound.CompoundName == SelectedCompound)
                {
                    this.AllCompounds.Remove(titrateCompound);
                    break;
                }
            }
            if(Assay.TitrateCompounds != null)
            {
                foreach (TitrateCompound titrateCompound in this.Assay.TitrateCompounds)
                {
                    if (titrateCompound.CompoundName == SelectedCompound)
                    {
                        this.Assay.TitrateCompounds.Remove(titrateCompound);
                        break;
                    }
                }
            }


            // With no compounds left, the assay goes back to plating in both the model and the
            // selection.
            if (AllCompounds.Count < 1)
            {
                Assay.AssayType = AssayType.Plating;
                this.SelectedAssayType = AssayType.Plating;
                this.RaisePropertyChanged(() => SelectedAssayType);
            }

            this.RefreshAllowGroupCreation();
        }

        public void ExecuteDeleteCompound(object arg)
        {
            if (!this.ConfirmDeleteCompound())
                return;

            this.DeleteCurrentCompound();
        }
        #endregion

        #region CopyImportExamplesCommand

        public RelayCommand CopyImportExamplesCommand { get; private set; }

        public bool CanCopyImportExamples(object arg)
        {
            if (this.SecurityService == null ||
                !this.SecurityService.CanDo(Permission.CopyImportExamples))
                return false;

            return true;
        }

        /// <summary>
        /// Looks for a fixed list of ten example files in the reports directory. If none are found,
        /// an error lists them all. If one or two are found, a warning lists found and missing
        /// files and offers to copy. If three or more are found, an OK/Cancel dialog lists only the
        /// found files. After the user agrees, the found files are copied into a folder the user
        /// picks.
        /// </summary>
        public void ExecuteCopyImportExamples(object arg)
        {
            List<string> exampleFiles = new List<string>();
            exampleFiles.Add("5994-3983EN-D3.pdf");
            exampleFiles.Add("Agilent-Seahorse-XF-Pro-Import-Template-Blank.xlsx");
            exampleFiles.Add("Agilent-Seahorse-XF-Pro-Import-Template-Example-Data.xlsx");
            exampleFiles.Add("Description of Titration CSV import.docx");
            exampleFiles.Add("Agilent-Seahorse-XF-Pro-Titration Setup Import-Template-Blank.xlsx");
            exampleFiles.Add("Agilent-Seahorse-XF-Pro-Titration Setup Import-Example-Data.xlsx");
            exampleFiles.Add("Agilent-Seahorse-XF-Flex-Titration Setup Import-Template-Blank.xlsx");
            exampleFiles.Add("Agilent-Seahorse-XF-Flex-Import-Template-Blank.xlsx");
            exampleFiles.Add("Agilent-Seahorse-XF-Flex-Titration Setup Import-Template-Example.xlsx");
            exampleFiles.Add("Agilent-Seahorse-XF-Flex-Import-Template-Example.xlsx");

            List<string> foundFiles = new List<string>();
            List<string> missingFiles = new List<string>();
            bool copyFiles = false;

            foreach (string fileName in exampleFiles)
            {
                string filePath = Path.Combine(XfeSettings.ReportsDirectory, fileName);
                if (File.Exists(filePath))
                    foundFiles.Add(filePath);
                else
                    missingFiles.Add(filePath);
            }

            // With nothing found there is nothing to copy, so the method stops after the error.
            if (foundFiles.Count == 0)
            {
                string message = "These files were not found:" + Environment.NewLine;
                foreach (string missingFile in missingFiles)
                {
                    message += Path.GetFileName(missingFile) + Environment.NewLine;
                }
                message += Environment.NewLine + "Please contact Agilent customer service.";
                DialogService.ShowError("Files Not Found", message);
                return;
            }

            // Below three found files, the user also sees which files are missing before deciding.
            if (foundFiles.Count < 3)
            {
                string message = "Some files were not found:" + Environment.NewLine;
                foreach (string foundFile in foundFiles)
                {
                    message += "Located:  " + Path.GetFileName(foundFile) + Environment.NewLine;
                }
                foreach (string missingFile in missingFiles)
                {
                    message += "Missing:  " + Path.GetFileName(missingFile) + Environment.NewLine;
                }
                message += Environment.NewLine + "Select YES to copy the located files.";
                message += Environment.NewLine + "You will be prompted to select a location to store the files.";
                message += Environment.NewLine + "Please contact Agilent customer service for missing files.";
                copyFiles = DialogService.WarningQuestion("CSV Import Files", message, "Yes", "No", true);
            }
            else
            {
                string message = "These files were found:" + Environment.NewLine;
                foreach (string foundFile in foundFiles)
                {
                    message += Path.GetFileName(foundFile) + Environment.NewLine;
                }
                message += Environment.NewLine + "Select OK to copy the located files.";
                message += Environment.NewLine + "You will be prompted to select a location to store the files.";
                copyFiles = DialogService.ShowOkCancel("CSV Import Files", message);
            }

            if (copyFiles)
            {
                using (var folderDialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(folderDialog.SelectedPath))
                    {
                        string targetFolder = folderDialog.SelectedPath;
                        foreach (string sourceFile in foundFiles)
                        {
                            string targetFile = Path.Combine(targetFolder, Path.GetFileName(sourceFile));
                            // Existing files of the same name in the chosen folder are
                            // overwritten.
                            File.Copy(sourceFile, targetFile, true);
                        }
                    }
                }
            }
        }

        #endregion

        #region ImportConfirmCommand

        public RelayCommand ImportConfirmCommand { get; private set; }

        public bool CanImportConfirmCommand(object arg)
        {
            if (this.SecurityService == null ||
                !this.SecurityService.CanDo(Permission.ImportConfirm))
                return false;

            return true;
        }

        /// <summary>
        /// Only shows the confirmation panel. The import itself starts from ImportAssayCSVCommand.
        /// </summary>
        public void ExecuteImportConfirmCommand(object arg)
        {
            DisplayImportConfirmation = true;
        }

        #endregion

        #region CancelImportCommand

        public RelayCommand CancelImportCommand { get; private set; }

        public bool CanCancelImportCommand(object arg)
        {
            if (this.SecurityService == null ||
                !this.SecurityService.CanDo(Permission.CancelImport))
                return false;

            return true;
        }

        public void ExecuteCancelImportCommand(object arg)
        {
            DisplayImportConfirmation = false;
        }

        #endregion

        #region ImportAssayCSVCommand

        public RelayCommand ImportAssayCSVCommand { get; private set; }

        public bool CanImportAssayCSVCommand(object arg)
        {
            if (this.SecurityService == null ||
                !this.SecurityService.CanDo(Permission.ImportCSVFile))
                return false;

            return true;
        }

        /// <summary>
        /// Imports a sectioned CSV. After an optional warning and a file pick, it clears the import
        /// lists and the assay, checks the section headers in a first pass, and then reads records
        /// in a second pass. A file with no titration-related header takes the plating path (groups
        /// by well); otherwise it takes the titration path (controls, titrates, background wells).
        /// Either way, protocol rows rebuild the instruction list. Any error shows a message that
        /// names the machine's culture.
        /// </summary>
        public async void ExecuteImportAssayCSVCommandAsync(object arg)
        {
            // Check if a current assay exists
            var groupsCount = this.Assay.Groups.Count;
            var userProtocolCommandCount = this.Assay.Protocol.Instructions.Count;

            var strategyConditionCount = this.Assay.AssayStrategies.BioMaterialStrategy.Conditions.Count;
            strategyConditionCount += this.Assay.AssayStrategies.PretreatmentStrategy.Conditions.Count;
            strategyConditionCount += this.Assay.AssayStrategies.RunningMediaStrategy.Conditions.Count;
            strategyConditionCount += this.Assay.AssayStrategies.InjectionStrategy.Conditions.Count;

            // The warning appears only when the assay already holds more than one group, more than
            // two protocol instructions, or any condition. An assay with one group, two
            // instructions and no conditions is replaced without asking.
            if (groupsCount > 1 || userProtocolCommandCount > 2 || strategyConditionCount > 0) 
            {
                if (!DialogService.WarningQuestion("CSV Import", "Doing a CSV import will clear the current assay. Do you want to continue?", "Yes", "No", true))
                {
                    return;
                }
            }

            string openFilter = string.Format("XFe CSV Import File (*{0})|*{1}", ".csv", ".csv");
            var dialog = new OpenFileDialog { Multiselect = false, Filter = openFilter, Title = "Import CSV Assay Data" };
            var dialogResult = dialog.ShowDialog();
            // Cancelling the dialog, or getting no file name back, ends the import before anything
            // is cleared.
            if ((dialogResult == false) || (dialog.FileNames.Length < 1) || string.IsNullOrWhiteSpace(dialog.FileName))
            {
                this.IsImportBusy = false;
                return;
            }

            // Initialize the lists of data structures of the different data types in CSV Assays (Info, Group, Control, Titrate, Protocol)
            if (AssayMetadata != null)
                AssayMetadata.Clear();
            else
                AssayMetadata = new List<AssayInformation>();

            // Clearing these lists keeps records from an earlier import from carrying over.
            if (AssayGroupData != null)
                AssayGroupData.Clear();
            else
                AssayGroupData = new List<GroupData>();

            if (AssayTitrateData != null)
                AssayTitrateData.Clear();
            else
                AssayTitrateData = new List<TitrateData>();

            if (AssayControlData != null)
                AssayControlData.Clear();
            else
                AssayControlData = new List<ControlData>();

            if (AssayTitrationInfo != null)
                AssayTitrationInfo.Clear();
            else
                AssayTitrationInfo = new List<TitrationInformation>();

            if (this.BackgroundWellsData != null)
                this.BackgroundWellsData.Clear();
            else
                this.BackgroundWellsData = new List<BackgroundWellsData>();

            if (ProtocolCommands != null)
                ProtocolCommands.Clear();
            else
                ProtocolCommands = new List<ProtocolData>();


            IsImportBusy = true;


            // The assay is cleared before the file is checked. If validation fails later, the
            // assay stays cleared.
            this.ExecuteDeleteAllGroupsCommand(arg);
            AssayHelper.ClearAssay(this.Assay, true, true);
            // Publish the import event so the plate map editor allows the entire plate footprint to be cleared.
            this.EventAggregator.GetEvent<CSVImportEvent>().Publish(true);

            // Set during the first pass from each section's column-header row, then checked
            // together once the pass ends.
            bool hasGroupHeader = false;
            bool hasTitrateHeader = false;
            bool hasTitrationHeader = false;
            bool hasProjectHeader = false;
            bool hasBackgroundHeader = false;
            bool hasUnknownFileHeader = false;
            string ErrorMessage = "";

            try
            {
                // Identify each header in the file and validate the structure.

                // Set the WaitCursor so the user knows the system is working...
                WaitCursor.Show();

                // The first pass only classifies sections and reads no records. A section starts
                // with a row whose first field is empty and whose second field is the section
                // title; the following row is the column header, and its first column names the
                // kind of section.
                using (var reader = new StreamReader(dialog.FileName))
                {
                    using (var csvReader = new CsvReader(reader))
                    {
                        // Skips wholly empty rows. Rows made only of separators are not blank to
                        // the reader, and LineNotEmpty tells them apart from section markers.
                        csvReader.Configuration.IgnoreBlankLines = true;

                        csvReader.Configuration.RegisterClassMap<AssayInformationMap>();
                        csvReader.Configuration.RegisterClassMap<GroupDataMap>();
                        csvReader.Configuration.RegisterClassMap<GroupDataMap.TitrationInformationMap>();
                        csvReader.Configuration.RegisterClassMap<GroupDataMap.ControlDataMap>();
                        csvReader.Configuration.RegisterClassMap<GroupDataMap.TitrateDataMap>();
                        csvReader.Configuration.RegisterClassMap<ProtocolInformationMap>();

                        // Numbers and dates are parsed in the current culture. The error message
                        // below tells the user the file must use the same culture.
                        csvReader.Configuration.CultureInfo = CultureInfo.CurrentCulture;

                        bool readHeader = false;
                        string prevHeader = "";
                        while (csvReader.Read())
                        {
                            if (readHeader == true)
                            {
                                csvReader.ReadHeader();
                                readHeader = false;
                                // The first column of the header row decides the flags. "Titration
                                // Type(Pretreatment/Injection)", "Control Name", "Compound Name"
                                // and "Background Wells" all mark the file as a titration file.
                                // "Command Name" and an empty first column set nothing, and any
                                // other text counts as an unknown header.
                                switch (csvReader.Context.HeaderRecord[0])
                                {
                                    case "Command Name":
                                        break;
                                    case "":
                                        break;
                                    case "Titration Type(Pretreatment/Injection)":
                                        hasTitrateHeader = true;
                                        hasTitrationHeader = true;
                                        // Published during the scan as soon as a titration section
                                        // is seen.
                                        this.EventAggregator.GetEvent<RequestTitrateColorRefreshEvent>().Publish(true);
                                        break;
                                    case "Control Name":
                                        hasTitrateHeader = true;
                                        break;
                                    case "Compound Name":
                                        hasTitrateHeader = true;
                                        break;
                                    case "Project Name":
                                        hasProjectHeader = true;
                                        break;
                                    case "Group Name":
                                        hasGroupHeader = true;
                                        break;
                                    case "Background Wells":
                                        hasBackgroundHeader = true;
                                        hasTitrateHeader = true;
                                        break;
                                    default:
                                        hasUnknownFileHeader = true;
                                        break;
                                }
                                continue;
                            }

                            // A row with an empty first field and a non-empty field among the
                            // second to fifth is treated as a section marker. A data row that
                            // lacks its first column looks the same. For example, a group row with
                            // no group name but a well "A01" has "A01" as its second field, fails
                            // IsValidHeader, and raises the message of the section it sits in ("A
                            // Well does not have a Group Name.").
                            if (string.IsNullOrEmpty(csvReader.GetField(0)) && this.LineNotEmpty(csvReader)) 
                            {
                                // A blank line is found
                                var currentHeader = csvReader.GetField(1);              // Capture the name of the header on the next line
                                if (!(this.IsValidHeader(currentHeader)))
                                {
                                    switch(prevHeader)
                                    {
                                        case "Assay Information":
                                            ErrorMessage = "Project Name is Missing.";
                                            break;
                                        case "Assay Groups":
                                            ErrorMessage = "A Well does not have a Group Name.";
                                            break;
                                        case "Background Wells":
                                            ErrorMessage = "Background Wells are not defined.";
                                            break;
                                        case "Titration Information":
                                            ErrorMessage = "The Titration Type is missing.";
                                            break;
                                        case "Controls Information":
                                            ErrorMessage = "One of the Control does not have a name.";
                                            break;
                                        case "Titrates Information":
                                            ErrorMessage = "One of the Titrate does not have a Compound Name.";
                                            break;
                                        case "Protocol":
                                            ErrorMessage = "One of the commands does not have a name.";
                                            break;
                                    }
                                    // Caught below, where the culture note and ErrorMessage are
                                    // shown together.
                                    throw new XfeInvalidCSVFile(dialog.FileName);
                                }
                                else
                                {
                                    // Remembered so that a later bad marker can be blamed on the
                                    // section it appears in.
                                    prevHeader = csvReader.GetField(1);
                                }
                                // The next row is read as this section's column header.
                                readHeader = true;
                            }
                        }
                    }
                }

                // The checks run in a fixed order and only the first failure is reported. A
                // project section is required; a group or titration section is required; unknown
                // headers are rejected; and a titration file also needs both background wells and
                // titration information.
                if (!hasProjectHeader)
                {
                    ErrorMessage = "The Assay Information Header is missing.";
                    throw new XfeInvalidCSVFile(dialog.FileName);
                }

                if (!(hasGroupHeader) && !(hasTitrateHeader))
                {
                    ErrorMessage = "The Assay Groups Header is missing.";
                    throw new XfeInvalidCSVFile(dialog.FileName);
                }

                if (hasUnknownFileHeader)
                {
                    ErrorMessage = "An unknown header was found in the file.";
                    throw new XfeInvalidCSVFile(dialog.FileName);
                }

                if (hasTitrateHeader && !(hasBackgroundHeader))
                {
                    ErrorMessage = "The Background Wells header is missing.";
                    throw new XfeInvalidCSVFile(dialog.FileName);
                }

                if (hasTitrateHeader && !(hasTitrationHeader))
                {
                    ErrorMessage = "The Titration Information header is missing.";
                    throw new XfeInvalidCSVFile(dialog.FileName);
                }

                // Plating path. The second pass reads the records, trusting the structure the
                // first pass already checked.
                if (!(hasTitrateHeader))
                {
                    // Read in the Assay Information, the Group data and the Protocol Commands
                    using (var reader = new StreamReader(dialog.FileName))
                    {
                        using (var csvReader = new CsvReader(reader))
                        {
                            // Do not complain on blank lines and continue reading data.
                            csvReader.Configuration.IgnoreBlankLines = true;

                            // Register the class maps used to read the records.
                            csvReader.Configuration.RegisterClassMap<AssayInformationMap>();
                            csvReader.Configuration.RegisterClassMap<GroupDataMap>();
                            csvReader.Configuration.RegisterClassMap<ProtocolInformationMap>();

                            // The file must be created with the same culture.
                            csvReader.Configuration.CultureInfo = CultureInfo.CurrentCulture;

                            bool readHeader = false;
                            while (csvReader.Read())
                            {
                                if(readHeader == true)
                                {
                                    csvReader.ReadHeader();
                                    readHeader = false;
                                    continue;
                                }
                                // Every row with an empty first field is skipped. Only section
                                // markers switch the reader into header mode for the next row.
                                if (string.IsNullOrEmpty(csvReader.GetField(0)))
                                {
                                    // A blank first field announces the header on the next line
                                    if (this.LineNotEmpty(csvReader))
                                    {
                                        readHeader = true;
                                    }
                                    continue;
                                }
                                // Each data row is read with the class map for its section's first
                                // column. A section that is valid but unexpected on this path,
                                // such as titrates, throws.
                                switch (csvReader.Context.HeaderRecord[0])
                                {
                                    case "Project Name":
                                        AssayMetadata.Add(csvReader.GetRecord<AssayInformation>());
                                        break;
                                    case "Group Name":
                                        AssayGroupData.Add(csvReader.GetRecord<GroupData>());
                                        break;
                                    case "Command Name":
                                        ProtocolCommands.Add(csvReader.GetRecord<ProtocolData>());
                                        break;

                                    default:
                                        throw new InvalidOperationException("Unknown csv record type.");
                                }
                            }
                        }
                    }

                    // The uploads run on a worker thread and change the assay there. The
                    // continuation clears the busy state whether or not the uploads failed; since
                    // the awaited task is the continuation, a failed upload does not reach the
                    // catch below.
                    await Task.Run(() =>
                    {
                        // Tell the Import Assay and Group Data to populate the Group Selector and Plate Map.
                        this.UploadImportedMetadata();
                        this.UploadImportedGroupData();
                        this.UploadProtocol();
                    }).ContinueWith(task =>
                    {
                        this.IsImportBusy = false;
                        this.EventAggregator.GetEvent<CSVImportEvent>().Publish(false);
                        this.DisplayImportConfirmation = false;
                    });
                }
                else
                {
                    // Read in the Assay Information, Titration, Controls, Titrates, Background Wells and Protocol data
                    using (var reader = new StreamReader(dialog.FileName))
                    {
                        using (var csvReader = new CsvReader(reader))
                        {
                            // Do not complain on blank lines and continue reading data.
                            csvReader.Configuration.IgnoreBlankLines = true;

                            // Register the class maps used to read the records.
                            csvReader.Configuration.RegisterClassMap<AssayInformationMap>();
                            csvReader.Configuration.RegisterClassMap<GroupDataMap.TitrationInformationMap>();
                            csvReader.Configuration.RegisterClassMap<GroupDataMap.ControlDataMap>();
                            csvReader.Configuration.RegisterClassMap<GroupDataMap.TitrateDataMap>();
                            csvReader.Configuration.RegisterClassMap<BackgroundWellsDataMap>();
                            csvReader.Configuration.RegisterClassMap<ProtocolInformationMap>();

                            // The file must be created with the same culture.
                            csvReader.Configuration.CultureInfo = CultureInfo.CurrentCulture;

                            bool readHeader = false;
                            while (csvReader.Read())
                            {
                                if (readHeader == true)
                                {
                                    csvReader.ReadHeader();
                                    readHeader = false;
                                    continue;
                                }
                                if (string.IsNullOrEmpty(csvReader.GetField(0)))
                                {
                                    // A blank first field announces the header on the next line
                                    if (this.LineNotEmpty(csvReader))
                                    {
                                        readHeader = true;
                                    }
                                    continue;
                                }
                                switch (csvReader.Context.HeaderRecord[0])
                                {
                                    case "Project Name":
                                        AssayMetadata.Add(csvReader.GetRecord<AssayInformation>());
                                        break;
                                    case "Control Name":
                                        AssayControlData.Add(csvReader.GetRecord<ControlData>());
                                        break;
                                    case "Compound Name":
                                        AssayTitrateData.Add(csvReader.GetRecord<TitrateData>());
                                        break;
                                    case "Background Wells":
                                        this.BackgroundWellsData.Add(csvReader.GetRecord<BackgroundWellsData>());
                                        break;
                                    case "Titration Type(Pretreatment/Injection)":
                                        AssayTitrationInfo.Add(csvReader.GetRecord<TitrationInformation>());
                                        break;
                                    case "Command Name":
                                        ProtocolCommands.Add(csvReader.GetRecord<ProtocolData>());
                                        break;
                                    default:
                                        throw new InvalidOperationException("Unknown csv record type.");
                                }
                            }
                        }
                    }

                    // A titration file must define at least one control or one titrate.
                    if (hasTitrateHeader && (AssayControlData.Count == 0 && AssayTitrateData.Count == 0))
                    {
                        ErrorMessage = "No Controls or Titrates are defined in the file.";
                        throw new XfeInvalidCSVFile(dialog.FileName);
                    }

                    // Clears the group selection and the compound list, force-clears the titrate
                    // plate (IsImportBusy is true), and empties GroupDictionary so group names
                    // from earlier runs can be created again.
                    GroupEditor.SelectedGroup = null;
                    AllCompounds.Clear();
                    this.ExecuteCleanTitratePlate(null);
                    GroupDictionary.Clear();
                    // UploadTitration runs off the UI thread with the metadata and protocol
                    // uploads, and builds conditions, groups and well assignments there.
                    await Task.Run(() =>
                    {
                        // Tell the Import Assay and Group Data to populate the Group Selector and Plate Map.
                        this.UploadImportedMetadata();
                        this.UploadTitration();
                        this.UploadProtocol();
                    }).ContinueWith(task =>
                    {

                        this.IsImportBusy = false;
                        this.EventAggregator.GetEvent<CSVImportEvent>().Publish(false);
                        this.DisplayImportConfirmation = false;

                    });
                    // Runs after the continuation completes, so the group list and plate map
                    // reload from the imported assay.
                    EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(this.Assay.Guid, System.Guid.NewGuid().ToString()));
                    this.GroupEditor.PlateMap.LoadData();
                }
            }
            catch (Exception exception)
            {
                    // Any IOException, including a file that is locked, gets the file-in-use
                    // message.
                    if (exception is IOException)
                {
                    DialogService.ShowError("File Import Error", "The CSV file is already in use. Please close the file before importing.");
                    this.IsImportBusy = false;
                    return;
                }
                // ErrorMessage is empty when the exception came from somewhere other than the
                // header checks, so only the culture note is shown in that case.
                string ErrorMsgCulture = "The computer culture is " + System.Globalization.CultureInfo.CurrentCulture.NativeName + " - " + System.Globalization.CultureInfo.CurrentCulture.Name + ". The import file must be created with the same culture. " + ErrorMessage;
                DialogService.ShowError("Import File Error", ErrorMsgCulture);
                exception.HandleException();
                this.IsImportBusy = false;
                this.EventAggregator.GetEvent<CSVImportEvent>().Publish(false);
                this.DisplayImportConfirmation = false;
            }
        }

        /// <summary>
        /// Looks only at the second to fifth fields; callers have already checked the first.
        /// Returns true as soon as one of them holds text.
        /// </summary>
        private bool LineNotEmpty(CsvReader reader)
        {
            bool result = false;
            for (int i = 1; i < 5; ++i)
            {
                if (reader.GetField(i).Length > 0)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }


        /// <summary>
        /// Exact, case-sensitive match against the seven section titles.
        /// </summary>
        private bool IsValidHeader(string HeaderName)
        {
            if (HeaderName == "Assay Information" ||
                HeaderName == "Background Wells" || 
                HeaderName == "Titration Information" ||
                HeaderName == "Controls Information" ||
                HeaderName == "Titrates Information" ||
                HeaderName == "Assay Groups" ||
                HeaderName == "Protocol")
                return true;

            return false;
        }
        #endregion

        #region GenerateGroupsCommand

        public RelayCommand GenerateGroupsCommand { get; private set; }

        public virtual bool CanGenerateGroups(object arg)
        {
            var result = false;

            try
            {
                if (this.SecurityService != null &&
                    this.SecurityService.CanDo(Permission.LaunchWellGroupGeneratorWizard))
                    result = true;
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }

            return result;
        }

        /// <summary>
        /// Counts groups that are neither locked nor background and asks for confirmation only when
        /// at least one exists. The generation itself is requested through
        /// RequestGenerateGroupsEvent, keyed by the assay id.
        /// </summary>
        public virtual void ExecuteGenerateGroups(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteGenerateGroups;");

                int count = 0;
                foreach (WellGroup group in this.Assay.Groups)
                {
                    if (!group.IsLocked && !group.IsBackground)
                    {
                        count++;
                    }                        
                }

                if (count > 0)
                {
                    if (!this.DialogService.Question("Generate Groups", "Generating new groups will clear the current group/plate assignments.  Are you sure you wish to proceed?", "Yes", "No"))
                        return;
                }

                    this.EventAggregator.GetEvent<RequestGenerateGroupsEvent>().Publish(this.AssayId);
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }
        }

        #endregion

        #region DuplicationConditionCommand

        public RelayCommand DuplicationConditionCommand { get; private set; }

        public virtual bool CanDuplicationCondition(object arg)
        {
            var result = false;

            try
            {
                if (this.SecurityService != null &&
                    this.SecurityService.CanDo(Permission.DuplicateAssayGroupCondition) &&
                    this.SelectedStrategyItem is ConditionBaseViewModel)
                    result = true;
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }

            return result;
        }

        /// <summary>
        /// Adds a copy of the selected condition to its own strategy. Errors go through
        /// ShowException rather than HandleException.
        /// </summary>
        public virtual void ExecuteDuplicationCondition(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteDuplicationCondition;");
                var conditionBaseViewModel = this.SelectedStrategyItem as ConditionBaseViewModel;
                if (conditionBaseViewModel != null)
                {
                    conditionBaseViewModel.ParentStrategyViewModel.DuplicateCondition(conditionBaseViewModel.Condition);
                }
            }
            catch (Exception exception)
            {
                exception.ShowException();
            }
        }

        #endregion

        #region EditTitrateConditionsCommand

        public RelayCommand EditTitrateConditionsCommand { get; private set; }

        public virtual bool CanEditTitrateConditions(object arg)
        {
            return true;
        }

        /// <summary>
        /// Enters condition edit mode and blocks compound creation until
        /// ExecuteFinishEditTitrateConditions or a launch or cancel of the setup turns it back on.
        /// </summary>
        public virtual void ExecuteEditTitrateConditions(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteEditTitrateConditions;");
                IsConditionEditMode = true;
                IsConditionDisplayMode = false;
                IsCompoundCreationDisabled = true;
            }
            catch (Exception exception)
            {
                exception.ShowException();
            }
        }

        #endregion

        #region FinishEditTitrateConditionsCommand

        public RelayCommand FinishEditTitrateConditionsCommand { get; private set; }

        public virtual bool CanFinishEditTitrateConditions(object arg)
        {
            return true;
        }

        /// <summary>
        /// Leaves edit mode and allows compound creation again. ExecuteLaunchTitrationSetupCommand
        /// also calls it when the setup is opened while editing.
        /// </summary>
        public virtual void ExecuteFinishEditTitrateConditions(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteFinishEditTitrateConditions;");
                IsConditionEditMode = false;
                IsCompoundCreationDisabled = false;
                IsConditionDisplayMode = true;
            }
            catch (Exception exception)
            {
                exception.ShowException();
            }
        }

        #endregion

        #endregion

        #region Selection Properties

        /// <summary>
        /// Same-reference assignments return early. Otherwise it notifies, refreshes this view
        /// model's commands and then the new item's own commands.
        /// </summary>
        public IViewModel SelectedStrategyItem
        {
            get
            {
                return this._selectedStrategyItem;
            }
            set
            {
                if (this._selectedStrategyItem == value)
                    return;

                this._selectedStrategyItem = value;
                this.RaisePropertyChanged(() => this.SelectedStrategyItem);
                this.UpdateCommands();
                value.UpdateCommands();
            }
        }

        /// <summary>
        /// Compares with object.Equals rather than by reference, then refreshes commands.
        /// </summary>
        public StrategyBaseViewModel SelectedStrategy
        {
            get
            {
                return this._selectedStrategy;
            }
            set
            {
                if (object.Equals(this._selectedStrategy, value))
                    return;

                this._selectedStrategy = value;
                this.RaisePropertyChanged(() => this.SelectedStrategy);
                this.UpdateCommands();
            }
        }

        public IViewModel OtherInjectionsItem
        {
            get
            {
                return this._otherInjectionsItem;
            }
            set
            {
                if (this._otherInjectionsItem == value)
                    return;

                this._otherInjectionsItem = value;
                this.RaisePropertyChanged(() => this.OtherInjectionsItem);
            }
        }

        /// <summary>
        /// Writes through to Assay.AssayType, so setting this changes the assay itself.
        /// AssayTypeName is notified because it is derived from this value.
        /// </summary>
        public AssayType SelectedAssayType
        {
            get
            {
                return this._selectedAssayType;
            }
            set
            {
                this._selectedAssayType = value;
                this.Assay.AssayType = value;
                this.RaisePropertyChanged(() => this.SelectedAssayType);
                this.RaisePropertyChanged(() => this.AssayTypeName);
            }
        }

        public string AssayTypeName
        {
            get
            {
                return this._selectedAssayType.ToString();
            }
        }

        public IEnumerable<AssayType> AssayTypes
        {
            get
            {
                return Enum.GetValues(typeof(AssayType)).Cast<AssayType>();
            }
        }

        /// <summary>
        /// The getter reads the assay, not _selectedTitrateSource, so the assay's value is the one
        /// that counts. The setter writes through and shows the port picker only for Injection.
        /// </summary>
        public TitrateSource SelectedTitrateSource
        {
            get
            {
                return this.Assay.TitrateSource;
            }
            set
            {
                this._selectedTitrateSource = value;
                this.Assay.TitrateSource = value;
                this.RaisePropertyChanged(() => this.SelectedTitrateSource);
                if (value == TitrateSource.Injection)
                    this.PortVisibility = Visibility.Visible;
                else
                    this.PortVisibility = Visibility.Collapsed;
            }
        }

        public string TitrateSourceName
        {
            get
            {
                return this.Assay.TitrateSource.ToString();
            }
        }

        public IEnumerable<TitrateSource> TitrateSources
        {
            get
            {
                return Enum.GetValues(typeof(TitrateSource)).Cast<TitrateSource>();
            }
        }

        /// <summary>
        /// Maps the four ControlTypes strings to mutually exclusive control flags. An unknown
        /// string leaves the flags unchanged, but they are still re-notified.
        /// </summary>
        public string SelectedControlType
        {
            get
            {
                return this._selectedControlType;
            }
            set
            {
                this._selectedControlType = value;
                if (value == "Positive")
                {
                    IsControlPositive = true;
                    IsControlNegative = false;
                    IsControlVehicle = false;
                    IsControlRotenone = false;
                }
                else if (value == "Negative")
                {
                    IsControlPositive = false;
                    IsControlNegative = true;
                    IsControlVehicle = false;
                    IsControlRotenone = false;
                }
                else if (value == "Vehicle")
                {
                    IsControlPositive = false;
                    IsControlNegative = false;
                    IsControlVehicle = true;
                    IsControlRotenone = false;
                }
                else if (value == "Rot/AA")
                {
                    IsControlPositive = false;
                    IsControlNegative = false;
                    IsControlVehicle = false;
                    IsControlRotenone = true;
                }
                this.RaisePropertyChanged(() => this.IsControlPositive);
                this.RaisePropertyChanged(() => this.IsControlNegative);
                this.RaisePropertyChanged(() => this.IsControlVehicle);
                this.RaisePropertyChanged(() => this.IsControlRotenone);
            }
        }

        /// <summary>
        /// Filled from CompoundSelectedChangeEvent. DeleteCurrentCompound uses it as both the exact
        /// compound name and the substring that matches condition names.
        /// </summary>
        public string SelectedCompound { get; set; }

        public List<string> SelectedCompoundConditions { get; set; }

        #endregion

        #region Misc

        /// <summary>
        /// Import counterpart of the titrate wizard. A row is skipped without notice when its name
        /// is taken, its unit is invalid, or its dose count, dilution or concentration is empty or
        /// zero. Otherwise it builds molar doses, locked conditions and groups, records the
        /// compound on the assay, and places the doses on the wells given in the row's fill list.
        /// </summary>
        public void CreateWizardTitrate(TitrateData titrate, bool isInjection, string port = "")
        {
            bool uniqueName = this.CheckCompoundNameIsUnique(titrate.CompoundName);
            if (isInjection)
            {
                // The port is set before the row is validated, so a skipped row still changes
                // SelectedTitratePort.
                SelectedTitratePort = port;
            }

            if (uniqueName && titrate.ValidUnit())
            {
                bool decreasing = false;
                int intNumDoses = 0;
                if (titrate.NumDoses.Length > 0)
                {
                    intNumDoses = Convert.ToInt32(titrate.NumDoses);
                }

                double dilution = 0;
                if (titrate.DilutionFactor.Length > 0)
                {
                    dilution = Convert.ToDouble(titrate.DilutionFactor);
                }
                if((dilution == 0) || (intNumDoses == 0))
                    return;

                // Only the exact text "Serial" gives a divided series; anything else is linear.
                if (titrate.Dilution == "Serial")
                {
                    decreasing = true;
                }

                // Later read by the builders and GetName, so the row's unit also becomes the
                // wizard's current unit.
                ConcentrationUnit = titrate.Unit;
                double conversionFactor = FindConversionFactor(ConcentrationUnit, "M");
                WaitCursor.Show();

                double highestConcentration = 0;
                if (titrate.Concentration.Length > 0)
                {
                    highestConcentration = Convert.ToDouble(titrate.Concentration);
                }
                if(highestConcentration == 0)
                    return;

                testCompound = new TitrateCompound();
                testCompound.CompoundName = titrate.CompoundName;
                testCompound.HighestConcentration = highestConcentration * conversionFactor;
                // Unlike the wizard, both the compound and its dose objects keep molar values and
                // the unit "M".
                testCompound.ConcentrationUnit = "M";
                // Colours come from AssayHelper.GroupColors in order. The counter is shared with
                // CreateWizardControl and reset to 0 by UploadTitration, so controls take the
                // first colours and titrates the following ones.
                testCompound.CompoundColor = new byte[3] { AssayHelper.GroupColors[this._controlTitrateCounter][0],
                                                           AssayHelper.GroupColors[this._controlTitrateCounter][1],
                                                           AssayHelper.GroupColors[this._controlTitrateCounter][2] };
                this._controlTitrateCounter++;

                if (decreasing)
                {
                    double nextConcentration = testCompound.HighestConcentration.Value;
                    for (int i = 0; i < intNumDoses; i++)
                    {
                        if (i == 0)
                        {
                            testCompound.AllConcentrations.Add(nextConcentration);
                        }
                        else
                        {
                            nextConcentration = nextConcentration / dilution;
                            if(nextConcentration > 0)
                                testCompound.AllConcentrations.Add(nextConcentration);
                            else
                                testCompound.AllConcentrations.Add(0);
                        }
                    }
                }
                else
                {
                    double nextConcentration = testCompound.HighestConcentration.Value;
                    for (int i = 0; i < intNumDoses; i++)
                    {
                        nextConcentration = testCompound.HighestConcentration.Value - i * dilution * conversionFactor;
                        if (nextConcentration < 0)
                            nextConcentration = 0;
                        if (!testCompound.AllConcentrations.Contains(nextConcentration))
                            testCompound.AllConcentrations.Add(nextConcentration);
                    }
                }

                int doseCount = testCompound.AllConcentrations.Count;
                List<byte[]> colorSeries = CreateColorSeries(doseCount, testCompound.CompoundColor);
                for (int i = 0; i < doseCount; i++)
                {
                    double conc = (double)testCompound.AllConcentrations[i];
                    CompoundConcentration compoundConcentration = new CompoundConcentration(i + 1, testCompound.CompoundName, colorSeries[i], conc, testCompound.ConcentrationUnit);
                    testCompound.TitrateConcentrations.Add(compoundConcentration);
                }

                SolventName = titrate.Solvent;
                SolventPercentage = 0;
                if (titrate.SolventPercent.Length > 0)
                {
                    SolventPercentage = Convert.ToDouble(titrate.SolventPercent);
                }

                this.CompoundName = titrate.CompoundName;
                IsControlGroup = false;
                if (IsInjection)
                {
                    this.SelectedTitrateSource = TitrateSource.Injection;
                }
                else
                {
                    this.SelectedTitrateSource = TitrateSource.Pretreatment;
                }

                if (SelectedTitrateSource == TitrateSource.Injection)
                {
                    // Overwrite existing conditions
                    this.BuildTitrateInjection(testCompound, colorSeries);
                    this.Assay.TitrateSource = TitrateSource.Injection;
                }
                else if (SelectedTitrateSource == TitrateSource.Pretreatment)
                {
                    // Overwrite existing conditions
                    this.BuildTitratePretreatment(testCompound, colorSeries);
                    this.Assay.TitrateSource = TitrateSource.Pretreatment;
                }
                
                this.Assay.AssayType = AssayType.Titration;
                testCompound.TitrateType = SelectedTitrateSource;
                if (SelectedTitrateSource == TitrateSource.Injection)
                {
                    this.Assay.TitratePort = this.SelectedTitratePort;
                    testCompound.TitratePort = SelectedTitratePort;
                }

                if (this.Assay.TitrateCompounds == null)
                    this.Assay.TitrateCompounds = new ObservableCollection<TitrateCompound>();

                testCompound.AllGroupNames.Clear();
                foreach (CompoundConcentration conc in testCompound.TitrateConcentrations)
                {
                    testCompound.AllGroupNames.Add(conc.DisplayName);
                }

                this.Assay.TitrateCompounds.Add(testCompound);

                SelectedAssayType = AssayType.Titration;
                RaisePropertyChanged(() => SelectedAssayType);
                CompoundName = string.Empty;

                // Each fill entry gives a start well and a direction. A decreasing entry places
                // doses from the highest concentration down; otherwise from the lowest up.
                List<WellFillInfo> WellList = this.GetListOfWellFillInfo(titrate.Wells);
                foreach (WellFillInfo wellInfo in WellList)
                {
                    if (wellInfo.IsDecreasing)
                    {
                        for (int i = 0; i < testCompound.TitrateConcentrations.Count; i++)
                        {
                            string groupName = testCompound.TitrateConcentrations[i].DisplayName;
                            // The group is looked up by the dose's display name, which must equal
                            // the name a builder gave the group.
                            var group = Assay.Groups.Where(gr => gr.GroupName == groupName).First();
                            if (group != null)
                            {
                                foreach (var well in Assay.Plate.Wells)
                                {
                                    // The label comes from the linear index row × ColumnCount +
                                    // column; on a 12-column plate, row 1 column 2 is index 14.
                                    string wellName = AssayHelper.GetWellText(Assay, (well.RowIndex * Assay.Plate.ColumnCount) + well.ColumnIndex);
                                    if (wellName == wellInfo.Well)
                                    {
                                        well.ParentGroup = group;
                                        // The plate map view is updated alongside the model so the
                                        // map shows the assignment without reloading.
                                        GroupEditor.PlateMap.Wells.Where(wv => wv.WellText == wellName).First().Group = group;


                                        // Each dose is matched against wellInfo.Well, and Next
                                        // receives the matched row and column before the following
                                        // dose. The following dose therefore lands wherever Next
                                        // moves Well to.
                                        wellInfo.Next(well.RowIndex, well.ColumnIndex);
                                        break;
                                    }
                                }                                
                            }

                        }
                    }
                    else
                    {
                        // Walks the doses from the last (lowest) to the first, so an increasing
                        // fill starts at the lowest dose.
                        for (int i = testCompound.TitrateConcentrations.Count - 1; i >= 0; i--)
                        {
                            string groupName = testCompound.TitrateConcentrations[i].DisplayName;
                            var group = Assay.Groups.Where(gr => gr.GroupName == groupName).First();
                            if (group != null)
                            {
                                foreach (var well in Assay.Plate.Wells)
                                {
                                    string wellName = AssayHelper.GetWellText(Assay, (well.RowIndex * Assay.Plate.ColumnCount) + well.ColumnIndex);
                                    if (wellName == wellInfo.Well)
                                    {
                                        well.ParentGroup = group;
                                        GroupEditor.PlateMap.Wells.Where(wv => wv.WellText == wellName).First().Group = group;

                                        wellInfo.Next(well.RowIndex, well.ColumnIndex);
                                        break;
                                    }
                                }                                
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Import counterpart of the control wizard. A row whose name is taken, whose unit is
        /// invalid, or whose control type is not recognised is skipped. A row whose control kind
        /// already exists as a group is also skipped, with no replace prompt. An empty
        /// concentration becomes "0", and if the unit is also empty it becomes "M".
        /// </summary>
        public void CreateWizardControl(ControlData control, bool isInjection, string port = "")
        {
            bool uniqueName = this.CheckCompoundNameIsUnique(control.ControlName);
            bool controlTypeDefined = control.SetControlType();

            if (isInjection)
            {
                SelectedTitratePort = port;
            }

            // Setting the placeholder means PopulateAlternatePorts finds no injection condition of
            // that name and leaves all four alternate port slots null. CreateAndAddGroup finds no
            // injection condition by that name either.
            SelectedInjectionStrategy = "Injection Strategy Undefined";
            if(control.Concentration.Length == 0)
            {
                control.Concentration = "0";
                if(control.Unit.Length == 0)
                {
                    control.Unit = "M";
                }
            }

            if (uniqueName && control.ValidUnit() && controlTypeDefined)
            {
                // Read again by FindConversionFactor and by the builders, which write it into each
                // dose's condition.
                ConcentrationUnit = control.Unit;

                bool onFile = false;
                foreach (WellGroup group in Assay.Groups)
                {
                    if (control.IsPositiveControl)
                    {
                        if (group.IsPositiveControl == true)
                        {
                            onFile = true;
                            break;
                        }
                    }
                    if (control.IsVehicleControl)
                    {
                        if (group.IsVehicleControl == true)
                        {
                            onFile = true;
                            break;
                        }
                    }
                    if (control.IsNegativeControl)
                    {
                        if (group.IsNegativeControl == true)
                        {
                            onFile = true;
                            break;
                        }
                    }
                    if (control.IsRotenoneControl)
                    {
                        if (group.IsRotenoneControl == true)
                        {
                            onFile = true;
                            break;
                        }
                    }

                }
                if (onFile)
                {
                    return;
                }
                double doseValue = 0;
                if (control.Concentration.Length != 0)
                {
                    doseValue = Convert.ToDouble(control.Concentration);
                }

                CompoundNotDefinedError = string.Empty;
                WaitCursor.Show();

                testCompound = new TitrateCompound();
                testCompound.CompoundName = control.ControlName;
                // For non-molar units the factor is 1, so the value is kept and only relabelled
                // "M".
                testCompound.HighestConcentration = doseValue * FindConversionFactor(ConcentrationUnit, "M");
                testCompound.ConcentrationUnit = "M";
                testCompound.CompoundColor = new byte[3] { AssayHelper.GroupColors[this._controlTitrateCounter][0],
                                                           AssayHelper.GroupColors[this._controlTitrateCounter][1],
                                                           AssayHelper.GroupColors[this._controlTitrateCounter][2] };
                this._controlTitrateCounter++;

                testCompound.AllConcentrations.Add(testCompound.HighestConcentration);
                List<byte[]> colorSeries = CreateColorSeries(1, testCompound.CompoundColor);
                CompoundConcentration compoundConcentration = new CompoundConcentration(1, testCompound.CompoundName, testCompound.CompoundColor, (double)testCompound.HighestConcentration, testCompound.ConcentrationUnit);
                compoundConcentration.IsRotenoneControl = testCompound.IsRotenoneControl;
                compoundConcentration.IsNegativeControl = testCompound.IsNegativeControl;
                compoundConcentration.IsVehicleControl = testCompound.IsVehicleControl;
                compoundConcentration.IsPositiveControl = testCompound.IsPositiveControl;

                testCompound.TitrateConcentrations.Add(compoundConcentration);
                string groupName = compoundConcentration.DisplayName;


                SolventName = control.Solvent;
                if (control.SolventPercent.Length == 0)
                {
                    SolventPercentage = 0;
                }
                else
                {
                    SolventPercentage = Convert.ToDouble(control.SolventPercent);
                }

                this.CompoundName = control.ControlName;
                IsControlGroup = true;
                if (isInjection)
                {
                    // ControlGroupType travels into the GroupData, so CreateAndAddGroup sets the
                    // control flags from it while IsImportBusy is true.
                    this.BuildTitrateInjection(testCompound, colorSeries, control.ControlGroupType);
                    this.Assay.TitrateSource = TitrateSource.Injection;
                }                    
                else
                {
                    this.BuildTitratePretreatment(testCompound, colorSeries, control.ControlGroupType);
                    this.Assay.TitrateSource = TitrateSource.Pretreatment;
                }

                if (this.Assay.TitrateCompounds == null)
                    this.Assay.TitrateCompounds = new ObservableCollection<TitrateCompound>();

                testCompound.AllGroupNames.Clear();
                foreach (CompoundConcentration conc in testCompound.TitrateConcentrations)
                {
                    testCompound.AllGroupNames.Add(conc.DisplayName);
                }


                this.Assay.TitrateCompounds.Add(testCompound);

                // Get all groups created for this control
                IEnumerable<WellGroup> tpGroups = Assay.Groups.Where(gr => gr.GroupName == groupName);
                foreach (WellGroup group in tpGroups)
                {
                    // Parse wells string
                    List<string> WellList = this.GetListOfWells(control.Wells);

                    // Assign each listed well to the group
                    foreach (var well in Assay.Plate.Wells)
                    {
                        string wellName = AssayHelper.GetWellText(Assay, (well.RowIndex * Assay.Plate.ColumnCount) + well.ColumnIndex);
                        if(WellList.Contains(wellName))
                        {
                            well.ParentGroup = group;
                            GroupEditor.PlateMap.Wells.Where(wv => wv.WellText == wellName).First().Group = group;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// A row with no valid wells falls back to the four corner wells A01, A12, H01 and H12. The
        /// labels are turned into indexes and set on the assay as its background wells.
        /// </summary>
        public void ImportBackgroundWells(BackgroundWellsData backgroundWells)
        {
            List<string> WellList = this.GetListOfWells(backgroundWells.BackgroundWells);
            List<int> wellIndexes = new List<int>();
            if (WellList.Count == 0)
            {
                WellList.Add("A01");
                WellList.Add("A12");
                WellList.Add("H01");
                WellList.Add("H12");
            }
            foreach (string wellName in WellList)
            {
                wellIndexes.Add(AssayHelper.GetWellIndexFromWellName(Assay, wellName));
            }
            AssayHelper.SetBackgroundWells(Assay, wellIndexes);
        }

        /// <summary>
        /// Strips spaces, upper-cases, and splits on ';'. Two-character labels get a zero after the
        /// row letter, and duplicates and labels that fail ValidWell are dropped. For example, "
        /// a1; B12;A1" gives A01 and B12. A trailing ';' ends the loop without an empty entry.
        /// </summary>
        private List<string> GetListOfWells(string inputString)
        {
            List<string> WellList = new List<string>();
            string copyString = inputString.Replace(" ", "");
            copyString = copyString.ToUpper();
            bool loop = true;

            while(loop)
            {
                int separatorIndex = copyString.IndexOf(";");

                string well;
                if (separatorIndex >= 0)
                {
                    well = copyString.Substring(0, separatorIndex);
                    if (separatorIndex == 2)
                        well = well.Insert(1, "0");
                }
                else
                {
                    well = copyString;
                    if (well.Length == 2)
                        well = well.Insert(1, "0");
                }   
                if (!WellList.Contains(well) && this.ValidWell(well))
                    WellList.Add(well);
                if (separatorIndex + 1 == copyString.Length || separatorIndex < 0)
                    break;
                copyString = copyString.Substring(separatorIndex + 1, copyString.Length - (separatorIndex + 1));
            }
            return WellList;
        }

        /// <summary>
        /// Same splitting as GetListOfWells, mapping "A" to "D" to port locations. Unknown tokens
        /// are ignored and repeats are kept; for example, "a; c;x" gives A and C.
        /// </summary>
        private List<PortLocations> GetPortList(string Ports)
        {
            List<PortLocations> portList = new List<PortLocations>();
            string copyString = Ports.Replace(" ", "");
            copyString = copyString.ToUpper();
            bool loop = true;

            while (loop)
            {
                int separatorIndex = copyString.IndexOf(";");

                string port;
                if (separatorIndex >= 0)
                {
                    port = copyString.Substring(0, separatorIndex);
                }
                else
                {
                    port = copyString;
                }
                switch(port)
                {
                    case "A":
                        portList.Add(PortLocations.A);
                        break;
                    case "B":
                        portList.Add(PortLocations.B);
                        break;
                    case "C":
                        portList.Add(PortLocations.C);
                        break;
                    case "D":
                        portList.Add(PortLocations.D);
                        break;
                    default:
                        break;
                }

                if (separatorIndex + 1 == copyString.Length || separatorIndex < 0)
                    break;
                copyString = copyString.Substring(separatorIndex + 1, copyString.Length - (separatorIndex + 1));
            }
            return portList;
        }

        /// <summary>
        /// Each ';'-separated entry is a well label followed by a four-character direction starting
        /// at '('. The second character is H or V and the third is '&lt;' or '&gt;'. For example,
        /// "B3(H&gt;)" gives well B03, decreasing and horizontal, while "A01(V&lt;)" gives
        /// increasing and vertical. Entries without '(' after at least two characters are dropped.
        /// </summary>
        private List<WellFillInfo> GetListOfWellFillInfo(string inputString)
        {
            List<WellFillInfo> WellFillList = new List<WellFillInfo>();
            string copyString = inputString.Replace(" ", "");
            copyString = copyString.ToUpper();
            bool loop = true;

            while (loop)
            {
                int separatorIndex = copyString.IndexOf(";");

                string well;
                if (separatorIndex >= 0)
                {
                    well = copyString.Substring(0, separatorIndex);
                }
                else
                {
                    well = copyString;
                }
                int directionIndex = well.IndexOf("(");

                if (directionIndex >= 2)
                {
                    string wellLabel = well.Substring(0, directionIndex);
                    // A label of two characters, such as "B3", becomes "B03" before validation.
                    if (directionIndex == 2)
                        wellLabel = wellLabel.Insert(1, "0");

                    string fill = well.Substring(directionIndex, well.Length - directionIndex);

                    if (ValidWell(wellLabel) && this.ValidFillDirection(fill))
                    {
                        bool isDecreasing = true;
                        bool isVertical = false;
                        if (fill.Contains("<"))
                        {
                            isDecreasing = false;
                        }
                        if (fill.Contains("V"))
                        {
                            isVertical = true;
                        }
                        WellFillInfo wellInfo = new WellFillInfo();
                        wellInfo.Well = wellLabel;
                        wellInfo.IsDecreasing = isDecreasing;
                        wellInfo.IsVertical = isVertical;
                        WellFillList.Add(wellInfo);
                    }
                }
                if (separatorIndex + 1 == copyString.Length || separatorIndex < 0)
                    break;
                copyString = copyString.Substring(separatorIndex + 1, copyString.Length - (separatorIndex + 1));
            }
            return WellFillList;
        }

        /// <summary>
        /// A label passes when it has three characters, a row letter from A to H, and a two-digit
        /// column from 00 to 12.
        /// </summary>
        private Boolean ValidWell(string well)
        {
            Boolean valid = true;
            if (well.Length != 3)
            {
                valid = false;
            }
            if ((well[0] < 'A') || (well[0] > 'H'))
            {
                valid = false;
            }
            int column = Convert.ToInt32(well.Substring(1, 2));
            if ((column < 0) || (column > 12))
            {
                valid = false;
            }
            return valid;
        }

        /// <summary>
        /// Checks the length and the second and third characters. The first and fourth characters,
        /// normally the brackets, are not examined.
        /// </summary>
        private Boolean ValidFillDirection(string fillDirection)
        {
            Boolean valid = true;
            if (fillDirection.Length != 4)
            {
                valid = false;
            }
            if ((fillDirection[1] != 'H') && (fillDirection[1] != 'V'))
            {
                valid = false;
            }
            if ((fillDirection[2] != '<') && (fillDirection[2] != '>'))
            {
                valid = false;
            }
            return valid;
        }

        /// <summary>
        /// The first titration row decides the source for the whole file. Its type is compared
        /// after lower-casing and removing spaces, so " Injection " counts as injection and
        /// anything else as pretreatment. Controls are built before titrates, then background
        /// wells, and finally the count of wells with a group is published.
        /// </summary>
        private void UploadTitration()
        {
            if (AssayTitrationInfo.Count == 0)
                return;

            SelectedAssayType = AssayType.Titration;
            GroupEditor.PlateMap.ActiveGroup = null;

            TitrationInformation firstTitrationData = AssayTitrationInfo[0];

            bool isInjection = false;
            string port = "";

            string check = firstTitrationData.TitrationType.ToLower();
            check = check.Replace(" ", "");
            if (check == "injection")
                isInjection = true;
            port = firstTitrationData.Port;


            // Restarting at 0 makes each import take colours from the start of
            // AssayHelper.GroupColors.
            _controlTitrateCounter = 0;
            foreach (ControlData control in this.AssayControlData)
            {
                CreateWizardControl(control, isInjection, port);
            }

            foreach (TitrateData titrate in this.AssayTitrateData)
            {
                CreateWizardTitrate(titrate, isInjection, port);
            }

            foreach(BackgroundWellsData background in this.BackgroundWellsData)
            {
                this.ImportBackgroundWells(background);
            }
            CompoundName = "";

            // Counts wells that have a group. The published count reaches UpdateWellCounts, which
            // derives the wells still free.
            int usedWells = 0;
            foreach (Well well in this.Assay.Plate.Wells)
            {
                if (well.ParentGroup != null)
                {
                    usedWells += 1;
                }
            }
            EventAggregator.GetEvent<WellUsageChangedEvent>().Publish(usedWells);

        }

        private void UploadImportedTitrationInformation()
        {
            foreach (AssayInformation assayInfo in this.AssayMetadata)
            {

                AssayHelper.ClearAssay(Assay, true, true);
                AssayHelper.CleanupAssay(Assay);

                Assay.ProjectName = assayInfo.ProjectName;
                Assay.PrincipalInvestigator = assayInfo.PI;
                Assay.PlatedBy = assayInfo.PlatedBy;
                if (!string.IsNullOrEmpty(assayInfo.PlatedOn))
                {
                    Assay.PlatedOn = Convert.ToDateTime(assayInfo.PlatedOn);
                }
                Assay.Notes = assayInfo.Notes;
                Assay.ProjectNumber = assayInfo.ProjectNumber;
                Assay.AssayType = AssayType.Titration;
                
            }

        }

        /// <summary>
        /// Rebuilds the instruction list from the protocol rows. The first instruction is always a
        /// calibration using the instrument's equilibration defaults and named after the first row.
        /// Each row that is not a calibration becomes a measure, inject or custom step, and invalid
        /// rows are dropped without notice.
        /// </summary>
        private void UploadProtocol()
        {
            if (ProtocolCommands.Count == 0)
                return;

            Assay.Protocol.Instructions.Clear();

            // Set Equalibration to false if the first CSV protocol instruction is chosen to be calibration with equlibration to no.
            Boolean equalibrate = true;
            // Equilibration is turned off only when the first row is a calibration whose
            // Equilibrate field is "no", in any letter case.
            if ((ProtocolCommands[0].CommandType.ToLower() == "calibration") && (ProtocolCommands[0].Equilibrate.ToLower() == "no"))
            {
                equalibrate = false;
            }
            Assay.Protocol.Instructions.Add(new CalibrationInstruction()
            {
                Position = 1,
                EqualibrateAfterCalibrate = equalibrate,
                GetTargetsFromBarcode = true,
                LoadPlateAfterCalibration = true,
                LoopCount = this.assayInstrument.DefaultEquilibrateCycleCount,
                MixTime = this.assayInstrument.DefaultEquilibrateMixTime,
                WaitTime = this.assayInstrument.DefaultEquilibrateWaitTime,
                MeasureTime = System.TimeSpan.FromMinutes(0),
                IsLocked = false,
                IsEnabled = true,
                InstructionName = ProtocolCommands[0].CommandName
            });

            // Calibration rows are skipped in this loop, so only the first row's calibration
            // settings are used. A first row of another type is also processed here as a normal
            // step.
            foreach (ProtocolData command in this.ProtocolCommands)
            {
                if (command.CommandType.ToLower() == "calibration")
                    continue;

                int Cycles = 0;
                double mixSeconds = 0;
                TimeSpan mixTime = new TimeSpan();
                double waitSeconds = 0;
                TimeSpan waitTime = new TimeSpan();
                double measureSeconds = 0;
                TimeSpan measureTime = new TimeSpan();

                switch (command.CommandType.ToLower())
                {
                    case "measure":
                        if (command.CommandName.Length == 0)
                        {
                            command.CommandName = "Measure";
                        }
                        // A duplicate name, compared without regard to case, gets '*' appended
                        // until it is free.
                        if (IsCommandNameUsed(Assay, command.CommandName))
                        {
                            command.CommandName = FindUnusedName(Assay, command.CommandName);
                        }
                        if (command.NumCycles.Length == 0)
                        {
                            break;
                        }
                        // Empty or negative cycle counts drop the row; counts above 99 are capped
                        // at 99.
                        Cycles = Convert.ToInt32(command.NumCycles);
                        if (Cycles < 0)
                            break;
                        if (Cycles > 99)
                            Cycles = 99;
                        mixSeconds = 0;
                        if (command.MixDuration.Length > 0)
                        {
                            mixSeconds = Convert.ToDouble(command.MixDuration);
                        }
                        mixTime = TimeSpan.FromSeconds(mixSeconds);
                        // A measure row with a mix or measure duration under 120 seconds is not
                        // added. The wait duration has no minimum.
                        if (mixSeconds < 120)
                            break;

                        waitSeconds = 0;
                        if (command.WaitDuration.Length > 0)
                        {
                            waitSeconds = Convert.ToDouble(command.WaitDuration);
                        }
                        waitTime = TimeSpan.FromSeconds(waitSeconds);
                        measureSeconds = 0;
                        if (command.MeasureDuration.Length > 0)
                        {
                            measureSeconds = Convert.ToDouble(command.MeasureDuration);
                        }
                        measureTime = TimeSpan.FromSeconds(measureSeconds);
                        if (measureSeconds < 120)
                            break;

                        AssayHelper.AddMeasurementInstruction(Assay, command.CommandName, Cycles, mixTime, waitTime, measureTime, false, true);
                        break;
                    case "inject":
                        if (command.CommandName.Length == 0)
                        {
                            command.CommandName = "Inject";
                        }
                        if (IsCommandNameUsed(Assay, command.CommandName))
                        {
                            command.CommandName = FindUnusedName(Assay, command.CommandName);
                        }

                        // Assume there is no condition (injecting water)
                        bool condition = true;
                        if (command.NumCycles.Length == 0)
                        {
                            condition = false;
                        }
                        else
                        {
                            Cycles = Convert.ToInt32(command.NumCycles);
                        }

                        if (Cycles == 0)
                        {
                            condition = false;
                        }
                        if (Cycles < 0)
                            break;
                        if (Cycles > 99)
                            Cycles = 99;

                        // An inject row whose port list holds none of A to D is dropped.
                        List<PortLocations> PortList = this.GetPortList(command.Ports);
                        if (PortList.Count == 0)
                            break;

                        if (condition)
                        {
                            mixSeconds = 0;
                            if (command.MixDuration.Length > 0)
                            {
                                mixSeconds = Convert.ToDouble(command.MixDuration);
                            }
                            mixTime = TimeSpan.FromSeconds(mixSeconds);
                            if (mixSeconds < 120)
                                break;

                            waitSeconds = 0;
                            if (command.WaitDuration.Length > 0)

                            {
                                waitSeconds = Convert.ToDouble(command.WaitDuration);
                            }
                            waitTime = TimeSpan.FromSeconds(waitSeconds);
                            measureSeconds = 0;
                            if (command.MeasureDuration.Length > 0)
                            {
                                measureSeconds = Convert.ToDouble(command.MeasureDuration);
                            }
                            measureTime = TimeSpan.FromSeconds(measureSeconds);
                            if (measureSeconds < 120)
                                break;
                        }
                        AssayHelper.AddInjectionInstruction(Assay, command.CommandName, PortList, condition, Cycles, mixTime, waitTime, measureTime, false, true, true);
                        break;
                    case "custom":
                        if (command.CommandName.Length == 0)
                        {
                            command.CommandName = "Custom";
                        }
                        if (IsCommandNameUsed(Assay, command.CommandName))
                        {
                            command.CommandName = FindUnusedName(Assay, command.CommandName);
                        }
                        // A custom row opens a new custom cycle only when the last instruction is
                        // not already one, so consecutive custom rows share one cycle.
                        if ((Assay.Protocol.Instructions[Assay.Protocol.Instructions.Count - 1] is CustomCycleInstruction) == false)
                            AssayHelper.AddCustomCycleInstruction(Assay, command.CommandName, false, true);

                        // A row holding both durations adds only the mix command. A row with
                        // neither adds an empty cycle, or nothing if a cycle is already open.
                        if (command.MixDuration.Length > 0)
                        {
                            MixCommand mixCommand = new MixCommand();
                            mixCommand.Duration = System.TimeSpan.FromSeconds(Convert.ToDouble(command.MixDuration));
                            AssayHelper.InsertCommandInCustomCycleInstruction(Assay, Assay.Protocol.Instructions.Count, 0, mixCommand);
                        }

                        else if (command.WaitDuration.Length > 0)
                        {
                            WaitCommand waitCommand = new WaitCommand();
                            waitCommand.Duration = System.TimeSpan.FromSeconds(Convert.ToDouble(command.WaitDuration));
                            AssayHelper.InsertCommandInCustomCycleInstruction(Assay, Assay.Protocol.Instructions.Count, 0, waitCommand);
                        }
                        break;
                    default:
                        break;
                }
            }
            // Tells listeners the protocol changed, so protocol views reload it from the assay.
            EventAggregator.GetEvent<ProtocolChangeEvent>().Publish(Assay);
        }

        /// <summary>
        /// Compares names without regard to letter case against every instruction in the assay.
        /// </summary>
        private Boolean IsCommandNameUsed(XfeAssay assay, string name)
        {
            foreach (InstructionBase instruction in assay.Protocol.Instructions)
            {
                if (instruction.InstructionName.ToLower() == name.ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// "Measure" taken gives "Measure*"; if that is also taken, "Measure**", and so on.
        /// </summary>
        private string FindUnusedName(XfeAssay assay, string name)
        {
            string _newname = name = name + "*";
            while (IsCommandNameUsed(assay, _newname) == true)
            {
                _newname = _newname + "*";
            }
            return _newname;
        }

        private void UploadImportedControlData()
        {
            foreach (AssayInformation assayInfo in this.AssayMetadata)
            {
                
            }
        }
        /// <summary>
        /// Each row clears and cleans the assay before copying its fields, so with several rows
        /// only the last survives. PlatedOn is parsed in the current culture and is left unchanged
        /// when the field is empty.
        /// </summary>
        private void UploadImportedMetadata()
        {
            foreach (AssayInformation assayInfo in this.AssayMetadata)
            {

                AssayHelper.ClearAssay(Assay, true, true);
                AssayHelper.CleanupAssay(Assay);

                Assay.ProjectName = assayInfo.ProjectName;
                Assay.PrincipalInvestigator = assayInfo.PI;
                Assay.PlatedBy = assayInfo.PlatedBy;
                if(!string.IsNullOrEmpty(assayInfo.PlatedOn))
                {
                    Assay.PlatedOn = Convert.ToDateTime(assayInfo.PlatedOn);
                }
                Assay.Notes = assayInfo.Notes;
                Assay.ProjectNumber = assayInfo.ProjectNumber;
            }
        }
        
        /// <summary>
        /// Works through the plating rows in file order. Rows outside the plate are skipped, and
        /// rows in the "Background" group are collected as background wells. Each media, cell type,
        /// pretreatment, injection or group name is created the first time it appears, and every
        /// remaining row assigns its well to its group.
        /// </summary>
        private void UploadImportedGroupData()
        {
            // The setter writes Plating into the assay before any group is created.
            SelectedAssayType = AssayType.Plating;
            // Populate all of the GroupData to the Group Editor
            List<int> BackgroundWells = new List<int>();
            foreach (GroupData data in this.AssayGroupData)
            {
                // An index at or beyond the plate's well count means the label does not exist on
                // this plate, such as a well outside a smaller plate.
                if (AssayHelper.GetWellIndexFromWellName(Assay, data.Well) >= Assay.Plate.Wells.Count)
                {
                    continue;
                }
                if(IsImportBusy)
                {
                    if((string.IsNullOrEmpty(data.ControlGroupType)) && IsImportBusy)
                    {
                        IsControlGroup = false;
                    }
                }

                // Exact, case-sensitive group name. These wells are collected and set together
                // after the loop.
                if(data.GroupName == "Background")
                {
                    BackgroundWells.Add(AssayHelper.GetWellIndexFromWellName(Assay, data.Well));
                    continue;
                }

                // The Add*Condition calls store the new condition in the current* fields, and
                // CreateAndAddGroup below attaches those fields to the new group. That is why
                // conditions must be created before the group.
                if (!string.IsNullOrEmpty(data.MediaName) && !this.MediaDictionary.ContainsKey(data.MediaName))
                {
                    this.AddMediaCondition(data);
                    this.MediaDictionary.Add(data.MediaName, "undefined"); 
                }

                if (!string.IsNullOrEmpty(data.CellTypeName) && !this.CellDictionary.ContainsKey(data.CellTypeName))
                {
                    this.AddCellCondition(data);
                    this.CellDictionary.Add(data.CellTypeName, "undefined");
                }

                if (!string.IsNullOrEmpty(data.PreName) && !this.PreTreatDictionary.ContainsKey(data.PreName))
                {
                    this.AddPretreatCondition(data);
                    this.PreTreatDictionary.Add(data.PreName, "undefined");
                }

                if (!string.IsNullOrEmpty(data.InjName) && !this.InjectDictionary.ContainsKey(data.InjName))
                {
                    this.AddInjectCondition(data);
                    this.InjectDictionary.Add(data.InjName, "undefined");
                }

                if (!string.IsNullOrEmpty(data.GroupName) && !this.GroupDictionary.ContainsKey(data.GroupName))
                {
                    if ((string.IsNullOrEmpty(data.ControlGroupType)) && IsImportBusy)
                    {
                        IsControlGroup = false;
                    }
                    this.CreateAndAddGroup(data);
                    this.GroupDictionary.Add(data.GroupName, "undefined");
                }

                this.AssignGroupToWell(data.GroupName, data.Well);
            }
            // The background wells collected from all rows are applied in a single call.
            AssayHelper.SetBackgroundWells(Assay, BackgroundWells);

            if (this.AssayGroupData.Count > 0)
            {
                EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(this.Assay.Guid, System.Guid.NewGuid().ToString()));
            
            }
        }

        /// <summary>
        /// Finds the strategy named "Assay Media", taking the last match if there are several. The
        /// new condition becomes currentMedia for the next group, and currentMedia is null when the
        /// strategy is missing.
        /// </summary>
        private void AddMediaCondition(GroupData media)
        {
            RunningMediaStrategyViewModel mediaStrategy = null;
            foreach (StrategyBaseViewModel strategy in this.AssayStrategies)
            {
                if (strategy.Name == "Assay Media")
                    mediaStrategy = (RunningMediaStrategyViewModel)strategy;
            }
            if (mediaStrategy != null)
                this.currentMedia = mediaStrategy.AddCSVCondition(media);
            else
                this.currentMedia = null;
        }

        private void AddDefaultMediaCondition(string mediaName)
        {
            RunningMediaStrategyViewModel mediaStrategy = null;
            foreach (StrategyBaseViewModel strategy in this.AssayStrategies)
            {
                if (strategy.Name == "Assay Media")
                    mediaStrategy = (RunningMediaStrategyViewModel)strategy;
            }
            if (mediaStrategy != null)
                this.currentMedia = mediaStrategy.AddDefaultCondition(mediaName);
            else
                this.currentMedia = null;
        }

        /// <summary>
        /// Same lookup for "Cell Type"; the new condition becomes currentCells.
        /// </summary>
        private void AddCellCondition(GroupData cell)
        {
            BioMaterialStrategyViewModel cellStrategy = null;
            foreach (StrategyBaseViewModel strategy in this.AssayStrategies)
            {
                if (strategy.Name == "Cell Type")
                    cellStrategy = (BioMaterialStrategyViewModel)strategy;
            }
            if (cellStrategy != null)
                this.currentCells = cellStrategy.AddCSVCondition(cell);
            else
                this.currentCells = null;
        }

        private void AddDefaultCellTypeCondition(string cellName)
        {
            BioMaterialStrategyViewModel cellStrategy = null;
            foreach (StrategyBaseViewModel strategy in this.AssayStrategies)
            {
                if (strategy.Name == "Cell Type")
                    cellStrategy = (BioMaterialStrategyViewModel)strategy;
            }
            if (cellStrategy != null)
                this.currentCells = cellStrategy.AddDefaultCondition(cellName);
            else
                this.currentCells = null;
        }

        /// <summary>
        /// Same lookup for "Pretreatments". A row with no pretreatment name sets
        /// currentPretreatment to null.
        /// </summary>
        private void AddPretreatCondition(GroupData pre)
        {
            PreTreatmentStrategyViewModel pretreatmentStrategy = null;
            foreach (StrategyBaseViewModel strategy in this.AssayStrategies)
            {
                if (strategy.Name == "Pretreatments")
                    pretreatmentStrategy = (PreTreatmentStrategyViewModel)strategy;    
            }
            if (pretreatmentStrategy != null && !string.IsNullOrEmpty(pre.PreName)) 
                this.currentPretreatment = pretreatmentStrategy.AddCSVCondition(pre);
            else
                this.currentPretreatment = null;
        }

        private void AddDefaultPretreatmentCondition(string preName)
        {
            PreTreatmentStrategyViewModel pretreatmentStrategy = null;
            foreach (StrategyBaseViewModel strategy in this.AssayStrategies)
            {
                if (strategy.Name == "Pretreatments")
                    pretreatmentStrategy = (PreTreatmentStrategyViewModel)strategy;
            }
            if (pretreatmentStrategy != null)
                this.currentPretreatment = pretreatmentStrategy.AddDefaultCondition(preName);
            else
                this.currentPretreatment = null;
        }

        /// <summary>
        /// Same lookup for "Injection Strategies". A row with no injection name sets
        /// currentInjection to null.
        /// </summary>
        private void AddInjectCondition(GroupData inject)
        {
            InjectionStrategyViewModel injectionStrategy = null;
            foreach (StrategyBaseViewModel strategy in this.AssayStrategies)
            {
                if (strategy.Name == "Injection Strategies")
                    injectionStrategy = (InjectionStrategyViewModel)strategy;
            }
            if (injectionStrategy != null && !string.IsNullOrEmpty(inject.InjName))
                this.currentInjection = injectionStrategy.AddCSVCondition(inject);
            else
                this.currentInjection = null;
        }

        private void AddDefaultInjectionCondition(string injName)
        {
            InjectionStrategyViewModel injectionStrategy = null;
            foreach (StrategyBaseViewModel strategy in this.AssayStrategies)
            {
                if (strategy.Name == "Injection Strategies")
                    injectionStrategy = (InjectionStrategyViewModel)strategy;
            }
            if (injectionStrategy != null)
                this.currentInjection = injectionStrategy.AddDefaultCondition(injName);
            else
                this.currentInjection = null;
        }

        /// <summary>
        /// Creates one group through a fresh AssayGroupsViewModel over the same assay. During an
        /// import, the row's control type sets the control flags first. Then the current*
        /// conditions are resolved, with cell type and media taken from the selected names, and the
        /// group is created with currentColor.
        /// </summary>
        private void CreateAndAddGroup(GroupData groupData)
        {
            AssayGroupsViewModel groupVM = new AssayGroupsViewModel(Assay);

            // Control types are compared after lower-casing and removing spaces, so "Rot / AA"
            // matches "rot/aa". An unrecognised text makes the group a non-control, and an empty
            // field leaves the flags as they were.
            if (this.IsImportBusy)
            {
                string controlType = groupData.ControlGroupType;
                if (!(string.IsNullOrEmpty(controlType)))
                {
                    controlType = groupData.ControlGroupType.ToLower();
                    controlType = controlType.Replace(" ", "");
                    switch (controlType)
                    {
                        case "positive":
                            IsControlPositive = true;
                            IsControlNegative = false;
                            IsControlVehicle = false;
                            IsControlRotenone = false;
                            IsControlGroup = true;
                            break;
                        case "negative":
                            IsControlNegative = true;
                            IsControlPositive = false;
                            IsControlVehicle = false;
                            IsControlRotenone = false;
                            IsControlGroup = true;
                            break;
                        case "vehicle":
                            IsControlVehicle = true;
                            IsControlPositive = false;
                            IsControlNegative = false;
                            IsControlRotenone = false;
                            IsControlGroup = true;
                            break;
                        case "rot/aa":
                            IsControlRotenone = true;
                            IsControlPositive = false;
                            IsControlNegative = false;
                            IsControlVehicle = false;
                            IsControlGroup = true;
                            break;
                        default:
                            IsControlGroup = false;
                            IsControlPositive = false;
                            IsControlNegative = false;
                            IsControlVehicle = false;
                            IsControlRotenone = false;
                            break;
                    }
                }
            }

            // A control group is skipped when an equivalent control group already exists.
            // Otherwise the single active flag is copied onto the row, checked in the order
            // positive, vehicle, negative, rotenone.
            if (IsControlGroup)
            {
                if (groupVM.CheckForExistingControlGroup(groupData.GroupName, IsControlPositive, IsControlNegative, IsControlVehicle, IsControlRotenone) == true)
                {
                    return;       // This group already exists, so exit
                }

                if (IsControlPositive)
                {
                    groupData.IsPositiveControl = true;
                    groupData.IsNegativeControl = false;
                    groupData.IsVehicleControl = false;
                    groupData.IsRotenoneControl = false;
                }
                else if(IsControlVehicle)
                {
                    groupData.IsPositiveControl = false;
                    groupData.IsNegativeControl = false;
                    groupData.IsVehicleControl = true;
                    groupData.IsRotenoneControl = false;
                }
                else if(IsControlNegative)
                {
                    groupData.IsPositiveControl = false;
                    groupData.IsNegativeControl = true;
                    groupData.IsVehicleControl = false;
                    groupData.IsRotenoneControl = false;
                }
                else if(IsControlRotenone)
                {
                    groupData.IsPositiveControl = false;
                    groupData.IsNegativeControl = false;
                    groupData.IsVehicleControl = false;
                    groupData.IsRotenoneControl = true;
                }
            }

            // Load the conditions to be included in the new group
            foreach (ConditionBase baseCondition in Assay.AssayStrategies.BioMaterialStrategy.Conditions)
            {
                // The selected cell type and media names replace the conditions set by
                // Add*Condition when a condition of that name exists.
                if (baseCondition.ConditionName == SelectedCellType)
                {
                    this.currentCells = (BioMaterialCondition)baseCondition;
                }
            }

            foreach (ConditionBase baseCondition in Assay.AssayStrategies.RunningMediaStrategy.Conditions)
            {
                if (baseCondition.ConditionName == SelectedAssayMedia)
                {
                    this.currentMedia = (RunningMediaCondition)baseCondition;
                }
            }

            // For an injection titration, the pretreatment comes from the selected name, while the
            // injection keeps the condition the builder just created. For a pretreatment titration
            // it is the other way round. With source None, as in a plating import, both keep the
            // conditions just created.
            if (this.SelectedTitrateSource == TitrateSource.Injection)
            {
                foreach (ConditionBase baseCondition in Assay.AssayStrategies.PretreatmentStrategy.Conditions)
                {
                    if (baseCondition.ConditionName == SelectedPretreatmentStrategy)
                    {
                        this.currentPretreatment = (PretreatmentCondition)baseCondition;
                    }
                }
            }

            if (this.SelectedTitrateSource == TitrateSource.Pretreatment)
            {
                foreach (ConditionBase baseCondition in Assay.AssayStrategies.InjectionStrategy.Conditions)
                {
                    if (baseCondition.ConditionName == SelectedInjectionStrategy)
                    {
                        this.currentInjection = (InjectionCondition)baseCondition;
                    }
                }
            }

            groupVM.CreateImportedGroup(groupData.GroupName, this.currentMedia,
                                        this.currentCells, this.currentPretreatment, this.currentInjection,
                                        this.currentColor, groupData.IsPositiveControl,
                                        groupData.IsNegativeControl, groupData.IsVehicleControl,
                                        groupData.IsRotenoneControl, groupData.IsLocked);                      
        }

        /// <summary>
        /// Every group with a matching name is assigned to the well, so with duplicate names the
        /// last one wins. A label whose index lies beyond the plate is ignored.
        /// </summary>
        private void AssignGroupToWell(string groupName, string wellName)
        {
            int index = AssayHelper.ParseLabel(Assay, wellName);
            foreach (WellGroup group in Assay.Groups)
            {
                if ((group.GroupName == groupName) && (index < Assay.Plate.Wells.Count))
                {
                    Assay.Plate.Wells[index].ParentGroup = group;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns one upper-case "#RRGGBB" string per assay compound. The result is empty when the
        /// assay has no compound list.
        /// </summary>
        public List<string> GetCompoundColorsInUse()
        {
            List<string> colors = new List<string>();
            if (this.Assay.TitrateCompounds != null)
            {
                foreach (TitrateCompound compound in this.Assay.TitrateCompounds)
                {
                    colors.Add("#" + ColorHelper.ByteArrayToString(compound.CompoundColor).ToUpper());
                }
            }
            return colors;
        }
        /// <summary>
        /// Null or empty names count as not unique. Otherwise the name is compared exactly,
        /// including letter case, against the assay's compounds.
        /// </summary>
        public bool CheckCompoundNameIsUnique(string compoundName)
        {
            if (compoundName == null || compoundName == string.Empty)
                return false;
            if (this.Assay.TitrateCompounds == null)
                return true;
            foreach (TitrateCompound titrateCompound in this.Assay.TitrateCompounds)
            {
                if (titrateCompound.CompoundName == compoundName)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sets IsCompoundDefined and CompoundNotDefinedError and returns the flag. Control groups
        /// need a name that is unique and a colour other than white, with no concentration rule.
        /// Other compounds also need a maximum above zero, and a linear series must not reach zero
        /// within DoseCount doses.
        /// </summary>
        public bool CheckCompoundForCompletion()
        {
            string errors = string.Empty;
            bool UniqueName = this.CheckCompoundNameIsUnique(CompoundName);
            if (IsControlGroup)
            {
                // Controls may have a zero concentration, so the maximum is not tested for
                // success. It is still reported when the control fails for another reason.
                if (CompoundName != string.Empty && UniqueName &&
                    CompoundColor != System.Windows.Media.Colors.White)
                {
                    CompoundNotDefinedError = string.Empty;
                    IsCompoundDefined = true;
                    return IsCompoundDefined;
                }
                errors = "Error:" + Environment.NewLine;
                if (CompoundName == string.Empty)
                {
                    errors += "  * A compound name is required.";
                }
                else if (!UniqueName)
                {
                    errors += "  * A compound name must be unique.";
                    errors += "  " + CompoundName + " was already used.";
                }
                if (MaxConcentration <= 0)
                {
                    errors += "  * Maximum concentration must be greater than 0.";
                }
                // White is treated as "no colour chosen".
                if (CompoundColor == System.Windows.Media.Colors.White)
                {
                    errors += "  * A color must be selected for the compound.";
                }
                CompoundNotDefinedError = errors;
                IsCompoundDefined = false;
                return IsCompoundDefined;
            }
            if (CompoundName != string.Empty && UniqueName &&
                MaxConcentration > 0 && CompoundColor != System.Windows.Media.Colors.White)
            {
                CompoundNotDefinedError = string.Empty;
                IsCompoundDefined = true;
            }
            else
            {
                errors = "Error:" + Environment.NewLine;
                if (CompoundName == string.Empty)
                {
                    errors += "  * A compound name is required.";
                }
                else if (!UniqueName)
                {
                    errors += "  * A compound name must be unique.";
                    errors += " " + CompoundName + " was already used.";
                }
                if (MaxConcentration <= 0)
                {
                    errors += "  * Maximum concentration must be greater than 0.";
                }
                if (CompoundColor == System.Windows.Media.Colors.White)
                {
                    errors += "  * A color must be selected for the compound.";
                }
                CompoundNotDefinedError = errors;
                IsCompoundDefined = false;
            }

            // Check that a linear dilution series does not reach zero.
            if (IsSerialDilution == false && IsCompoundDefined)
            {
                bool emptyDoses = false;
                double startingConcentration = MaxConcentration;
                int doseNumber = 0;
                for (int i = 0; i < DoseCount; i++)
                {
                    if ((startingConcentration - (i * DilutionFactor)) <= 0)
                    {
                        emptyDoses = true;
                        break;
                    }
                    doseNumber += 1;
                }
                if (emptyDoses == true)
                {
                    IsCompoundDefined = false;
                    errors = "Error:" + Environment.NewLine;
                    errors += "  Unable to create ";
                    errors += DoseCount.ToString();
                    errors += " Doses. Only ";
                    errors += doseNumber.ToString();
                    errors += " Doses can be created. Reduce the Dilution factor or switch to a Serial Dilution.";
                    CompoundNotDefinedError = errors;
                }
            }

            return IsCompoundDefined;
        }


        /// <summary>
        /// The first entry is the compound colour array itself, not a copy. The others come from
        /// SimulateOpacityForRGBColor with the dose index and the total count. A null result is
        /// left out, which makes the series shorter.
        /// </summary>
        private List<byte[]> CreateColorSeries(int doseCount, byte[] maxColor)
        {
            List<byte[]> colorSeries = new List<byte[]>();
            for (int i = 0; i < doseCount; i++)
            {
                if (i == 0)
                {
                    colorSeries.Add(maxColor);
                    continue;
                }
                else
                {
                    byte[] newColor = null; byte[] originalColor = null;
                        originalColor = maxColor; 
                    newColor = ColorHelper.SimulateOpacityForRGBColor(i, originalColor, doseCount);
                    if (newColor != null)
                    {
                        colorSeries.Add(newColor);
                    }
                }
                
            }
            return colorSeries;
        }

        /// <summary>
        /// Rebuilds the four-slot array from the injection condition with the given name, first
        /// match only. When no condition matches, every slot stays null. Each port's slot is
        /// overwritten for every content in that port, so the last content wins. A missing
        /// concentration is written back into the port content as 0.
        /// </summary>
        private void PopulateAlternatePorts(string selectedInjStrategy)
        {
            OtherInjections = new Compound[4];
            InjectionCondition selectedInj = null;

            foreach (ConditionBase condition in this.Assay.AssayStrategies.InjectionStrategy.Conditions)
            {
                if (condition.ConditionName == selectedInjStrategy)
                {
                    selectedInj = (InjectionCondition)condition;
                    break;
                }
            }

            if (selectedInj != null)
            {
                for (int i = 0; i < 4; i++)
                {
                    foreach (PortContent portContent in selectedInj.Injections[i].PortContents)
                    {
                        OtherInjections[i] = new Compound();
                        OtherInjections[i].CompoundName = portContent.ReagentName;
                        if (!portContent.PortConcentration.HasValue)
                            portContent.PortConcentration = 0;
                        OtherInjections[i].WorkingConcentration = portContent.PortConcentration.Value;
                        OtherInjections[i].WorkingUnitMeasure = portContent.PortConcentrationUnit;
                        OtherInjections[i].Solvent = portContent.Solvent;
                        OtherInjections[i].SolventPercentage = portContent.SolventPercentage;
                    }
                }
            }
        }

        /// <summary>
        /// Builds "name value unit", with the value formatted in invariant style. Values under
        /// 0.0001 use scientific form: 1e-5 gives "1.00e-005", and stripping the exponent's leading
        /// zeros and sign gives "1.00e-5". 0.05 gives "0.050" and 0.5 gives "0.500". Zero becomes
        /// "0.00" because its exponent reduces to "0". Molar units always print "M".
        /// </summary>
        private string GetName(string compoundName, double concentration, string concentrationUnit)
        {
            string concentrationString = System.String.Format("{0:0.0000}", concentration);
            string decimalString = Convert.ToString(System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            // The current culture's decimal separator is replaced by '.', so the "0.000" test
            // below behaves the same in comma cultures.
            concentrationString = concentrationString.Replace(decimalString, ".");

            if (concentrationString.Substring(0, 5) == "0.000")
            {
                var result = concentration.ToString("e2", CultureInfo.InvariantCulture);
                var split = result.Split('e');
                var exponent = split[1];
                while ((exponent.StartsWith("0") || exponent.StartsWith("-") || exponent.StartsWith("+")) && (exponent.Length > 1))
                {
                    exponent = exponent.Substring(1);
                }

                if (exponent == "0")
                {
                    concentrationString = split[0];
                }
                else if (split[1].StartsWith("-"))
                {
                    concentrationString = split[0] + "e-" + exponent;
                }
                else if (split[1].StartsWith("+"))
                {
                    concentrationString = split[0] + "e+" + exponent;
                }
                else
                {
                    concentrationString = split[0] + "e" + exponent;
                }
           }
            else
            {
                concentrationString = concentration.ToString(concentration < 0.1 ? "0.000##" : "F3", CultureInfo.InvariantCulture);
            }


            if (CompoundConcentration.IsMolarUnit(concentrationUnit))
            {
                return compoundName + " " + concentrationString + " M";
            }
            else
            {
                return compoundName + " " + concentrationString + " " + concentrationUnit;
            }
        }

        /// <summary>
        /// Returns the factor that converts a value in concUnit into normalUnit. ("mM", "M") gives
        /// 0.001 and ("nM", "pM") gives 1000. Identical units, and any pair not listed, give 1.
        /// Micro is matched as U+00B5 followed by "M"; another mu character falls through to 1.
        /// </summary>
        private double FindConversionFactor(string concUnit, string normalUnit)
        {
            double convert = 1;
            if (concUnit == normalUnit)
                return convert;
            if (normalUnit == "pM")
            {
                if (concUnit == "nM")
                    convert = 1000;
                else if (concUnit == "\x00B5" + "M")
                    convert = 1000000;
                else if (concUnit == "mM")
                    convert = 1000000000;
            }
            else if (normalUnit == "nM")
            {
                if (concUnit == "pM")
                    convert = 0.001;
                else if (concUnit == "\x00B5" + "M")
                    convert = 1000;
                else if (concUnit == "mM")
                    convert = 1000000;
            }
            else if (normalUnit == "\x00B5" + "M")
            {
                if (concUnit == "pM")
                    convert = 0.000001;
                else if (concUnit == "nM")
                    convert = 0.001;
                else if (concUnit == "mM")
                    convert = 1000;
            }
            else if (normalUnit == "mM")
            {
                if (concUnit == "pM")
                    convert = 0.000000001;
                else if (concUnit == "nM")
                    convert = 0.000001;
                else if (concUnit == "\x00B5" + "M")
                    convert = 0.001;
            }
            else if (normalUnit == "M")
            {
                if (concUnit == "pM")
                    convert = 0.000000000001;
                else if (concUnit == "nM")
                    convert = 0.000000001;
                else if (concUnit == "\x00B5" + "M")
                    convert = 0.000001;
                else if (concUnit == "mM")
                    convert = 0.001;
            }
            return convert;
        }


        /// <summary>
        /// For each dose, builds a locked row with the titrated compound in the selected port and
        /// the other ports filled from OtherInjections. It creates the injection condition once per
        /// name, then a group with the same name. Dose strings are written with four decimals in
        /// the user's unit: 1e-5 M with unit µM gives "10.0000".
        /// </summary>
        private void BuildTitrateInjection(ITitrateCompound compound, List<byte[]> colorSeries, string controlGroupType = null)
        {
            // Must run before the loop, so every dose carries the other ports of the currently
            // selected injection condition.
            this.PopulateAlternatePorts(this.SelectedInjectionStrategy);

            for (int i = 0; i < compound.AllConcentrations.Count; i++)
            {
                GroupData data = new GroupData();
                data.ControlGroupType = controlGroupType;
                double conversionFactor = FindConversionFactor(ConcentrationUnit, "M");

                double concentration = (double)compound.AllConcentrations[i] / conversionFactor;
                String concentrationStr = concentration.ToString("F4");
                
                // A port outside A to D leaves InjName null, so that dose gets neither a condition
                // nor a group.
                switch (this.SelectedTitratePort)
                {
                    case "A":                        
                        data.A_Compound = CompoundName;
                        data.A_Concentration = concentrationStr;
                        data.A_Unit = ConcentrationUnit;
                        data.A_Solvent = SolventName;
                        data.A_SolventPercent = SolventPercentage.ToString();
                        data.InjName = GetName(CompoundName, (double)compound.AllConcentrations[i], ConcentrationUnit);
                        break;
                    case "B":                        
                        data.B_Compound = CompoundName;
                        data.B_Concentration = concentrationStr;
                        data.B_Unit = ConcentrationUnit;
                        data.B_Solvent = SolventName;
                        data.B_SolventPercent = SolventPercentage.ToString();
                        data.InjName = GetName(CompoundName, (double)compound.AllConcentrations[i], ConcentrationUnit);                        
                        break;
                    case "C":                        
                        data.C_Compound = CompoundName;
                        data.C_Concentration = concentrationStr;
                        data.C_Unit = ConcentrationUnit;
                        data.C_Solvent = SolventName;
                        data.C_SolventPercent = SolventPercentage.ToString();
                        data.InjName = GetName(CompoundName, (double)compound.AllConcentrations[i], ConcentrationUnit);                        
                        break;
                    case "D":                        
                        data.D_Compound = CompoundName;
                        data.D_Concentration = concentrationStr;
                        data.D_Unit = ConcentrationUnit;
                        data.D_Solvent = SolventName;
                        data.D_SolventPercent = SolventPercentage.ToString();
                        data.InjName = GetName(CompoundName, (double)compound.AllConcentrations[i], ConcentrationUnit);                        
                        break;
                }
                if (this.OtherInjections != null)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        if (this.OtherInjections[j] != null)
                        {
                            switch (j)
                            {
                                case 0:
                                    // Inside the switch, continue moves on to the next port, so
                                    // the titrated port is never overwritten by an alternate
                                    // compound.
                                    if (SelectedTitratePort == "A")
                                        continue;
                                    data.A_Compound = this.OtherInjections[j].CompoundName;
                                    data.A_Concentration = this.OtherInjections[j].WorkingConcentration.ToString();
                                    data.A_Unit = this.OtherInjections[j].WorkingUnitMeasure;
                                    data.A_Solvent = this.OtherInjections[j].Solvent;
                                    data.A_SolventPercent = this.OtherInjections[j].SolventPercentage.ToString();
                                    break;
                                case 1:
                                    if (SelectedTitratePort == "B")
                                        continue;
                                    data.B_Compound = this.OtherInjections[j].CompoundName;
                                    data.B_Concentration = this.OtherInjections[j].WorkingConcentration.ToString();
                                    data.B_Unit = this.OtherInjections[j].WorkingUnitMeasure;
                                    data.B_Solvent = this.OtherInjections[j].Solvent;
                                    data.B_SolventPercent = this.OtherInjections[j].SolventPercentage.ToString();
                                    break;
                                case 2:
                                    if (SelectedTitratePort == "C")
                                        continue;
                                    data.C_Compound = this.OtherInjections[j].CompoundName;
                                    data.C_Concentration = this.OtherInjections[j].WorkingConcentration.ToString();
                                    data.C_Unit = this.OtherInjections[j].WorkingUnitMeasure;
                                    data.C_Solvent = this.OtherInjections[j].Solvent;
                                    data.C_SolventPercent = this.OtherInjections[j].SolventPercentage.ToString();
                                    break;
                                case 3:
                                    if (SelectedTitratePort == "D")
                                        continue;
                                    data.D_Compound = this.OtherInjections[j].CompoundName;
                                    data.D_Concentration = this.OtherInjections[j].WorkingConcentration.ToString();
                                    data.D_Unit = this.OtherInjections[j].WorkingUnitMeasure;
                                    data.D_Solvent = this.OtherInjections[j].Solvent;
                                    data.D_SolventPercent = this.OtherInjections[j].SolventPercentage.ToString();
                                    break;
                            }
                        }
                    }
                }                
                data.IsLocked = true;

                if (!string.IsNullOrEmpty(data.InjName) && !this.InjectDictionary.ContainsKey(data.InjName))
                {
                    this.AddInjectCondition(data);
                    this.InjectDictionary.Add(data.InjName, "undefined");
                }
                // CreateAndAddGroup reads currentColor as the group colour, so it must be set
                // before the group is created.
                currentColor = colorSeries[i];
                data.GroupName = data.InjName;


                if (!string.IsNullOrEmpty(data.GroupName) && !this.GroupDictionary.ContainsKey(data.GroupName))
                {
                    if ((string.IsNullOrEmpty(data.ControlGroupType)) && IsImportBusy)
                    {
                        IsControlGroup = false;
                    }
                    data.IsLocked = true;
                    this.CreateAndAddGroup(data);
                    this.GroupDictionary.Add(data.GroupName, "undefined");
                }
                

            }
        }

        /// <summary>
        /// Pretreatment counterpart of BuildTitrateInjection. Each dose gets a pretreatment
        /// condition named by GetName and a locked group of the same name, coloured with that
        /// dose's shade.
        /// </summary>
        private void BuildTitratePretreatment(ITitrateCompound compound, List<byte[]> colorSeries, string controlGroupType = null)
        {
            for (int i = 0; i < compound.AllConcentrations.Count; i++)
            {
                double conversionFactor = FindConversionFactor(ConcentrationUnit, "M");
                double concentration = (double)compound.AllConcentrations[i] / conversionFactor;

                GroupData data = new GroupData();
                data.PreDescription = string.Empty;
                data.PreCompound = this.CompoundName;
                data.PreConcentration = concentration.ToString("F4");
                data.PreUnit = this.ConcentrationUnit;
                data.PreSolvent = this.SolventName;
                data.PreSolventPercent = this.SolventPercentage.ToString();
                data.PreName = GetName(CompoundName, (double)compound.AllConcentrations[i], ConcentrationUnit);
                data.ControlGroupType = controlGroupType;

                data.IsLocked = true;


                if (!string.IsNullOrEmpty(data.PreName) && !this.PreTreatDictionary.ContainsKey(data.PreName))
                {
                    this.AddPretreatCondition(data);
                    this.PreTreatDictionary.Add(data.PreName, "undefined");
                }
                currentColor = colorSeries[i];
                data.GroupName = data.PreName;

                if (!string.IsNullOrEmpty(data.GroupName) && !this.GroupDictionary.ContainsKey(data.GroupName))
                {
                    if ((string.IsNullOrEmpty(data.ControlGroupType)) && IsImportBusy)
                    {
                        IsControlGroup = false;
                    }
                    data.IsLocked = true;
                    this.CreateAndAddGroup(data);
                    this.GroupDictionary.Add(data.GroupName, "undefined");
                }
 
            }
        }

        /// <summary>
        /// Renames the condition and groups that belong to an edited dose. On the injection side,
        /// every condition with the old name is renamed to the new display name and its titrated
        /// port's first content is updated. On the pretreatment side, only the first match is
        /// renamed, using GetName with an empty unit, and its concentration is updated. Groups with
        /// the old name then take the new display name, and a group refresh is published.
        /// </summary>
        public void UpdateConcentration(string oldConcentrationName, double oldConcentrationValue, CompoundConcentration newConcentration)
        {
            bool replaced = false;
            if (this.SelectedTitrateSource == TitrateSource.Injection)
            {
                foreach (ConditionBase baseCondition in this.Assay.AssayStrategies.InjectionStrategy.Conditions)
                {
                    if (baseCondition is InjectionCondition)
                    {
                        if (baseCondition.ConditionName == oldConcentrationName)
                        {
                            InjectionCondition condition = (InjectionCondition)baseCondition;
                            // GetName is not used here because it is specific to injection wiring.
                            string newName = newConcentration.DisplayName;
                            condition.ConditionName = newName;
                            replaced = true;
                            foreach (PortInjection injection in condition.Injections)
                            {
                                if (injection.Port.PortLocation.ToString() == this.SelectedTitratePort)
                                {
                                    injection.PortContents[0].PortConcentration = newConcentration.Concentration;
                                }
                            }
                        }
                    }
                }
            }
            else if (this.SelectedTitrateSource == TitrateSource.Pretreatment)
            {
                foreach (ConditionBase baseCondition in this.Assay.AssayStrategies.PretreatmentStrategy.Conditions)
                {
                    if (baseCondition is PretreatmentCondition)
                    {
                        if (baseCondition.ConditionName == oldConcentrationName)
                        {
                            PretreatmentCondition condition = (PretreatmentCondition)baseCondition;
                            string newName = GetName(newConcentration.CompoundName, newConcentration.Concentration, "");
                            baseCondition.ConditionName = newName;
                            condition.Pretreatment.Concentration = newConcentration.Concentration;
                            replaced = true;
                            break;
                        }
                    }
                }
            }
            if (replaced)
            {
                foreach (WellGroup group in Assay.Groups)
                {
                    if (group.GroupName == oldConcentrationName)
                    {
                        group.GroupName = newConcentration.DisplayName;
                    }
                }
                this.EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(this.Assay.Guid, System.Guid.NewGuid().ToString()));

                this.RaisePropertyChanged(() => this.SelectedStrategyItem.Name);
            }
        }

        /// <summary>
        /// Acts on the AllCompounds entry whose name already equals newCompound's name. It rebuilds
        /// that compound's dose display names, then rewrites the source-side conditions and all
        /// groups whose names contain oldCompoundName. The match is by substring, so any name
        /// containing the old text is rewritten.
        /// </summary>
        public void UpdateCompound(string oldCompoundName, TitrateCompound newCompound)
        {
            foreach (TitrateCompound compound in AllCompounds)
            {
                if (compound.CompoundName == newCompound.CompoundName)
                {
                    if (compound.TitrateConcentrations != null && compound.TitrateConcentrations.Count > 0)
                    {
                        foreach (CompoundConcentration cc in compound.TitrateConcentrations)
                        {
                            cc.CompoundName = compound.CompoundName;
                            cc.BuildDisplayName();
                        }
                    }

                    this.RaisePropertyChanged(() => AllCompounds);

                    if (this.SelectedTitrateSource == TitrateSource.Injection)
                    {
                        foreach (ConditionBase baseCondition in this.Assay.AssayStrategies.InjectionStrategy.Conditions)
                        {
                            if (baseCondition is InjectionCondition)
                            {
                                if (baseCondition.ConditionName.Contains(oldCompoundName))
                                {
                                    InjectionCondition condition = (InjectionCondition)baseCondition;
                                    string newName = baseCondition.ConditionName.Replace(oldCompoundName, newCompound.CompoundName);
                                    baseCondition.ConditionName = newName;
                                    foreach (PortInjection injection in condition.Injections)
                                    {
                                        if (injection.Port.PortLocation.ToString() == this.SelectedTitratePort)
                                        {
                                            injection.PortContents[0].ReagentName = newCompound.CompoundName;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (this.SelectedTitrateSource == TitrateSource.Pretreatment)
                    {
                        foreach (ConditionBase baseCondition in this.Assay.AssayStrategies.PretreatmentStrategy.Conditions)
                        {
                            if (baseCondition is PretreatmentCondition)
                            {
                                if (baseCondition.ConditionName.Contains(oldCompoundName))
                                {
                                    PretreatmentCondition condition = (PretreatmentCondition)baseCondition;
                                    string newName = baseCondition.ConditionName.Replace(oldCompoundName, newCompound.CompoundName);
                                    baseCondition.ConditionName = newName;
                                    condition.Pretreatment.CompoundName = newCompound.CompoundName;
                                }
                            }
                        }
                    }
                    foreach (WellGroup group in Assay.Groups)
                    {
                        if (group.GroupName.Contains(oldCompoundName))
                        {
                            string newName = group.GroupName.Replace(oldCompoundName, newCompound.CompoundName);
                            group.GroupName = newName;
                        }
                    }
                    this.EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(this.Assay.Guid, System.Guid.NewGuid().ToString()));

                    this.RaisePropertyChanged(() => this.SelectedStrategyItem.Name);
                }
            }
            // Runs even when no compound matched, so the menus always reflect the latest condition
            // names.
            this.RefreshAllConditionDisplayLists();
        }

        #endregion

        #region EventHandlers

        /// <summary>
        /// Events for another assay are ignored when this view model has compounds; with an empty
        /// list the loop has nothing to update anyway. The first dose whose display name equals the
        /// group name takes the new colour, and a single-dose compound takes it as its own colour
        /// too.
        /// </summary>
        private void UpdateCompoundGroupColor(ColorChangeEventArgs args)
        {
            try
            {
                if (args.AssayID != this.AssayId && this.AllCompounds != null && this.AllCompounds.Count > 0)
                    return;
                Color newColor = Color.FromRgb(args.GroupColor[0], args.GroupColor[1], args.GroupColor[2]);
                bool stop = false;
                foreach (TitrateCompound compound in this.AllCompounds)
                {
                    if (stop)
                        break;
                    foreach (CompoundConcentration conc in compound.TitrateConcentrations)
                    {
                        if (conc.DisplayName == args.GroupName)
                        {
                            conc.ConcentrationColor = newColor;
                            if (compound.TitrateConcentrations.Count == 1)
                            {
                                compound.CompoundColor = args.GroupColor;
                            }
                            this.RaisePropertyChanged(() => AllCompounds);

                            stop = true;
                            break;
                        }
                    }
                }                
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }
        }

        /// <summary>
        /// Renames the first dose whose display name equals the old group name. A single-dose
        /// compound is renamed to the group's new name as well.
        /// </summary>
        private void UpdateCompoundGroupName(GroupNameChangeEventArgs args)
        {
            try
            {
                if (args.AssayID != this.AssayId && this.AllCompounds != null && this.AllCompounds.Count > 0)
                    return;
                bool stop = false;

                foreach (TitrateCompound compound in this.AllCompounds)
                {
                    if (stop)
                        break;

                    foreach (CompoundConcentration conc in compound.TitrateConcentrations)
                    {
                        if (conc.DisplayName == args.OldName)
                        {
                            conc.DisplayName = args.NewName;
                            if (compound.TitrateConcentrations.Count == 1)
                            {
                                compound.CompoundName = args.NewName;
                            }
                            this.RaisePropertyChanged(() => AllCompounds);
                            stop = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }
        }

        /// <summary>
        /// Finds the first dose of the named compound whose concentration and unit match the old
        /// values and sets the new concentration. When the event carries a port, the selected
        /// titrate port must match too. Concentrations are compared as two-decimal strings, so
        /// 1.234 and 1.2349 both read "1.23" and match.
        /// </summary>
        private void UpdateCompoundConcentration(GroupConcentrationChangeEventArgs args)
        {
            try
            {
                if (args.AssayID != this.AssayId && this.AllCompounds != null && this.AllCompounds.Count > 0)
                    return;
                bool stop = false;
                foreach (TitrateCompound compound in this.AllCompounds)
                {
                    if (stop)
                        break;
                    if (compound.CompoundName == args.Compound)
                    {

                        foreach (CompoundConcentration conc in compound.TitrateConcentrations)
                        {
                            string oldConc = string.Format("{0:F2}", args.OldConcentration);
                            string currentConc = string.Format("{0:F2}", conc.Concentration);
                            if (args.PortLocation != null)
                            {
                                if (conc.CompoundName == args.Compound && currentConc == oldConc && conc.ConcentrationUnit == args.ConcentrationUnit && this.SelectedTitratePort == args.PortLocation)
                                {
                                    stop = true;
                                }
                            }
                            else
                            {
                                if (conc.CompoundName == args.Compound && currentConc == oldConc && conc.ConcentrationUnit == args.ConcentrationUnit)
                                {
                                    stop = true;
                                }
                            }
                            if (stop)
                            {
                                conc.Concentration = args.NewConcentration;
                                this.RaisePropertyChanged(() => AllCompounds);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }
        }

        /// <summary>
        /// Selects the condition view model named like the strategy's last condition. The break
        /// leaves only the inner loop, so a condition with the same name in a later strategy wins.
        /// </summary>
        private void UpdateConditions(StrategyBase strat)
        {
            if (strat.Conditions.Count > 0)
            {
                string nameToFind = strat.Conditions[strat.Conditions.Count - 1].ConditionName;
                foreach (var basvm in this.AssayStrategies)
                {
                    foreach (var conditionBaseViewModel in basvm.Conditions)
                    {
                        if (string.Compare(conditionBaseViewModel.ConditionName, nameToFind) == 0)
                        {
                            this.SelectedStrategyItem = conditionBaseViewModel;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores the compound and its condition names for DeleteCurrentCompound.
        /// </summary>
        private void UpdateCompoundSelection(CompoundSelectedEventArgs args)
        {
            CompoundSelectedEventArgs compoundSelectedEventArgs = args as CompoundSelectedEventArgs;
            this.SelectedCompound = compoundSelectedEventArgs.CompoundName;
            this.SelectedCompoundConditions = compoundSelectedEventArgs.ConditionNames;
            this.RaisePropertyChanged(() => this.SelectedCompound);
            this.RaisePropertyChanged(() => this.SelectedCompoundConditions);
        }
        #endregion

        #region TitrateStuff


        /// <summary>
        /// Scratch compound, replaced by each create method. It holds the compound being built or
        /// the last one built.
        /// </summary>
        private TitrateCompound testCompound;

        #region Wizard Properties
        private string _compoundName = string.Empty;
        private Color _compoundColor = (Color)ColorConverter.ConvertFromString("#F55044");
        private string _concentrationUnit = string.Empty;
        /// <summary>
        /// Wizard defaults: 10 doses, dilution factor 2, serial series, horizontal non-increasing
        /// fill, and a positive control kind to match _selectedControlType.
        /// </summary>
        private int _doseCount = 10;
        private string _selectedTitratePort = string.Empty;
        private double _dilutionFactor = 2.0;
        private double _maxConcentration = 0;
        private string _solventName = null;
        private double _solventPercentage = 0;
        private bool _isCompoundDefined = false;
        private string _compoundNotDefinedError = string.Empty;
        private bool _isFillIncreasing = false;
        private bool _isFillHorizontal = true;
        private bool _isSerialDilution = true;
        private bool _isControlGroup = false;
        private bool _allowGroupCreation = true;
        private bool _isControlPositive = true;
        private bool _isControlNegative = false;
        private bool _isControlVehicle = false;
        private bool _isControlRotenone = false;
        private bool _isInjection = false;
        /// <summary>
        /// Colour handed to the next CreateAndAddGroup. The builders set it per dose; plating
        /// imports reuse whatever value it holds.
        /// </summary>
        private byte[] currentColor;
        private Visibility _portVisibility;
        private RadTreeViewItem _treeViewItem;
        private string _selectedControlType = "Positive";
        #endregion

        #region Screen Switching Properties
        private bool _isConditionDisplayMode = true;
        private bool _isConditionEditMode = false;
        private bool _isTitrationStartMode = false;
        private bool _isCompoundCreationDisabled = false;
        #endregion

        #region Editor Properties
        private AssayGroupsViewModel _groupEditor;
        private bool _analysisMode = false;
        #endregion

        #region Selection Fields
        private IViewModel _selectedStrategyItem;
        private StrategyBaseViewModel _selectedStrategy;
        private IViewModel _otherInjectionsItem;
        private AssayType _selectedAssayType;
        private TitrateSource _selectedTitrateSource;
        #endregion

        #region Conditions Display
        private bool _displayImportConfirmation = false;
        private bool _displayTitrationSetup = false;
        private bool _isImportBusy = false;
        private int _wellsInUse = 0;
        /// <summary>
        /// Placeholder until InitializeViewModel sets the plate's real well count.
        /// </summary>
        private int _wellsRemaining = 96;

        /// <summary>
        /// Start equal to the placeholder entries of the four condition menus.
        /// </summary>
        private string _selectedInjectionStrategy = "Injection Strategy Undefined";
        private string _selectedPretreatmentStrategy = "Pretreatment Undefined";
        private string _selectedAssayMedia = "Assay Media Undefined";
        private string _selectedCellType = "Cell Type Undefined";
        /// <summary>
        /// Index into AssayHelper.GroupColors. It is reset by UploadTitration and incremented per
        /// imported control or titrate, so it must stay below the length of GroupColors.
        /// </summary>
        private int _controlTitrateCounter = 0;
        private Visibility _busyMessageVisibility = Visibility.Collapsed;
        private bool _showConditionsEditor = true;

        /// <summary>
        /// Conditions handed to the next CreateAndAddGroup. The Add*Condition methods, and the name
        /// lookups inside CreateAndAddGroup, set them.
        /// </summary>
        private PretreatmentCondition currentPretreatment;
        private InjectionCondition currentInjection;
        private RunningMediaCondition currentMedia;
        private BioMaterialCondition currentCells;
        private bool _isBackgroundSelected = true;
        #endregion
        #endregion


        #region A900 Well Plate

        public IList<WellViewModel> Wells { get; set; }

        public int RowCount
        {
            get
            {
                return this.Assay.Plate.RowCount;
            }
        }

        public int ColumnCount
        {
            get
            {
                return this.Assay.Plate.ColumnCount;
            }
        }

        /// <summary>
        /// Publishes the current fill direction so the plate map fills wells in the same order as
        /// the wizard.
        /// </summary>
        public void UpdatePlateMapOrientations()
        {
            PlateOrientationEventArgs args = new PlateOrientationEventArgs();
            args.IsHorizontalFill = this.IsFillHorizontal;
            args.IsIncreasingFill = this.IsFillIncreasing;
            this.EventAggregator.GetEvent<PlateOrientationChangedEvent>().Publish(args);
        }

        /// <summary>
        /// Derives the free wells from the plate size; on a 96-well plate, 20 used wells leaves 76.
        /// </summary>
        private void UpdateWellCounts(int UsedWells)
        {
            int inUse = UsedWells;
            int remaining = this.Assay.Plate.Wells.Count - inUse;
            this.WellsInUse = inUse;
            this.WellsRemaining = remaining;
        }

        public RelayCommand CleanTitratePlateCommand { get; private set; }

        public virtual bool CanCleanTitratePlate(object arg)
        {
            return true;
        }

        /// <summary>
        /// Asks the plate to clear its titrate wells, forcing the clear only during an import. It
        /// then drops the tree selection and publishes that background is selected.
        /// </summary>
        public virtual void ExecuteCleanTitratePlate(object arg)
        {
            try
            {
                bool Force = false;
                if (this.IsImportBusy)
                {
                    Force = true;
                }
                TraceHelper.WriteInfo("ExecuteCleanTitratePlate;");
                TitrateWellPlateClearEventArgs args = new TitrateWellPlateClearEventArgs();
                args.AssayId = this.Assay.Guid.ToString();
                args.Force = Force;

                this.EventAggregator.GetEvent<TitrateWellPlateClearEvent>().Publish(args);
                this.TreeViewItem = null;
                this.IsBackgroundSelected = true;
                EventAggregator.GetEvent<TitrateBackgroundSelectedEvent>().Publish(true);
            }
            catch (Exception exception)
            {
                exception.HandleException();
            }
        }

        #endregion
    }
}
