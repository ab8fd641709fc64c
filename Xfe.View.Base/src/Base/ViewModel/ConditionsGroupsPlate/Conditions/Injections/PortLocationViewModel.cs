/*
 * Shows one injection port as a list of editable contents and handles adding, removing,
 * duplicating and saving them to the catalog. The wrapped PortInjection's PortContents list holds
 * the data. Each command edits that list and then notifies Injections, whose getter rebuilds one
 * detail view model per content on every read. HasInjections and NumInjections read the collection
 * as it was last rebuilt. A lock flag given at construction disables add, remove, duplicate and
 * save, and a locked selected content also blocks removing or duplicating it. Reagents and units
 * of measure load at construction.
 */
using System;
using System.Linq.Expressions;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls;
using System.Collections.ObjectModel;
using System.Text;
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces.Services;
using System.Windows;
using System.Linq;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Injections
{
    public class PortLocationViewModel : AssayBaseViewModel
    {
        /// <summary>
        /// Set only in the constructor and never changed afterwards, so the lock's effect on the
        /// commands stays the same for this view model's whole life.
        /// </summary>
        private bool _isLocked;
        public PortLocationViewModel(IXfeAssay xfeAssay, PortInjection portInjection, bool isLocked)
            : base(xfeAssay)
        {
            _isLocked = isLocked;
            _portInjection = portInjection;

            AddInjectionCommand = new RelayCommand(ExecuteAddContent, x => CanAddContent(x));
            RemoveInjectionCommand = new RelayCommand(ExecuteRemoveContent, x => CanRemoveContent(x));
            DuplicateInjectionCommand = new RelayCommand(ExecuteDuplicateContent, x => CanDuplicateContent(x));
            SavePortContentCommand = new RelayCommand(ExecuteSavePortContentCommand, x => CanSavePortContent(x));

            // The port's location, as text, becomes the display name.
            Name = _portInjection.Port.PortLocation.ToString();

            // Fills the collection once here, so HasInjections and NumInjections are correct
            // before Injections is first read.
            if (_injection == null)
            {
                _injection = new ObservableCollection<PortInjectionDetailViewModel>();
            }
            _injection.Clear();
            foreach (var detail in _portInjection.PortContents)
            {
                _injection.Add(new PortInjectionDetailViewModel(Assay, detail));
            }
            Icon = "Injection_Icon_Dark";

            LoadData();
        }

        private readonly PortInjection _portInjection;

        private ObservableCollection<PortInjectionDetailViewModel> _injection;
        /// <summary>
        /// Each read clears the collection and creates new detail view models from PortContents.
        /// The result therefore mirrors the model at the moment of reading, and earlier instances
        /// are replaced rather than updated.
        /// </summary>
        public ObservableCollection<PortInjectionDetailViewModel> Injections
        {
            get
            {
                if (_injection == null)
                {
                    _injection = new ObservableCollection<PortInjectionDetailViewModel>();
                }
                _injection.Clear();
                foreach (var detail in _portInjection.PortContents)
                {
                    _injection.Add(new PortInjectionDetailViewModel(Assay, detail));
                }
                return _injection;
            }
        }

        /// <summary>
        /// Each entry pairs a unit name with its description, parsed from a ';'- and '|'-separated
        /// setting. For example, "mM|millimolar;uM" gives (mM, millimolar) and (uM, empty).
        /// </summary>
        public List<Tuple<string, string>> UnitsOfMeasure { get; private set; }

        public ObservableCollection<Reagent> Reagents { get; private set; }

        public override void UpdateCommands()
        {
            // The base refresh runs first; then the four commands owned here re-evaluate
            // CanExecute.
            base.UpdateCommands();
            
            AddInjectionCommand.OnCanExecuteChanged();
            RemoveInjectionCommand.OnCanExecuteChanged();
            DuplicateInjectionCommand.OnCanExecuteChanged();
            SavePortContentCommand.OnCanExecuteChanged();
        }

        private void LoadData()
        {
            try
            {
                // Assigned before the catalog call and the parsing, so a handled exception never
                // leaves them null.
                Reagents = new ObservableCollection<Reagent>();
                this.CatalogDataService.Get<Reagent>(AddReagent);

                UnitsOfMeasure = new List<Tuple<string, string>>();
                var uoM = ConfigurationService.Get<string>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.UnitOfMeasures);
                string[] uomValues = uoM.Split(';');
                foreach (string uomValue in uomValues)
                {
                    string uomName = string.Empty;
                    string uomDescription = string.Empty;

                    string[] uomValueSplit = uomValue.Split('|');
                    // Split always yields at least one part, so a name is always set; an entry
                    // without '|' keeps an empty description.
                    if (uomValueSplit.Length > 0)
                    {
                        uomName = uomValueSplit[0];
                    }
                    if (uomValueSplit.Length > 1)
                    {
                        uomDescription = uomValueSplit[1];
                    }

                    UnitsOfMeasure.Add(new Tuple<string, string>(uomName, uomDescription));
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        private void AddReagent(Reagent data)
        {
            // When NeedInvoke is true, the call is re-queued through BeginInvoke and this call
            // returns, so Reagents is only modified where NeedInvoke is false.
            if (NeedInvoke)
            {
                BeginInvoke(new Action(() => AddReagent(data)));
                return;
            }

            Reagents.Add(data);
        }

        public bool HasInjections
        {
            // Reads the current collection without rebuilding it, so the result reflects the last
            // time Injections was read or the constructor ran.
            get { return _injection != null && _injection.Count >0 ; }
        }

        private bool _isCurrentPort;
        public bool IsCurrentPort
        {
            get { return _isCurrentPort; }
            set
            {
                // There is no equality check, so every assignment raises the notification, even
                // when the value is unchanged.
                _isCurrentPort = value;
                RaisePropertyChanged(() => IsCurrentPort);
            }
        }

        public int NumInjections
        {
            get 
            {
                if (_injection == null )
                {
                    return 0;
                }

                return _injection.Count;
            }
        }

        private PortInjectionDetailViewModel _selectedInjection;
        public PortInjectionDetailViewModel SelectedInjection
        {
            get { return _selectedInjection; }
            set
            {
                if (_selectedInjection == value)
                    return;

                _selectedInjection = value;
                RaisePropertyChanged(() => SelectedInjection);
                // Remove, duplicate and save depend on the selection, so their availability is
                // recomputed whenever the selection changes.
                UpdateCommands();
            }
        }

        #region Commands

        #region AddInjectionCommand

        public RelayCommand AddInjectionCommand { get; private set; }

        public virtual bool CanAddContent(object arg)
        {
            var result = false;
            try
            {
                // Adding needs only the permission and an unlocked port; it does not look at the
                // selection.
                if (SecurityService != null && SecurityService.CanDo(Permission.CONTENT_ADD) && _isLocked == false)
                    result = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }

        public virtual void ExecuteAddContent(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteAddContent;");

                // A null argument adds an empty content, and a Reagent argument pre-fills the
                // content from the catalog entry. An argument of any other type also ends up as an
                // empty content, because the cast yields null.
                if (arg == null)
                {
                    PortContent newContent = new PortContent();
                    newContent.PortLocation = _portInjection.Port.PortLocation;
                    _portInjection.PortContents.Add(newContent);
                }
                else
                {
                    PortContent newContent = new PortContent();
                    var reagentFromCatalog = arg as Reagent;
                    if (reagentFromCatalog != null)
                    {
                        // PortContentName is not copied from the reagent, so the new content
                        // starts without one.
                        newContent.PortConcentration = reagentFromCatalog.PortConcentration;
                        newContent.ReagentName = reagentFromCatalog.ReagentName;
                        newContent.Solvent = reagentFromCatalog.Solvent;
                        newContent.PortConcentrationUnit = reagentFromCatalog.PortConcentrationUnit;
                        newContent.SolventPercentage = reagentFromCatalog.SolventPercentage;
                    }
                    // Each new content gets this port's location, which ties it to the port it was
                    // added to.
                    newContent.PortLocation = _portInjection.Port.PortLocation;
                    _portInjection.PortContents.Add(newContent);
                }
                // Injections is announced first. If a listener reads it, the collection is rebuilt
                // before HasInjections and NumInjections are announced and read.
                RaisePropertyChanged(() => Injections);
                RaisePropertyChanged(() => HasInjections);
                RaisePropertyChanged(() => NumInjections);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        #region RemoveInjectionCommand
        public RelayCommand RemoveInjectionCommand { get; private set; }

        public virtual bool CanRemoveContent(object arg)
        {
            var result = false;
            try
            {
                // Removal also requires a selected content that is not itself locked.
                if (SecurityService != null && SecurityService.CanDo(Permission.CONTENT_REMOVE) && _isLocked == false && SelectedInjection != null && !SelectedInjection.IsLocked)
                    result = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }

        public virtual void ExecuteRemoveContent(object arg)
        {
            try
            {
                var inj = arg as PortInjectionDetailViewModel;

                // The notifications below are raised whether or not the user confirms.
                if(this.DialogService.Question("Are you sure", "Are you sure you want to remove this condition?", "Yes", "No"))
                {
                    TraceHelper.WriteInfo("ExecuteRemoveContent;");
                    // Matches by reference to the same PortContent object. Only the exact content
                    // behind the view model is removed; a separate object with equal fields is
                    // not.
                    if (_portInjection.PortContents.Any(injection => injection == inj.PortContent))
                    {
                        _portInjection.PortContents.Remove(inj.PortContent);
                    }
                }

                RaisePropertyChanged(() => Injections);
                RaisePropertyChanged(() => HasInjections);
                RaisePropertyChanged(() => NumInjections);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        #region DuplicateInjectionCommand
        public RelayCommand DuplicateInjectionCommand { get; private set; }

        public virtual bool CanDuplicateContent(object arg)
        {
            var result = false;
            try
            {
                // Uses the same gating as removal: the permission, an unlocked port and an
                // unlocked selected content.
                if (SecurityService != null && SecurityService.CanDo(Permission.CONTENT_DUPLICATE) && _isLocked == false && SelectedInjection != null && !SelectedInjection.IsLocked)
                    result = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }

        public virtual void ExecuteDuplicateContent(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteDuplicateContent;");
                // The copy is appended at the end of the list with this port's location. IsLocked
                // is not copied, so the duplicate keeps the PortContent default.
                PortContent newInj = new PortContent();
                newInj.PortLocation = _portInjection.Port.PortLocation;
                var sourceContent = arg as PortInjectionDetailViewModel;
                // The name is read through the detail view model and the other fields straight
                // from its PortContent; both reads come from the same object.
                newInj.PortContentName = sourceContent.PortContentName;
                newInj.PortConcentration = sourceContent.PortContent.PortConcentration;
                newInj.PortConcentrationUnit = sourceContent.PortContent.PortConcentrationUnit;
                newInj.ReagentName = sourceContent.PortContent.ReagentName;
                newInj.Solvent = sourceContent.PortContent.Solvent;
                newInj.SolventPercentage = sourceContent.PortContent.SolventPercentage;
                _portInjection.PortContents.Add(newInj);
                RaisePropertyChanged(() => Injections);
                RaisePropertyChanged(() => HasInjections);
                RaisePropertyChanged(() => NumInjections);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        #region SavePortContentCommand
        public RelayCommand SavePortContentCommand { get; private set; }

        public virtual bool CanSavePortContent(object arg)
        {
            var result = false;
            try
            {
                // Unlike the other commands, saving does not consult the security service; a
                // selection and an unlocked port are enough.
                if (SelectedInjection != null && _isLocked == false)
                    result = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return result;
        }

        public virtual void ExecuteSavePortContentCommand(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSavePortContentCommand;");

                // The catalog name joins reagent, concentration, unit and solvent with '-',
                // skipping a missing concentration and an empty unit or solvent. For example,
                // Glucose, 10, mM and water give "Glucose-10-mM-water". With no concentration and
                // no solvent, the result is "Glucose-mM".
                var namestring = new StringBuilder();
                namestring.Append(SelectedInjection.Reagent);

                if (SelectedInjection.Concentration.HasValue)
                {
                    namestring.Append("-");
                    // The double is formatted with the current culture, so the decimal separator
                    // in the name can differ between machines.
                    namestring.Append(SelectedInjection.Concentration.ToString());
                }

                if (!string.IsNullOrEmpty(SelectedInjection.ConcentrationUnit))
                {
                    namestring.Append("-");
                    namestring.Append(SelectedInjection.ConcentrationUnit);
                }

                if (!string.IsNullOrEmpty(SelectedInjection.Solvent))
                {
                    namestring.Append("-");
                    namestring.Append(SelectedInjection.Solvent);
                }

                var reagent = new Reagent { Name = namestring.ToString(), ReagentName = SelectedInjection.Reagent, PortConcentration = SelectedInjection.Concentration, PortConcentrationUnit = SelectedInjection.ConcentrationUnit, Solvent = SelectedInjection.Solvent, SolventPercentage = SelectedInjection.SolventPercentage };
                // Saved with false as the second argument, whereas the detail view model's
                // SaveCompound passes true.
                this.CatalogDataService.Save<Reagent>(reagent, false);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion

        #endregion Commands
    }
}
