/*
 * Edits one PortContent and moves its values to and from the compound catalog. Each edit property
 * writes straight into the wrapped PortContent and raises change notification only when the value
 * differs. A concentration change between two non-null values also publishes a
 * GroupConcentrationChangeEvent through the event aggregator before the new value is stored.
 * Construction loads the catalog's compounds and the configured units of measure. SetReagent and
 * LoadElement copy a compound's fields into the content, and SaveCompound writes the current
 * fields back to the catalog as a Compound.
 */
using System;
using System.Linq.Expressions;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using Microsoft.Practices.Prism.Events;
using System.Collections.ObjectModel;
using MIRONO.Client.Domain;
using MIRONO.Presentation.Controls;
using System.ComponentModel.Composition;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Library;
using CommonServiceLocator;
using System.Collections.Generic;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Injections
{
    public class PortInjectionDetailViewModel : AssayBaseViewModel
    {
        /// <summary>
        /// Backing field for CatalogDataService, filled either through the MEF import setter or
        /// lazily from the service locator on first read.
        /// </summary>
        private ICatalogDataService _catalogDataService;
        [Import]
        protected ICatalogDataService CatalogDataService
        {
            // When no import has set the field, the first read resolves the service from
            // ServiceLocator and caches it, so later reads return that same instance.
            get { return _catalogDataService ?? (_catalogDataService = ServiceLocator.Current.GetInstance<ICatalogDataService>()); }
            set { _catalogDataService = value; }
        }

        public ObservableCollection<Compound> Reagents { get; private set; }

        /// <summary>
        /// The wrapped model object. All editable properties below read and write it directly, so
        /// edits land in the assay's data without a separate commit step.
        /// </summary>
        private readonly PortContent _portContent;

        public PortContent PortContent
        {
            get { return _portContent; }
        }

        /// <summary>
        /// Holds only the unit names parsed in LoadData; the description half of each entry is
        /// dropped here.
        /// </summary>
        public List<string> UnitsOfMeasure { get; private set; }

        public string PortContentName
        {
            get { return _portContent.PortContentName; }
            set
            {
                if (_portContent.PortContentName == value)
                    return;

                _portContent.PortContentName = value;
                RaisePropertyChanged(() => PortContentName);
            }
        }

        public string Reagent
        {
            get { return _portContent.ReagentName; }
            set
            {
                if (_portContent.ReagentName == value)
                    return;

                _portContent.ReagentName = value;
                RaisePropertyChanged(() => Reagent);
            }
        }

        public double? Concentration
        {
            get { return _portContent.PortConcentration; }
            set
            {
                // This is a nullable comparison, so null to null counts as unchanged and returns
                // with no notification.
                if (_portContent.PortConcentration == value)
                    return;
                
                // The event is published only when both the old and the new value exist. Setting a
                // first value, or clearing one to null, updates the content silently. For example,
                // 5 to 10 publishes OldConcentration 5 and NewConcentration 10, while null to 10
                // publishes nothing.
                if (_portContent.PortConcentration != null && value != null)
                {
                    var oldValue = _portContent.PortConcentration.Value;

                    var eventArg = new GroupConcentrationChangeEventArgs();
                    eventArg.AssayID = Assay.Guid;
                    eventArg.Compound = Reagent;
                    eventArg.OldConcentration = oldValue;
                    eventArg.NewConcentration = value.Value;
                    eventArg.ConcentrationUnit = ConcentrationUnit;
                    eventArg.PortLocation = PortLocation;
                    // Published before the new value is stored below, so a handler reading this
                    // PortContent still sees the old concentration. Reagent, ConcentrationUnit and
                    // PortLocation in the event come from the content as it currently stands.
                    this.EventAggregator.GetEvent<GroupConcentrationChangeEvent>().Publish(eventArg);
                }

                _portContent.PortConcentration = value;
                RaisePropertyChanged(() => Concentration);
            }
        }

        public string PortLocation
        {
            // Read-only text form of the content's location.
            get { return _portContent.PortLocation.ToString(); }
        }

        public string ConcentrationUnit
        {
            get { return _portContent.PortConcentrationUnit; }
            set
            {
                if (_portContent.PortConcentrationUnit == value)
                    return;

                _portContent.PortConcentrationUnit = value;
                RaisePropertyChanged(() => ConcentrationUnit);
            }
        }

        public string Solvent
        {
            get { return _portContent.Solvent; }
            set
            {
                if (_portContent.Solvent == value)
                    return;

                _portContent.Solvent = value;
                RaisePropertyChanged(() => Solvent);
            }
        }

        public decimal? SolventPercentage
        {
            get { return _portContent.SolventPercentage; }
            set
            {
                if (_portContent.SolventPercentage == value)
                    return;

                _portContent.SolventPercentage = value;
                RaisePropertyChanged(() => SolventPercentage);
            }
        }

        public PortInjectionDetailViewModel(IXfeAssay xfeAssay, PortContent portContent)
            : base(xfeAssay)
        {
            _portContent = portContent;

            // The commands are created before LoadData, so they exist even when loading fails and
            // its exception is handled.
            SelectReagentCommand = new RelayCommand(ExecuteSelectReagent, x => CanSelectReagent(x)); ;
            BeginRemoveInjectionDetailCommand = new RelayCommand(ExecuteBeginRemoveInjectionDetail, x => CanBeginRemoveInjectionDetail(x)); ;

            LoadData();
            Icon = "Injection_Icon_Dark";
        }

        #region Commands

        #region SelectReagentCommand

        public RelayCommand SelectReagentCommand { get; private set; }

        /// <summary>
        /// Returns false when no security service is available or the permission check throws, so
        /// the command stays disabled instead of failing.
        /// </summary>
        public virtual bool CanSelectReagent(object arg)
        {
            var result = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CONTENT_SELECT_REAGENT))
                    result = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }

        public virtual void ExecuteSelectReagent(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSelectReagent;");
                // An argument that is not a Compound becomes null here. SetReagent then throws on
                // its first read of the compound, and SetReagent's own catch handles that
                // exception.
                var compound = arg as Compound;
                SetReagent(compound);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        #region BeginRemoveInjectionDetailCommand
        public RelayCommand BeginRemoveInjectionDetailCommand { get; private set; }

        public virtual bool CanBeginRemoveInjectionDetail(object arg)
        {
            var result = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CONTENT_REMOVE_REAGENT))
                    result = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }

        public virtual void ExecuteBeginRemoveInjectionDetail(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteBeginRemoveInjectionDetail;");
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        #endregion Commands

        private void LoadData()
        {
            try
            {
                // Both collections are assigned before anything that can throw, so after a failed
                // load they are empty rather than null.
                Reagents = new ObservableCollection<Compound>();
                // AddReagent is passed as the callback for the compounds the catalog returns.
                CatalogDataService.Get<Compound>(AddReagent);

                UnitsOfMeasure = new List<String>();
                var uoM = ConfigurationService.Get<string>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.UnitOfMeasures);
                // The setting is a ';'-separated list of "name|description" entries. For example,
                // "mM|millimolar;uM" yields the names mM and uM. An empty entry, such as one after
                // a trailing ';', adds an empty name.
                string[] uomValues = uoM.Split(';');
                foreach (string uomValue in uomValues)
                {
                    string uomName = string.Empty;
                    string uomDescription = string.Empty;

                    string[] uomValueSplit = uomValue.Split('|');
                    // Split always returns at least one element, so a name is always taken; the
                    // description part is optional.
                    if (uomValueSplit.Length > 0)
                    {
                        uomName = uomValueSplit[0];
                    }
                    if (uomValueSplit.Length > 1)
                    {
                        uomDescription = uomValueSplit[1];
                    }

                    UnitsOfMeasure.Add(uomName);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void AddReagent(Compound data)
        {
            // When NeedInvoke reports true, the same call is queued through BeginInvoke and this
            // call returns. Reagents is therefore only changed on the path where NeedInvoke is
            // false.
            if (NeedInvoke)
            {
                BeginInvoke(new Action(() => AddReagent(data)));
                return;
            }

            // Null compounds from the callback are skipped.
            if (data != null)
            {
                Reagents.Add(data);
            }
        }

        protected override string GetDataErrorInfo(string columnName)
        {
            int percentRange = 100;
            // The valid range is 0 to 100 inclusive: 150 or -1 gives the error, while 100 does
            // not. A null percentage compares false both ways, so it is not flagged.
            if ((columnName == "SolventPercentage") && ((SolventPercentage > percentRange) || (SolventPercentage < 0)))
                return "Percentage out of range";
            else
                return base.GetDataErrorInfo(columnName);
        }

        public override void UpdateCommands()
        {
            // Re-evaluates CanExecute for both commands, then lets the base class refresh its own
            // commands.
            SelectReagentCommand.OnCanExecuteChanged();
            BeginRemoveInjectionDetailCommand.OnCanExecuteChanged();
            base.UpdateCommands();
        }

        public bool IsLocked
        {
            get { return _portContent.IsLocked; }
            set
            {
                if (_portContent.IsLocked == value)
                    return;

                _portContent.IsLocked = value;
                RaisePropertyChanged(() => IsLocked);
            }
        }

        /// <summary>
        /// Concentration is set before Reagent, so a GroupConcentrationChangeEvent published here
        /// carries the compound that the old concentration belonged to.
        /// </summary>
        public void SetReagent          (Compound compound)
        {
            try
            {
                PortContentName = compound.Name;
                Concentration = compound.WorkingConcentration;
                Reagent = compound.CompoundName;
                ConcentrationUnit = compound.WorkingUnitMeasure;
                SolventPercentage = compound.SolventPercentage;
                Solvent = compound.Solvent;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public bool CheckIfExistInCatalog(string name)
        {
            // This probe object serves only for the existence check and as the key when loading
            // the catalog entry. Its modification fields record the current user and the current
            // time.
            var element = new Compound { Name = name, ModifiedBy = Environment.UserName, ModifiedOn = DateTime.Now, ModifiedOnOffset = DateTimeOffset.Now };
            var result = _catalogDataService.Exist<Compound>(element);

            string question = "Compound " + name + " exists in the Compound catalog. Do you want to use the content of the catalog?";
            // Returns true whenever the compound exists, whether the user accepts the catalog
            // content or declines it.
            if (result)
            {
                if (this.DialogService.Question("Compound Catalog", question, "Yes", "No"))
                {
                    // On Yes, LoadElement receives the catalog entry, copies it into this content
                    // and saves it back.
                    _catalogDataService.Get<Compound>(element, LoadElement);
                }
                return true; ;
            }
            else
            {
                // A name not yet in the catalog is added from the current content, with the event
                // flag set.
                SaveCompound(true);
                return false;
            }
            
        }

        protected void LoadElement(ILibraryElement contentElement)
        {
            // Any element other than a Compound is ignored.
            var compound = contentElement as Compound;
            if (compound != null)
            {
                PortContentName = compound.Name;
                Concentration = compound.WorkingConcentration;
                Reagent = compound.CompoundName;
                Solvent = compound.Solvent;
                SolventPercentage = compound.SolventPercentage;
                ConcentrationUnit = compound.WorkingUnitMeasure;
                // After copying, the loaded values are written back to the catalog with the event
                // flag set.
                SaveCompound(true);
            }
        }

        public void SaveToCatalog()
        {
            SaveCompound(true);
        }

        private void SaveCompound(bool SendEvent = false)
        {
            string resultName = "";
            // Only a null name falls back to the view model's Name; an empty PortContentName is
            // kept as it is.
            if (PortContentName == null)
            {
                resultName = Name;
            }
            else
            {
                resultName = PortContentName;
            }
            // A missing concentration is stored as 0; for example, Concentration null gives
            // WorkingConcentration 0.
            var reagent = new Compound { Name = resultName, CompoundName = Reagent, Solvent = Solvent, SolventPercentage = SolventPercentage, WorkingConcentration = (Concentration != null) ? Concentration.Value : 0, WorkingUnitMeasure = ConcentrationUnit };
            this.CatalogDataService.Save<Compound>(reagent, SendEvent);
        }
    }
}
