/*
 * Keeps an observable list of well-group view models in step with the assay's domain group list,
 * and lets the user add, duplicate, paste, remove, reorder, auto-name and flag groups as controls
 * through relay commands. Most edits write to Assay.Groups and to the wells' ParentGroup first,
 * then edit or rebuild the view-model list, then publish GroupsInfoChangeEvent tagged with this
 * instance's ObjectId. Other instances for the same assay rebuild on that message, while this one
 * ignores its own. Groups can also be generated as every combination of the strategies' condition
 * lists and named after the conditions that differ between groups. The selection is mirrored into
 * PlateMap.ActiveGroup, titration events decide which groups the plate map edits, and while a CSV
 * import is flagged busy the list rebuild is queued through ViewModelBase.BeginInvoke instead of
 * running inline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Presentation.Controls;
using Xfe.View.Base.Events;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Plate;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Titration;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Infrastructure;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Groups
{
    /// <summary>
    /// Owns two things it disposes in Dispose: the group view models in _groups and the
    /// PlateMapEditorViewModel that edits which wells belong to the active group.
    /// </summary>
    public class AssayGroupsViewModel : AssayBaseViewModel, IDisposable
    {
        #region Member Variables

        /// <summary>
        /// View-model mirror of Assay.Groups. PopulateGroupViewModelsFromAssayGroups rebuilds it as
        /// a whole, while the commands add or remove single entries. It is readonly and exposed
        /// through Groups, so bindings keep one collection instance for the object's lifetime.
        /// </summary>
        private readonly ObservableCollection<WellGroupBaseViewModel> _groups = new ObservableCollection<WellGroupBaseViewModel>();
        private bool _isUsedInTitrateSetup;
        private WellGroupBaseViewModel _selectedGroup;
        private bool _isImportBusy;
        /// <summary>
        /// Set to a new GUID string in the constructor and sent as the second tuple item of every
        /// GroupsInfoChangeEvent this instance publishes, so UpdateGroupsFromAssay(Tuple) can drop
        /// messages that came from this instance. It is also handed to each WellGroupViewModel.
        /// </summary>
        private string ObjectId = string.Empty;

        #endregion
        #region Properties


        /// <summary>
        /// Gates UpdateGroups and ClearAllGroups, which return without doing anything when it is
        /// false. AddNewGroup passes its negation as the last constructor argument of every
        /// WellGroupViewModel, so the value should be set before any group view model is built.
        /// </summary>
        public bool IsUsedInConditions { get; set; }

        public bool IsUsedInTitrateSetup
        {
            get
            {
                return _isUsedInTitrateSetup;
            }
            set
            {
                _isUsedInTitrateSetup = value;
                // Only a true value is pushed to the plate map; setting false leaves
                // PlateMap.IsUsedInTitrateSetup as it was.
                if (value)
                {
                    PlateMap.IsUsedInTitrateSetup = true;
                }
                RaisePropertyChanged(() => IsUsedInTitrateSetup);
            }
        }

        public ObservableCollection<WellGroupBaseViewModel> Groups
        {
            get { return _groups; }
        }



        /// <summary>
        /// Created in the constructor from the same assay. It receives ActiveGroup on every
        /// selection change here and from the titration event handlers.
        /// </summary>
        public PlateMapEditorViewModel PlateMap { get; private set; }
        public WellGroupBaseViewModel SelectedGroup
        {
            get
            {
                return _selectedGroup;
            }
            set
            {
                // Returning on an unchanged value keeps a binding that writes back the same group
                // from raising PropertyChanged again, resetting the plate map and re-querying
                // every command.
                if (_selectedGroup == value) return;
                _selectedGroup = value;
                RaisePropertyChanged(() => SelectedGroup);
                //Tell future PlateMapEditorVM that SelectedGroup has changedd and we need to reset
                PlateMap.ActiveGroup = _selectedGroup;
                // Most CanExecute predicates read SelectedGroup, so the buttons are refreshed
                // after every selection change.
                UpdateCommands();
            }
        }

        /// <summary>
        /// Written by UpdateCSVImport from CSVImportEvent. While it is true,
        /// PopulateGroupViewModelsFromAssayGroups queues its work, and the reselection steps that
        /// follow a rebuild are skipped.
        /// </summary>
        public bool IsImportBusy
        {
            get { return _isImportBusy; }
            set
            {
                _isImportBusy = value;
                RaisePropertyChanged(() => IsImportBusy);
            }
        }
        #endregion
        #region Constructor

        public AssayGroupsViewModel(IXfeAssay xfeAssay) : base(xfeAssay)
        {
            ObjectId = Guid.NewGuid().ToString();

            // The plate map and all commands must exist before anything sets SelectedGroup,
            // because the setter writes PlateMap.ActiveGroup and UpdateCommands calls
            // OnCanExecuteChanged on each command property.
            PlateMap = new PlateMapEditorViewModel(xfeAssay);
            AddGroupCommand = new RelayCommand(ExecuteAddGroup, CanAddGroup);
            RemoveAllGroupsCommand = new RelayCommand(ExecuteRemoveAllGroups, CanRemoveAllGroups);
            RemoveGroupCommand = new RelayCommand(ExecuteRemoveGroup, CanRemoveGroup);
            DuplicateGroupCommand = new RelayCommand(ExecuteDuplicateGroup, CanDuplicateGroup);
            SetToNegativeControlGroupCommand = new RelayCommand(ExecuteSetToNegativeControlGroup, CanSetToNegativeControlGroup);
            SetToPositiveControlGroupCommand = new RelayCommand(ExecuteSetToPositiveControlGroup, CanSetToPositiveControlGroup);
            SetToVehicleControlGroupCommand = new RelayCommand(ExecuteSetToVehicleControlGroup, CanSetToVehicleControlGroup);
            SetToRotenoneControlGroupCommand = new RelayCommand(ExecuteSetToRotenoneControlGroup, CanSetToRotenoneControlGroup);
            RemoveControlGroupCommand = new RelayCommand(ExecuteRemoveControlGroup, CanRemoveControlGroup);
            ApplyRunningMediaToAllGroupCommand = new RelayCommand(ExecuteApplyRunningMediaToAllGroup, CanApplyRunningMediaToAllGroup);
            ApplyInjectionToAllGroupCommand = new RelayCommand(ExecuteApplyInjectionToAllGroup, CanApplyInjectionToAllGroup);
            ApplyPretreatmentToAllGroupCommand = new RelayCommand(ExecuteApplyPretreatmentToAllGroup, CanApplyPretreatmentToAllGroup);
            ApplyBioMaterialToAllGroupCommand = new RelayCommand(ExecuteApplyBioMaterialToAllGroup, CanApplyBioMaterialToAllGroup);
            StartSelectGroupCommand = new RelayCommand(ExecuteStartSelectGroup, CanStartSelectGroup);
            MoveDownCommand = new RelayCommand(ExecuteMoveDown, CanMoveDown);
            CollapseExpandAllCommand = new RelayCommand(ExecuteCollapseExpandAll, CanCollapseExpandAll);
            MoveUpCommand = new RelayCommand(ExecuteMoveUp, CanMoveUp);
            AutoNameGroupCommand = new RelayCommand(ExecuteAutoNameGroup, CanAutoNameGroup);

            // Builds view models for the groups the assay already holds. No group is selected yet;
            // selection is chosen later by the UpdateGroupsFromAssay overloads or by the commands.
            PopulateGroupViewModelsFromAssayGroups();
        }
        #endregion

        /// <summary>
        /// UpdateGroups and ClearAllGroups filter by AssayId, UpdateGroupsFromAssay filters by
        /// assay and sender, and RemoveCompoundGroups filters by Assay.Guid. The titration
        /// selection handlers and the CSV import handler act on every message they receive.
        /// </summary>
        protected override void InitializeEvents()
        {
            base.InitializeEvents();
            EventAggregator.GetEvent<RequestGenerateGroupsEvent>().Subscribe(UpdateGroups);

            EventAggregator.GetEvent<GroupsInfoChangeEvent>().Subscribe(UpdateGroupsFromAssay);
            EventAggregator.GetEvent<CompoundConcentrationSelectedEvent>().Subscribe(OnTitrateSelected);
            EventAggregator.GetEvent<TitrateBackgroundSelectedEvent>().Subscribe(OnTitrateBackgroundSelected);
            EventAggregator.GetEvent<CompoundSelectedChangeEvent>().Subscribe(OnTitrationCompoundSelected);
            EventAggregator.GetEvent<RequestClearAllGroupsEvent>().Subscribe(ClearAllGroups);
            EventAggregator.GetEvent<RequestRemoveCompoundGroupEvent>().Subscribe(RemoveCompoundGroups);
            EventAggregator.GetEvent<CSVImportEvent>().Subscribe(UpdateCSVImport);

        }

        /// <summary>
        /// A missing, background or locked selection serializes null to the clipboard instead of
        /// the group, and ExecutePaste ignores a clipboard that deserializes to null.
        /// </summary>
        public override void ExecuteCopy(object arg)
        {
            try
            {
                var group = this.SelectedGroup;
                if (group != null && !group.IsBackground && !group.IsLocked)
                {
                    this.SerializeObjectToClipboard<WellGroup>(group.WellGroup);
                }
                else
                {
                    this.SerializeObjectToClipboard<WellGroup>(null);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        /// <summary>
        /// Serializes before removing, because ExecuteRemoveGroup detaches the group from the
        /// assay. ExecuteRemoveGroup asks for confirmation, so if the user answers No the group
        /// stays but the clipboard already holds it.
        /// </summary>
        public override void ExecuteCut(object arg)
        {
            try
            {
                var group = this.SelectedGroup;
                if (group != null && !group.IsBackground && !group.IsLocked)
                {
                    this.SerializeObjectToClipboard<WellGroup>(group.WellGroup);
                    this.ExecuteRemoveGroup(this.SelectedGroup);
                }
                else
                {
                    this.SerializeObjectToClipboard<WellGroup>(null);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        /// <summary>
        /// Passes arg through, so a non-null arg picks the group to duplicate instead of the
        /// selection.
        /// </summary>
        public override void ExecuteDuplicate(object arg)
        {
            try
            {
                this.ExecuteDuplicateGroup(arg);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        /// <summary>
        /// AddGroup gives the pasted group a fresh ordinal, colour and selection. Only the name and
        /// the four condition references are then copied from the clipboard object, and control
        /// flags and colour are not. Unlike add and duplicate, no GroupsInfoChangeEvent is
        /// published here.
        /// </summary>
        public override void ExecutePaste(object arg)
        {
            try
            {
                var group = this.DeserializedObjectFromClipboard<WellGroup>();
                if (group != null)
                {
                    MIRONO.Client.Domain.Assay.Groups.WellGroup newGroup = AddGroup();
                    if (newGroup is null)
                    {
                        DialogService.ShowMessage("Maximum number of groups exceeded.", "OK");
                        return;
                    }

                    // The pasted name is made unique against Assay.Groups: pasting "Ctrl" when
                    // "Ctrl" exists starts at count 0, finds a clash, and settles on "Ctrl 1".
                    SetGroupName(newGroup, group.GroupName, 0);
                    newGroup.BioMaterialCondition = group.BioMaterialCondition;
                    newGroup.InjectionCondition = group.InjectionCondition;
                    newGroup.RunningMediaCondition = group.RunningMediaCondition;
                    newGroup.PretreatmentCondition = group.PretreatmentCondition;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        /// <summary>
        /// Undo and redo only reach the base class when more than one group view model is listed;
        /// with zero or one they do nothing.
        /// </summary>
        public override void ExecuteUndo(object arg)
        {
            if (this.Groups.Count > 1)
                base.ExecuteUndo(arg);
        }
        public override void ExecuteRedo(object arg)
        {
            if (this.Groups.Count > 1)
                base.ExecuteRedo(arg);
        }
        #region IDisposable Membres

        /// <summary>
        /// The plate map is disposed before the groups, each group view model is disposed before
        /// the list is cleared, and the base class is disposed last. Any exception goes to
        /// ExceptionHelper, so later steps are skipped after a failure.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                PlateMap.Dispose();
                foreach (var g in _groups)
                {
                    g.Dispose();
                }
                this._groups.Clear();
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Replaces every view model with a new one built from Assay.Groups. Callers that want to
        /// keep the selection must capture its Id first, because the old view-model instances are
        /// no longer in the list afterwards.
        /// </summary>
        private void PopulateGroupViewModelsFromAssayGroups()
        {
            // During an import the dispose, the clear and one add per domain group are handed to
            // BeginInvoke instead of run here. The groups are taken sorted by Ordinal and
            // snapshotted with ToList, and each queued add captures its own group.
            if (IsImportBusy)
            {
                ViewModelBase.BeginInvoke(new Action(() =>
                {
                    foreach (var group in _groups)
                    {
                        group.Dispose();
                    }
                }));
                ViewModelBase.BeginInvoke(new Action(() =>
                {
                    _groups.Clear();
                }));
                foreach (var group in Assay.Groups.OrderBy(p => p.Ordinal).ToList())
                {

                    // This count check is evaluated when the queued add runs, after the queued Clear.
                    ViewModelBase.BeginInvoke(new Action(() =>
                    {
                        // The guard compares against Assay.Groups.Count read when the add runs, so
                        // the adds stop once the list holds as many view models as the assay has
                        // groups at that time.
                        if (_groups.Count < Assay.Groups.Count)
                        {
                            _groups.Add(AddNewGroup(Assay, group));
                        }
                    }));
                }
            }
            else
            {
                // Without an import the rebuild runs inline and follows the order of Assay.Groups
                // as stored, not sorted by Ordinal as in the busy path.
                foreach (var group in _groups)
                {
                    group.Dispose();
                }
                _groups.Clear();
                foreach (var group in Assay.Groups)
                {
                    {
                        // The list was just cleared, so for an unchanged Assay.Groups the guard
                        // holds for every group and exactly one view model is built per domain
                        // group.
                        if (_groups.Count < Assay.Groups.Count)
                        {
                            _groups.Add(AddNewGroup(Assay, group));
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Item1 is the assay Guid and Item2 the publishing instance's ObjectId. Messages for
        /// another assay, or sent by this instance, are ignored because this instance has already
        /// updated itself.
        /// </summary>
        private void UpdateGroupsFromAssay(Tuple<string, string> e)
        {
            try
            {
                if (e.Item1 != AssayId || e.Item2 == ObjectId)
                {
                    return;
                }
                // The parameterless overload already rebuilds and reselects. The steps after it
                // repeat that capture, rebuild and reselect sequence on the state that overload
                // leaves.
                UpdateGroupsFromAssay();
                string group = string.Empty;
                if (!(SelectedGroup is null))
                {
                    group = SelectedGroup.Id.ToString();
                }
                PopulateGroupViewModelsFromAssayGroups();
                // The old SelectedGroup instance is gone from Groups after the rebuild, so the
                // group is looked up again by Id. First throws when no rebuilt group has that Id,
                // and the catch passes that to ExceptionHelper.
                if (!string.IsNullOrEmpty(group) && Groups.Count > 0 && !(SelectedGroup is null) && !IsImportBusy)
                {
                    this.SelectedGroup = Groups.First(i => i.Id.ToString() == group);
                }
                // Falls back to the first listed group when nothing matched or nothing was
                // selected.
                if (SelectedGroup is null && Groups.Count > 0)
                {
                    SelectedGroup = Groups[0];
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

        }
        /// <summary>
        /// When NeedInvoke is set, the method re-enters itself through
        /// Application.Current.Dispatcher.Invoke, which blocks until the dispatcher runs it, and
        /// then returns so the body below runs only in that re-entered call.
        /// </summary>
        public void UpdateGroupsFromAssay()
        {
            if (ViewModelBase.NeedInvoke)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    UpdateGroupsFromAssay();
                });

                return;
            }
            string group = string.Empty;
            if (!(SelectedGroup is null))
            {
                group = SelectedGroup.Id.ToString();
            }
            PopulateGroupViewModelsFromAssayGroups();
            if (!string.IsNullOrEmpty(group) && Groups.Count > 0 && !(SelectedGroup is null) && !IsImportBusy)
            {
                // FirstOrDefault yields null when the previously selected Id is gone, and the step
                // below then picks Groups[0].
                this.SelectedGroup = Groups.FirstOrDefault(i => i.Id.ToString() == group);
            }
            if (SelectedGroup is null && Groups.Count > 0)
            {
                SelectedGroup = Groups[0];
            }
        }
        /// <summary>
        /// Regenerates the editable groups from the condition strategies for the matching assay
        /// when IsUsedInConditions is set. Wells are detached, groups are rebuilt as condition
        /// combinations, named from their conditions, renumbered, and the change is broadcast to
        /// other instances.
        /// </summary>
        private void UpdateGroups(string targetAssayId)
        {
            try
            {
                if (targetAssayId != AssayId || !IsUsedInConditions) return;

                // Wells that are background or locked keep their group, because
                // GenerateGroupsFromConditions keeps background and locked groups.
                foreach (var well in Assay.Plate.Wells.Where(well => !well.IsBackground && !well.IsLocked))
                {
                    well.ParentGroup = null;
                }

                GenerateGroupsFromConditions();
                // Naming runs after generation, so names reflect which conditions differ among the
                // new combinations.
                AutoNameGroup();

                // Compacts ordinals to 1..n by ColumnPosition and rebuilds _groups in that order
                // before the change is published.
                Reorder();
                EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, ObjectId));
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Nothing happens when the assay has no groups at all. The assay-id and IsUsedInConditions
        /// checks sit inside that count check.
        /// </summary>
        private void ClearAllGroups(string targetAssayId)
        {
            try
            {
                if (Assay.Groups.Count > 0)
                {
                    if (targetAssayId != AssayId || !IsUsedInConditions) return;
                    foreach (var well in Assay.Plate.Wells.Where(well => !well.IsBackground && !well.IsLocked))
                    {
                        well.ParentGroup = null;
                    }
                    // The plate map is cleared after the wells are detached and before the
                    // editable groups are removed from both lists.
                    PlateMap.ExecuteClearAll(PlateMap);
                    // Iterates from the end so RemoveAt does not shift entries the loop has not
                    // visited yet; background and locked view models stay.
                    for (int i = _groups.Count - 1; i >= 0; i--)
                    {
                        if (!_groups[i].IsBackground && !_groups[i].IsLocked)
                        {
                            _groups.RemoveAt(i);
                        }
                    }

                    //removes all groups from Assay.Groups having IsLocked & IsBackground are both false 
                    Assay.Groups.RemoveAll(g => g.IsBackground == false && g.IsLocked == false);


                    // Empties all four condition lists outright, including any condition whose
                    // IsLocked is true, which GenerateGroupsFromConditions would otherwise skip
                    // for injections.
                    Assay.AssayStrategies.InjectionStrategy.Conditions.Clear();
                    Assay.AssayStrategies.PretreatmentStrategy.Conditions.Clear();
                    Assay.AssayStrategies.RunningMediaStrategy.Conditions.Clear();
                    Assay.AssayStrategies.BioMaterialStrategy.Conditions.Clear();
                    EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, ObjectId));
                    // The selection is cleared after publishing; the setter then sets
                    // PlateMap.ActiveGroup to null and re-queries the commands.
                    SelectedGroup = null;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

        }

        /// <summary>
        /// Removes editable groups from Assay.Groups and from _groups, keeping background and
        /// locked ones, then adds one new group per combination of conditions across the non-empty
        /// strategies.
        /// </summary>
        private void GenerateGroupsFromConditions()
        {
            Assay.Groups.RemoveAll(g => g.IsBackground == false && g.IsLocked == false);

            for (int i = Assay.Groups.Count - 1; i >= 0; i--)
            {
                if (!Assay.Groups[i].IsLocked && !Assay.Groups[i].IsBackground)
                {
                    Assay.Groups.RemoveAt(i);
                }
            }

            // Same reverse-order removal on the view-model list, so both lists keep the same
            // background and locked groups.
            for (int i = _groups.Count - 1; i >= 0; i--)
            {
                if (!_groups[i].IsLocked && !_groups[i].IsBackground)
                {
                    _groups.RemoveAt(i);
                }

            }

            AssayStrategies aStrategies = Assay.AssayStrategies;
            // Each strategy with conditions adds one list; strategies without conditions add none,
            // because an empty list would make the product empty. Injection contributes only
            // conditions with IsLocked false.
            List<List<ConditionBase>> sequences = new List<List<ConditionBase>>();
            if (aStrategies.BioMaterialStrategy.Conditions.Count > 0)
            {
                sequences.Add(aStrategies.BioMaterialStrategy.Conditions.ToList());
            }
            if (aStrategies.InjectionStrategy.Conditions.Where(c => c.IsLocked == false).Any())
            {
                sequences.Add(aStrategies.InjectionStrategy.Conditions.Where(c => c.IsLocked == false).ToList());
            }
            if (aStrategies.RunningMediaStrategy.Conditions.Count > 0)
            {
                sequences.Add(aStrategies.RunningMediaStrategy.Conditions.ToList());
            }
            if (aStrategies.PretreatmentStrategy.Conditions.Count > 0)
            {
                sequences.Add(aStrategies.PretreatmentStrategy.Conditions.ToList());
            }

            // For biomaterial [A,B], injection [X], no running media and pretreatment [P,Q], the
            // lists [[A,B],[X],[P,Q]] give four combos: A-X-P, A-X-Q, B-X-P, B-X-Q. With no
            // conditions at all, the product is a single empty combo, which yields one group with
            // no conditions.
            var combos = CartesianProduct(sequences);

            foreach (var combo in combos)
            {
                // AddGroup returns null once the assay is over its group cap, and the remaining
                // combinations are skipped without notice. Each successful AddGroup also makes the
                // new group the selection.
                WellGroup group = AddGroup();
                if (group is null) continue;
                // Each condition is sorted into its slot by runtime type, so its position in the
                // combo does not matter.
                foreach (var item in combo.ToList())
                {
                    if (item is BioMaterialCondition)
                    {
                        group.BioMaterialCondition = item as BioMaterialCondition;
                    }
                    if (item is PretreatmentCondition)
                    {
                        group.PretreatmentCondition = item as PretreatmentCondition;
                    }
                    if (item is InjectionCondition)
                    {
                        group.InjectionCondition = item as InjectionCondition;
                    }
                    if (item is RunningMediaCondition)
                    {
                        group.RunningMediaCondition = item as RunningMediaCondition;
                    }
                }
            }


        }
        #endregion
        #region Helper Methods
        // converts a collection of sequences
        // into a cartesian product (each sequence is combined
        // with every possible combination of the other sequences)
        private IEnumerable<IEnumerable<T>> CartesianProduct<T>(

          IEnumerable<IEnumerable<T>> sequences)
        {
            // The seed is one empty sequence. Each Aggregate step pairs every partial combination
            // with every item of the next list, so lengths multiply: lists of 2, 1 and 2 items
            // give 2, then 2, then 4 combinations. Evaluation is deferred until the caller
            // enumerates the result.
            IEnumerable<IEnumerable<T>> emptyProduct =
              new[] { Enumerable.Empty<T>() };
            return sequences.Aggregate(
              emptyProduct,
              (accumulator, sequence) =>
                from seq in accumulator
                from item in sequence
                select seq.Concat(new[] { item }));
        }
        #endregion

        /// <summary>
        /// Gives the group at oldIndex a ColumnPosition half a step beyond newIndex, then lets
        /// Reorder sort and renumber. For ordinals 1..4, moving 1 to 3 sets 3.5, so the order
        /// becomes 2,3,1,4 and the moved group ends as ordinal 3. Moving 4 to 2 sets 1.5, which
        /// gives 1,4,2,3. If no group has oldIndex, the list is still renumbered and the change
        /// published.
        /// </summary>
        public void Reorder(int oldIndex, int newIndex)
        {
            var group = _groups.FirstOrDefault(i => i.Ordinal == oldIndex);

            if (newIndex > oldIndex)
            {
                if (group != null) group.ColumnPosition = newIndex + 0.5;
            }
            else
            {
                if (group != null) group.ColumnPosition = newIndex - 0.5;
            }


            Reorder();
            EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, ObjectId));
        }

        /// <summary>
        /// Sorts the view models by ColumnPosition, rewrites Ordinal and ColumnPosition to 1..n in
        /// that order, rebuilds _groups in the new order and reselects the saved group. The move
        /// commands depend on this renumbering so that fractional positions become whole numbers
        /// again.
        /// </summary>
        private void Reorder()
        {
            var save = SelectedGroup;
            var items = _groups.ToList().OrderBy(p => p.ColumnPosition).ToList();

            // Entries already at their 1-based position are left untouched; for the rest, wells
            // pointing to the group by Id are re-pointed before the ordinal changes.
            for (var i = items.Count - 1; i >= 0; i--)
            {
                var newIndex = i + 1;
                if (newIndex != items[i].Ordinal)
                {
                    // change reference only
                    foreach (var well in Assay.Plate.Wells.Where(well => well.ParentGroup?.Id == items[i].Id))
                    {
                        well.ParentGroup = (WellGroup)items[i].WellGroup;
                    }

                    items[i].Ordinal = newIndex;
                    items[i].ColumnPosition = newIndex;
                }
            }

            // Clear-and-refill keeps the same instances, so nothing needs disposing and bindings
            // see the new order.
            _groups.Clear();
            foreach (var item in items)
            {
                _groups.Add(item);
            }
            UpdateCommands();
            // The saved view model is one of the renumbered instances, so save.Ordinal already
            // holds its new number and the same group is selected again. If it was removed before
            // this call, its old ordinal matches whichever group now holds that number, or none.
            if (save != null)
            {
                SelectedGroup = _groups.FirstOrDefault(c => c.Ordinal == save.Ordinal);
            }
        }

        /// <summary>
        /// A condition counts as global unless some editable group has all four conditions set and
        /// none of them carries the condition's name. Groups missing any condition never count
        /// against it. With G1(A,X,M,P) and G2(B,X,M,P), X is global, while A is not because G2 is
        /// complete and lacks A.
        /// </summary>
        private bool IsConditionGlobal(ConditionBase condition)
        {
            foreach (var condItem in Assay.Groups.Where(gg => gg.IsLocked == false && gg.IsBackground == false))
            {
                if (condItem.InjectionCondition != null && condItem.InjectionCondition.ConditionName != condition.ConditionName &&
                    condItem.BioMaterialCondition != null && condItem.BioMaterialCondition.ConditionName != condition.ConditionName &&
                    condItem.PretreatmentCondition != null && condItem.PretreatmentCondition.ConditionName != condition.ConditionName &&
                    condItem.RunningMediaCondition != null && condItem.RunningMediaCondition.ConditionName != condition.ConditionName)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Joins with "-" the names of the group's non-global conditions in the order injection,
        /// pretreatment, running media, biomaterial. For G1(A,X,M,P) above only A varies, so the
        /// name is "A-", trimmed to "A". When every condition is global the result is empty, and
        /// AutoNameGroup then keeps the old name.
        /// </summary>
        private string GetNameFromConditions(WellGroup grp)
        {
            var sNameConcat = "";
            if (grp.InjectionCondition != null)
            {
                if (!IsConditionGlobal(grp.InjectionCondition))
                {
                    sNameConcat = sNameConcat + grp.InjectionCondition.ConditionName + "-";
                }
            }
            if (grp.PretreatmentCondition != null)
            {
                if (!IsConditionGlobal(grp.PretreatmentCondition))
                {
                    sNameConcat = sNameConcat + grp.PretreatmentCondition.ConditionName + "-";
                }
            }
            if (grp.RunningMediaCondition != null)
            {
                if (!IsConditionGlobal(grp.RunningMediaCondition))
                {
                    sNameConcat = sNameConcat + grp.RunningMediaCondition.ConditionName + "-";
                }
            }
            if (grp.BioMaterialCondition != null)
            {
                if (!IsConditionGlobal(grp.BioMaterialCondition))
                {
                    sNameConcat = sNameConcat + grp.BioMaterialCondition.ConditionName + "-";
                }
            }

            // Trim removes dashes from both ends, including any that belong to the first or last
            // condition name itself.
            return sNameConcat.Trim(char.Parse("-"));
        }

        protected WellGroupBaseViewModel AddNewGroup(XfeAssay assay, WellGroup group)
        {
            // Every group view model gets this instance's ObjectId and the negation of
            // IsUsedInConditions.
            return new WellGroupViewModel(assay, group, ObjectId, !IsUsedInConditions);
        }

        #region - Helper Methods

        /// <summary>
        /// Creates a domain group and its view model, adds both lists and selects it, then returns
        /// the domain group so the caller can fill in its conditions. It returns null and adds
        /// nothing when Assay.Groups already holds 100 or more groups, which matches CanAddGroup's
        /// Count &lt; 100.
        /// </summary>
        private WellGroup AddGroup()
        {
            var groupCount = Assay.Groups.Count;
            if (groupCount > 99) return null; //Got to a cap at 99 groups

            // Takes one more than the highest ordinal present, or 0 for an empty list: ordinals 1,
            // 2 and 5 give 6. Reorder later compacts ordinals to 1..n.
            int groupOrdinal = 0;
            if (Assay.Groups.Count > 0)
            {
                //This ensures no group with an overlapping ordinal
                groupOrdinal = Assay.Groups.Max(g => g.Ordinal) + 1;
            }

            var newGroup = new WellGroup() { Ordinal = groupOrdinal };


            // Colour and name are chosen from the count before the add, and before the group joins
            // Assay.Groups, so the uniqueness checks never match the new group itself. With 3
            // existing groups the name starts as "Group 3", and with none it is plain "Group".
            SetGroupColor(newGroup, groupCount);
            SetGroupName(newGroup, "Group", groupCount);
            Assay.Groups.Add(newGroup);

            var vmGroup = AddNewGroup(Assay, newGroup);

            _groups.Add(vmGroup);

            // Selecting the new group pushes it to the plate map and re-queries the commands.
            SelectedGroup = vmGroup;

            return newGroup;
        }
        /// <summary>
        /// Appends " count" when count is above 0, then increments count until no group in
        /// Assay.Groups has the name. With "Group" and "Group 2" present, SetGroupName(x, "Group",
        /// 2) tries "Group 2", then settles on "Group 3".
        /// </summary>
        private void SetGroupName(WellGroup item, string baseName, int count)
        {
            string name = baseName;
            if (count > 0)
            {
                name += " " + count.ToString();
            }
            while (true)
            {
                if (!Assay.Groups.Any(group => group.GroupName == name)) break;
                count++;
                name = baseName + " " + count.ToString();

            }
            item.GroupName = name;

        }
        /// <summary>
        /// Walks the palette from index count-1 (0 with no groups), wrapping to 0 at 99, for up to 99 tries, and takes
        /// the first color no group already has. If the index passes the end of the palette, the
        /// item keeps its current color. After 99 tries, a random color is used.
        /// </summary>
        private void SetGroupColor(WellGroup item, int count)
        {
            // add next group color if not used
            var index = Math.Max(0, count - 1);

            var trials = 0;
            do
            {
                trials++;
                if (index >= AssayHelper.GroupColors.Count)
                {
                    return;
                }
                byte[] color = { AssayHelper.GroupColors[index][0], AssayHelper.GroupColors[index][1], AssayHelper.GroupColors[index][2] };

                // Only the first three bytes of each colour are compared.
                if (!Assay.Groups.Any(group => (group.GroupColor[0] == color[0] && group.GroupColor[1] == color[1] && group.GroupColor[2] == color[2])))
                {
                    item.GroupColor[0] = color[0];
                    item.GroupColor[1] = color[1];
                    item.GroupColor[2] = color[2];
                    return;
                }
                index++;
                if (index == 99) index = 0;
            } while (trials != 99);
            // rnd.Next(0, 255) returns 0 to 254, so byte.Parse of its text cannot overflow.
            var rnd = new Random();
            item.GroupColor[0] = byte.Parse(rnd.Next(0, 255).ToString());
            item.GroupColor[1] = byte.Parse(rnd.Next(0, 255).ToString());
            item.GroupColor[2] = byte.Parse(rnd.Next(0, 255).ToString());
        }
        /// <summary>
        /// Renames only editable groups, and only when their conditions give a non-blank name. The
        /// names are not checked for uniqueness, unlike SetGroupName.
        /// </summary>
        private void AutoNameGroup()
        {
            foreach (var grp in Assay.Groups.Where(gg => gg.IsBackground == false && gg.IsLocked == false))
            {

                string name = GetNameFromConditions(grp);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    grp.GroupName = name;
                }
            }
        }

        /// <summary>
        /// Builds a group from imported values, using the name as given with no uniqueness check,
        /// the supplied colour or one chosen by SetGroupColor when it is null, the four conditions,
        /// the control flags and the locked flag. It has the same cap as AddGroup but returns
        /// without notice, and it publishes no event.
        /// </summary>
        public void CreateImportedGroup(string groupName, RunningMediaCondition media, BioMaterialCondition cells,
            PretreatmentCondition pretreat, InjectionCondition injection, byte[] newColor, bool isControlPositive = false, bool isControlNegative = false,
            bool isControlVehicle = false, bool isControlRotenone = false, bool isLocked = false)
        {
            var groupCount = Assay.Groups.Count;
            if (groupCount > 99) return; //Got to a cap at 99 groups

            int groupOrdinal = 0;
            if (Assay.Groups.Count > 0)
            {
                //This ensures no group with an overlapping ordinal
                groupOrdinal = Assay.Groups.Max(g => g.Ordinal) + 1;
            }

            var newGroup = new WellGroup() { Ordinal = groupOrdinal };
            if (newColor == null)
            {
                SetGroupColor(newGroup, groupCount);
            }
            else
            {
                // The supplied array is stored as is, so later changes to it through either
                // reference affect both.
                newGroup.GroupColor = newColor;
            }
            newGroup.GroupName = groupName;
            newGroup.RunningMediaCondition = media;
            newGroup.BioMaterialCondition = cells;
            newGroup.PretreatmentCondition = pretreat;
            newGroup.InjectionCondition = injection;
            newGroup.IsPositiveControl = isControlPositive;
            newGroup.IsNegativeControl = isControlNegative;
            newGroup.IsVehicleControl = isControlVehicle;
            newGroup.IsRotenoneControl = isControlRotenone;
            newGroup.IsLocked = isLocked;
            Assay.Groups.Add(newGroup);

            var vmGroup = AddNewGroup(Assay, newGroup);

            _groups.Add(vmGroup);

            // Selecting the imported group pushes it to the plate map and refreshes the commands;
            // with many imports the last one ends up selected.
            SelectedGroup = vmGroup;
        }

        #endregion


        /// <summary>
        /// Re-queries the commands whose CanExecute depends on the selection, the group count or
        /// the group positions, after the base class has re-queried its own.
        /// </summary>
        public override void UpdateCommands()
        {
            base.UpdateCommands();
            AddGroupCommand.OnCanExecuteChanged();
            DuplicateGroupCommand.OnCanExecuteChanged();
            ApplyInjectionToAllGroupCommand.OnCanExecuteChanged();
            ApplyBioMaterialToAllGroupCommand.OnCanExecuteChanged();
            ApplyPretreatmentToAllGroupCommand.OnCanExecuteChanged();
            ApplyRunningMediaToAllGroupCommand.OnCanExecuteChanged();
            RemoveGroupCommand.OnCanExecuteChanged();
            RemoveAllGroupsCommand.OnCanExecuteChanged();
            StartSelectGroupCommand.OnCanExecuteChanged();
            MoveUpCommand.OnCanExecuteChanged();
            MoveDownCommand.OnCanExecuteChanged();
            AutoNameGroupCommand.OnCanExecuteChanged();
            CollapseExpandAllCommand.OnCanExecuteChanged();
        }


        #region CollapseExpandAllCommand

        public RelayCommand CollapseExpandAllCommand { get; private set; }

        /// <summary>
        /// Enabled with the permission and at least two groups.
        /// </summary>
        public virtual bool CanCollapseExpandAll(object arg)
        {
            bool ret = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanCollapseExpandAll) && this.Groups.Count() > 1)
                {
                    ret = true;
                }

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Majority rule: when more than half the groups are collapsed, all are expanded, otherwise
        /// all are collapsed. With 5 groups and 3 collapsed, 3 &gt; 5/2 = 2, so all expand; with 4
        /// groups and 2 collapsed, 2 &gt; 2 is false, so all collapse.
        /// </summary>
        public virtual void ExecuteCollapseExpandAll(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteCollapseExpandAll;");

                bool collapse = true;

                int result = 0;
                foreach (var g in this.Groups)
                {
                    if (g.IsCollapsed)
                    {
                        result++;
                    }
                }
                if (result > this.Groups.Count() / 2)
                {
                    collapse = false;
                }

                foreach (var g in this.Groups)
                {
                    g.IsCollapsed = collapse;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion


        #region AddGroupCommand

        public RelayCommand AddGroupCommand { get; private set; }

        /// <summary>
        /// The limit of fewer than 100 groups matches the cap in AddGroup.
        /// </summary>
        public virtual bool CanAddGroup(object arg)
        {
            bool ret = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanAddGroup) && Assay.Groups.Count < 100)
                {
                    ret = true;
                }

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        public virtual void ExecuteAddGroup(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteAddGroup;");

                AddGroup();

                // Published even when AddGroup returned null at the cap.
                EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, ObjectId));

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion


        #region DuplicateGroupCommand

        public RelayCommand DuplicateGroupCommand { get; private set; }

        /// <summary>
        /// Locked groups can be duplicated; background groups cannot.
        /// </summary>
        public virtual bool CanDuplicateGroup(object arg)
        {
            bool ret = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.DoDuplicateGroup)
                    && SelectedGroup != null && SelectedGroup.IsBackground == false
                    && Assay.Groups.Count < 100)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        /// <summary>
        /// The source group is resolved before AddGroup runs, because AddGroup moves the selection
        /// to the new group. The view model with the selected ordinal is tried first, then
        /// SelectedGroup, and a non-null arg overrides both. A null SelectedGroup makes the ordinal
        /// lookup throw, which goes to ExceptionHelper.
        /// </summary>
        public virtual void ExecuteDuplicateGroup(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteDuplicateGroup;");

                WellGroupBaseViewModel group = _groups.FirstOrDefault(g => g.Ordinal == SelectedGroup.Ordinal);
                if (group is null)
                {
                    group = SelectedGroup;
                }

                if (arg != null)
                {
                    group = (WellGroupBaseViewModel)arg;
                }
                MIRONO.Client.Domain.Assay.Groups.WellGroup newGroup = AddGroup();
                if (newGroup is null)
                {
                    DialogService.ShowMessage("Maximum number of groups exceeded.", "OK");
                    return;
                }

                // The copy is named "Copy " plus the source name, made unique: "Copy A" if free,
                // otherwise "Copy A 1", "Copy A 2" and so on. The four conditions are shared by
                // reference with the source group.
                SetGroupName(newGroup, "Copy " + group.GroupName, 0);
                newGroup.BioMaterialCondition = ((WellGroup)group.WellGroup).BioMaterialCondition;
                newGroup.InjectionCondition = ((WellGroup)group.WellGroup).InjectionCondition;
                newGroup.RunningMediaCondition = ((WellGroup)group.WellGroup).RunningMediaCondition;
                newGroup.PretreatmentCondition = ((WellGroup)group.WellGroup).PretreatmentCondition;

                EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, ObjectId));
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion


        #region SetToNegativeControlGroupCommand

        public RelayCommand SetToNegativeControlGroupCommand { get; private set; }

        /// <summary>
        /// The same predicate shape is used for every control-type command: permission, a
        /// selection, and a selection that is not a background group.
        /// </summary>
        public virtual bool CanSetToNegativeControlGroup(object arg)
        {
            bool ret = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanSetToNegativeControlGroup) && SelectedGroup != null
                    && SelectedGroup.IsBackground == false)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Resolves the target as the other commands do, then returns if it is already negative. In
        /// a titration assay it refuses when the group belongs to a multi-group titrate compound,
        /// or when a single-group compound's group already holds this control type.
        /// CheckForExistingControlGroup may then move the flag away from another group after
        /// confirmation. Only then are the other three flags cleared and this one set, so a group
        /// holds at most one control type.
        /// </summary>
        public virtual void ExecuteSetToNegativeControlGroup(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSetToNegativeControlGroup;");

                WellGroupBaseViewModel group = _groups.FirstOrDefault(g => g.Ordinal == SelectedGroup.Ordinal);
                if (group is null)
                {
                    group = SelectedGroup;
                }

                if (arg != null)
                {
                    group = (WellGroupBaseViewModel)arg;
                }
                if (group.IsNegativeControl)
                    return;

                if (Assay.AssayType == AssayType.Titration)
                {
                    if (CheckIfGroupIsTitrate(group, false, true, false, false))
                    {
                        return;
                    }
                    if (CheckIfControlIsUsedByTitrate(false, true, false, false))
                    {
                        return;
                    }
                }
                // A true result means the user cancelled the move of the control type from another
                // group.
                if (CheckForExistingControlGroup(group.Name, false, true, false, false))
                    return;

                //Control Types
                group.IsVehicleControl = false;
                group.IsPositiveControl = false;
                group.IsNegativeControl = true;
                group.IsRotenoneControl = false;

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion


        #region SetToPositiveControlGroupCommand

        public RelayCommand SetToPositiveControlGroupCommand { get; private set; }

        public virtual bool CanSetToPositiveControlGroup(object arg)
        {
            bool ret = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanSetToPositiveControlGroup) && SelectedGroup != null
                    && SelectedGroup.IsBackground == false)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Same sequence as the negative command, checking and setting the positive flag instead.
        /// </summary>
        public virtual void ExecuteSetToPositiveControlGroup(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSetToPositiveControlGroup;");

                WellGroupBaseViewModel group = _groups.FirstOrDefault(g => g.Ordinal == SelectedGroup.Ordinal);
                if (group is null)
                {
                    group = SelectedGroup;
                }

                if (arg != null)
                {
                    group = (WellGroupBaseViewModel)arg;
                }
                if (group.IsPositiveControl)
                    return;

                if (Assay.AssayType == AssayType.Titration)
                {
                    if (CheckIfGroupIsTitrate(group, true, false, false, false))
                    {
                        return;
                    }
                    if (CheckIfControlIsUsedByTitrate(true, false, false, false))
                    {
                        return;
                    }
                }

                if (CheckForExistingControlGroup(group.Name, true, false, false, false))
                    return;

                //Control Types
                group.IsVehicleControl = false;
                group.IsNegativeControl = false;
                group.IsPositiveControl = true;
                group.IsRotenoneControl = false;

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion


        #region SetToVehicleControlGroupCommand

        public RelayCommand SetToVehicleControlGroupCommand { get; private set; }

        public virtual bool CanSetToVehicleControlGroup(object arg)
        {
            bool ret = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanSetToVehicleControlGroup) && SelectedGroup != null
                    && SelectedGroup.IsBackground == false)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Same sequence as the negative command, checking and setting the vehicle flag instead.
        /// </summary>
        public virtual void ExecuteSetToVehicleControlGroup(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSetToVehicleControlGroup;");

                WellGroupBaseViewModel group = _groups.FirstOrDefault(g => g.Ordinal == SelectedGroup.Ordinal);
                if (group is null)
                {
                    group = SelectedGroup;
                }

                if (arg != null)
                {
                    group = (WellGroupBaseViewModel)arg;
                }
                if (group.IsVehicleControl)
                    return;

                if (Assay.AssayType == AssayType.Titration)
                {
                    if (CheckIfGroupIsTitrate(group, false, false, true, false))
                    {
                        return;
                    }
                    if (CheckIfControlIsUsedByTitrate(false, false, true, false))
                    {
                        return;
                    }
                }

                if (CheckForExistingControlGroup(group.Name, false, false, true, false))
                    return;

                //Control Types
                group.IsNegativeControl = false;
                group.IsPositiveControl = false;
                group.IsVehicleControl = true;
                group.IsRotenoneControl = false;


            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion


        #region SetToRotenoneControlGroupCommand

        public RelayCommand SetToRotenoneControlGroupCommand { get; private set; }

        public virtual bool CanSetToRotenoneControlGroup(object arg)
        {
            bool ret = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanSetToRotenoneControlGroup) && SelectedGroup != null
                    && SelectedGroup.IsBackground == false)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Same sequence as the negative command for the rotenone flag; the existing-control check
        /// is given the GroupName instead of the Name.
        /// </summary>
        public virtual void ExecuteSetToRotenoneControlGroup(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteSetToRotenoneControlGroup;");

                WellGroupBaseViewModel group = _groups.FirstOrDefault(g => g.Ordinal == SelectedGroup.Ordinal);
                if (group is null)
                {
                    group = SelectedGroup;
                }

                if (arg != null)
                {
                    group = (WellGroupBaseViewModel)arg;
                }
                if (group.IsRotenoneControl)
                    return;
                if (Assay.AssayType == AssayType.Titration)
                {
                    if (CheckIfGroupIsTitrate(group, false, false, false, true))
                    {
                        return;
                    }
                    if (CheckIfControlIsUsedByTitrate(false, false, false, true))
                    {
                        return;
                    }
                }

                if (CheckForExistingControlGroup(group.GroupName, false, false, false, true))
                    return;

                //Control Types
                group.IsNegativeControl = false;
                group.IsPositiveControl = false;
                group.IsVehicleControl = false;
                group.IsRotenoneControl = true;


            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion


        #region RemoveControlGroupCommand

        public RelayCommand RemoveControlGroupCommand { get; private set; }

        public virtual bool CanRemoveControlGroup(object arg)
        {
            bool ret = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanRemoveControlGroup) && SelectedGroup != null
                    && SelectedGroup.IsBackground == false)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Any titration assay is refused with a warning before the target is looked at. Otherwise
        /// every control flag on the target is cleared.
        /// </summary>
        public virtual void ExecuteRemoveControlGroup(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteRemoveControlGroup;");

                if (Assay.AssayType == AssayType.Titration)
                {
                    DialogService.ShowWarning("Control Setting", "This control is used by the Titration and it cannot be modified.", "Ok");
                    return;
                }


                WellGroupBaseViewModel group = _groups.FirstOrDefault(g => g.Ordinal == SelectedGroup.Ordinal);
                if (group is null)
                {
                    group = SelectedGroup;
                }

                if (arg != null)
                {
                    group = (WellGroupBaseViewModel)arg;
                }
                //Control Types
                if (group.IsNegativeControl)
                {
                    group.IsNegativeControl = false;
                }
                if (group.IsPositiveControl)
                {
                    group.IsPositiveControl = false;
                }
                if (group.IsVehicleControl)
                {
                    group.IsVehicleControl = false;
                }
                if (group.IsRotenoneControl)
                {
                    group.IsRotenoneControl = false;
                }

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion


        #region ApplyInjectionToAllGroupCommand

        public RelayCommand ApplyInjectionToAllGroupCommand { get; private set; }

        public virtual bool CanApplyInjectionToAllGroup(object arg)
        {
            bool ret = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanApplyInjectionToAllGroup) && SelectedGroup != null
                    && SelectedGroup.IsBackground == false)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Copies the source group's injection condition reference onto every other non-background
        /// group, comparing view models by reference to skip the source. In a titration assay the
        /// warning is shown first, and groups whose current injection is locked keep it.
        /// </summary>
        public virtual void ExecuteApplyInjectionToAllGroup(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteApplyInjectionToAllGroup;");

                WellGroupBaseViewModel group = _groups.FirstOrDefault(g => g.Ordinal == SelectedGroup.Ordinal);
                if (group is null)
                {
                    group = SelectedGroup;
                }

                if (arg != null)
                {
                    group = (WellGroupBaseViewModel)arg;
                }

                bool isChanged = false;

                if (Assay.AssayType == AssayType.Titration)
                {
                    DialogService.ShowWarning("Injection Setting", "This injection will be applied only to groups not used by the Titration.", "Ok");
                }

                foreach (WellGroupBaseViewModel gvm in Groups)
                {
                    if (gvm.WellGroup != null && gvm.WellGroup.IsBackground == false && gvm != group)
                    {
                        bool shouldChange = true;
                        if (Assay.AssayType == AssayType.Titration && (gvm.WellGroup as WellGroup).InjectionCondition != null &&
                            (gvm.WellGroup as WellGroup).InjectionCondition.IsLocked == true)
                        {
                            shouldChange = false;
                        }
                        if (shouldChange)
                        {
                            (gvm.WellGroup as WellGroup).InjectionCondition = ((WellGroup)group.WellGroup).InjectionCondition;
                            // After the assignment the condition is the source group's own shared
                            // object, so the IsLocked reset acts on that one object.
                            isChanged = true;
                            (gvm.WellGroup as WellGroup).InjectionCondition.IsLocked = false;
                        }
                    }
                }

                // The change events are published only when at least one group received the
                // condition.
                if (!isChanged)
                {
                    return;
                }
                EventAggregator.GetEvent<AssayGroupChangeEvent>().Publish(Assay.Guid);
                AssayStrategies aStrategies = Assay.AssayStrategies;
                EventAggregator.GetEvent<StrategyNameChangeEvent>().Publish(aStrategies.InjectionStrategy);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion


        #region ApplyBioMaterialToAllGroupCommand

        public RelayCommand ApplyBioMaterialToAllGroupCommand { get; private set; }

        public virtual bool CanApplyBioMaterialToAllGroup(object arg)
        {
            bool ret = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanApplyBioMaterialToAllGroup) && SelectedGroup != null
                    && SelectedGroup.IsBackground == false)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Same copy as the injection command, for biomaterial, with no titration or lock checks.
        /// Its events are published even when no other group exists.
        /// </summary>
        public virtual void ExecuteApplyBioMaterialToAllGroup(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteApplyBioMaterialToAllGroup;");

                WellGroupBaseViewModel group = _groups.FirstOrDefault(g => g.Ordinal == SelectedGroup.Ordinal);
                if (group is null)
                {
                    group = SelectedGroup;
                }

                if (arg != null)
                {
                    group = (WellGroupBaseViewModel)arg;
                }

                foreach (WellGroupBaseViewModel gvm in Groups)
                {
                    if (gvm.WellGroup != null && gvm.WellGroup.IsBackground == false && gvm != group)
                    {
                        (gvm.WellGroup as WellGroup).BioMaterialCondition = ((WellGroup)group.WellGroup).BioMaterialCondition;
                    }
                }

                EventAggregator.GetEvent<AssayGroupChangeEvent>().Publish(Assay.Guid);
                AssayStrategies aStrategies = Assay.AssayStrategies;
                EventAggregator.GetEvent<StrategyNameChangeEvent>().Publish(aStrategies.BioMaterialStrategy);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion


        #region ApplyRunningMediaToAllGroupCommand

        public RelayCommand ApplyRunningMediaToAllGroupCommand { get; private set; }

        public virtual bool CanApplyRunningMediaToAllGroup(object arg)
        {
            bool ret = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanApplyRunningMediaToAllGroup) && SelectedGroup != null
                    && SelectedGroup.IsBackground == false)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Same copy as the biomaterial command, for running media, publishing the running-media
        /// strategy.
        /// </summary>
        public virtual void ExecuteApplyRunningMediaToAllGroup(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteApplyRunningMediaToAllGroup;");

                WellGroupBaseViewModel group = _groups.FirstOrDefault(g => g.Ordinal == SelectedGroup.Ordinal);
                if (group is null)
                {
                    group = SelectedGroup;
                }

                if (arg != null)
                {
                    group = (WellGroupBaseViewModel)arg;
                }

                foreach (WellGroupBaseViewModel gvm in Groups)
                {
                    if (gvm.WellGroup != null && gvm.WellGroup.IsBackground == false && gvm != group)
                    {
                        (gvm.WellGroup as WellGroup).RunningMediaCondition = ((WellGroup)group.WellGroup).RunningMediaCondition;
                    }
                }

                EventAggregator.GetEvent<AssayGroupChangeEvent>().Publish(Assay.Guid);
                AssayStrategies aStrategies = Assay.AssayStrategies;
                EventAggregator.GetEvent<StrategyNameChangeEvent>().Publish(aStrategies.RunningMediaStrategy);

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion


        #region ApplyPretreatmentToAllGroupCommand

        public RelayCommand ApplyPretreatmentToAllGroupCommand { get; private set; }

        public virtual bool CanApplyPretreatmentToAllGroup(object arg)
        {
            bool ret = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanApplyPretreatmentToAllGroup) && SelectedGroup != null
                    && SelectedGroup.IsBackground == false)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Same flow as the injection command, for pretreatment: in titration assays groups whose
        /// current pretreatment is locked keep it, and the events are published only when something
        /// changed.
        /// </summary>
        public virtual void ExecuteApplyPretreatmentToAllGroup(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteApplyPretreatmentToAllGroup;");

                WellGroupBaseViewModel group = _groups.FirstOrDefault(g => g.Ordinal == SelectedGroup.Ordinal);
                if (group is null)
                {
                    group = SelectedGroup;
                }

                if (arg != null)
                {
                    group = (WellGroupBaseViewModel)arg;
                }

                bool isChanged = false;

                if (Assay.AssayType == AssayType.Titration)
                {
                    DialogService.ShowWarning("Injection Setting", "This injection will be applied only to groups not used by the Titration.", "Ok");
                }
                foreach (WellGroupBaseViewModel gvm in Groups)
                {
                    if (gvm.WellGroup != null && gvm.WellGroup.IsBackground == false && gvm != group)
                    {
                        bool shouldChange = true;
                        if (Assay.AssayType == AssayType.Titration && (gvm.WellGroup as WellGroup).PretreatmentCondition != null &&
                            (gvm.WellGroup as WellGroup).PretreatmentCondition.IsLocked == true)
                        {
                            shouldChange = false;
                        }
                        if (shouldChange)
                        {
                            (gvm.WellGroup as WellGroup).PretreatmentCondition = ((WellGroup)group.WellGroup).PretreatmentCondition;
                            isChanged = true;
                            (gvm.WellGroup as WellGroup).PretreatmentCondition.IsLocked = false;
                        }
                    }
                }

                if (!isChanged)
                {
                    return;
                }
                EventAggregator.GetEvent<AssayGroupChangeEvent>().Publish(Assay.Guid);
                AssayStrategies aStrategies = Assay.AssayStrategies;
                EventAggregator.GetEvent<StrategyNameChangeEvent>().Publish(aStrategies.PretreatmentStrategy);

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion


        #region RemoveGroupCommand

        public RelayCommand RemoveGroupCommand { get; private set; }

        public virtual bool CanRemoveGroup(object arg)
        {
            bool ret = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanRemoveGroup) && SelectedGroup != null
                    && SelectedGroup.IsLocked == false && SelectedGroup.IsBackground == false)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Removes the given group or the selection after confirmation. Wells are detached, the
        /// group is removed from both lists, three change events are published and the rest are
        /// renumbered. This method does not check IsLocked; CanRemoveGroup and ExecuteCut do.
        /// </summary>
        public virtual void ExecuteRemoveGroup(object arg)
        {
            try
            {
                WellGroupBaseViewModel removeGroup = SelectedGroup;
                if (arg != null)
                {
                    removeGroup = (WellGroupBaseViewModel)arg;
                }
                
                TraceHelper.WriteInfo("ExecuteRemoveGroup;");

                bool isTitrate = false;
                string titraName = "";
                bool isFirstOrLastInList = false;
                TitrateCompound compound = null;

                // Membership is decided by group name. The first compound listing the name wins,
                // and the position check looks only at that compound's first and last names.
                if (Assay.TitrateCompounds != null)
                {
                    foreach (var tc in Assay.TitrateCompounds)
                    {
                        if (tc.AllGroupNames.Contains(removeGroup.GroupName))
                        {
                            isFirstOrLastInList = tc.AllGroupNames.First() == removeGroup.GroupName || tc.AllGroupNames.Last() == removeGroup.GroupName;
                            isTitrate = true;
                            titraName = tc.CompoundName;
                            compound = tc;
                            break;
                        }
                    }
                }

                // A titrate dose in the middle of its series is refused; only the first or last
                // dose can be removed.
                if (isTitrate && !isFirstOrLastInList)
                {
                    string warningMessage = "This group is associated to compound: " + titraName + ". It cannot be edited. It can only be deleted if it is the first or last dose in the series.";
                    DialogService.ShowWarning("Titration?", warningMessage, "Ok");

                    return;
                }

                if (isTitrate)
                {
                    string titrationMessage = "Deleting this titrate shall permanently remove it everywhere from this assay file. Are you sure you want to remove it?";

                    if (!DialogService.Question("Delete Titrate?", titrationMessage, "Delete", "Cancel"))
                        return;
                }
                else if (!DialogService.Question("Are you sure?", "Are you sure you want to remove this group?", "Yes", "No"))
                    return;


                foreach (var well in Assay.Plate.Wells.Where(well => well.ParentGroup?.Id == removeGroup.WellGroup.Id))
                {
                    // change reference only
                    well.ParentGroup = null;
                }

                // The events below are published before Reorder, so subscribers see the removed
                // group's ordinal before the remaining groups are compacted.
                var ordinal = removeGroup.Ordinal; //stored for publishing
                Assay.Groups.Remove(removeGroup.WellGroup as WellGroup);
                _groups.Remove(removeGroup);

                EventAggregator.GetEvent<AssayGroupChangeEvent>().Publish(Assay.Guid);
                EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, ObjectId));
                EventAggregator.GetEvent<AssayGroupDeletedEvent>().Publish(new AssayGroupDeletedArgs(Assay.Guid, ordinal));
                Reorder();

                //forcefully remove the condition in the strategies
                if (isTitrate)
                {
                    // Runs before ReorderTitrationConcentrations, so the renumbering applies to
                    // the titration data as it stands after this call.
                    AssayHelper.ReadTitrationData(Assay);
                    if (compound != null)
                    {
                        ReorderTitrationConcentrations(compound);
                    }

                    
                    // Pretreatment and injection conditions named like the removed group are
                    // removed from their strategy after every group referencing them has been
                    // cleared; each strategy is published only if such a condition was found.
                    ConditionBase cb = Assay.AssayStrategies.PretreatmentStrategy.Conditions.FirstOrDefault(p => p.ConditionName == removeGroup.GroupName);
                    if (cb != null)
                    {
                        foreach (var groups in Assay.Groups)
                        {
                            if (groups.PretreatmentCondition == cb)
                            {
                                groups.PretreatmentCondition = null;
                            }
                        }
                        Assay.AssayStrategies.PretreatmentStrategy.Conditions.Remove(cb);
                        EventAggregator.GetEvent<StrategyConditionRemovedEvent>().Publish(Assay.AssayStrategies.PretreatmentStrategy);
                    }

                    ConditionBase cbInj = Assay.AssayStrategies.InjectionStrategy.Conditions.FirstOrDefault(p => p.ConditionName == removeGroup.GroupName);
                    if (cbInj != null)
                    {
                        foreach (var groups in Assay.Groups)
                        {
                            if (groups.InjectionCondition == cbInj)
                            {
                                groups.InjectionCondition = null;
                            }
                        }
                        Assay.AssayStrategies.InjectionStrategy.Conditions.Remove(cbInj);
                        EventAggregator.GetEvent<StrategyConditionRemovedEvent>().Publish(Assay.AssayStrategies.InjectionStrategy);
                    }
                    // A compound left with no concentrations is removed from the assay.
                    if (compound != null)
                    {
                        if (Assay.TitrateCompounds != null)
                        {
                            if (compound.TitrateConcentrations.Count() == 0)
                            {
                                Assay.TitrateCompounds.Remove(compound);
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

        /// <summary>
        /// Renumbers IDs 1..n by list position: three entries with IDs 1, 3 and 4 become 1, 2 and
        /// 3.
        /// </summary>
        private void ReorderTitrationConcentrations(TitrateCompound compound)
        {
            for (int i = 0; i < compound.TitrateConcentrations.Count(); i++)
            {
                compound.TitrateConcentrations[i].ID = i + 1;
            }
        }
        #endregion


        #region MoveUpCommand

        public RelayCommand MoveUpCommand { get; private set; }

        /// <summary>
        /// topViewModel is the nearest group above the selection by ColumnPosition. Moving up needs
        /// the permission, a position above 2, an unlocked neighbour above, and a selection that is
        /// neither locked nor background. After Reorder, positions equal ordinals, so the groups at
        /// positions 1 and 2 cannot move up.
        /// </summary>
        public virtual bool CanMoveUp(object arg)
        {
            bool ret = false;
            try
            {
                WellGroupBaseViewModel topViewModel = _groups.ToList().OrderBy(p => p.ColumnPosition).ToList().Where(g => { 
                    return SelectedGroup != null && g.ColumnPosition < SelectedGroup.ColumnPosition; 
                }).LastOrDefault();
                if (SecurityService != null && SecurityService.CanDo(Permission.CanMoveUp) && SelectedGroup != null 
                    && SelectedGroup.ColumnPosition > 2 && 
                    !(topViewModel != null && topViewModel.IsLocked == true) && SelectedGroup.IsLocked == false 
                    && SelectedGroup.IsBackground == false)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Subtracting 1.5 lands between the two groups above: position 5 becomes 3.5, sorting puts
        /// it between 3 and 4, and Reorder renumbers it to 4, one step up.
        /// </summary>
        public virtual void ExecuteMoveUp(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteMoveUp;");

                if (SelectedGroup != null)
                {
                    SelectedGroup.ColumnPosition -= 1.5;
                }

                Reorder();

                EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, ObjectId));
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion


        #region MoveDownCommand

        public RelayCommand MoveDownCommand { get; private set; }

        /// <summary>
        /// topViewModel here is the nearest group below. Moving down needs an ordinal below the
        /// group count, so not the last group, an unlocked neighbour below, and an unlocked,
        /// non-background selection.
        /// </summary>
        public virtual bool CanMoveDown(object arg)
        {
            bool ret = false;
            try
            {
                WellGroupBaseViewModel topViewModel = _groups.ToList().OrderBy(p => p.ColumnPosition).ToList().Where(g => {
                    return SelectedGroup != null && g.ColumnPosition > SelectedGroup.ColumnPosition; 
                }).FirstOrDefault();

                if (SecurityService != null && SecurityService.CanDo(Permission.CanMoveDown) && SelectedGroup != null 
                    && SelectedGroup.Ordinal < _groups.Count && !(topViewModel != null && topViewModel.IsLocked == true)
                    && SelectedGroup.IsLocked == false && SelectedGroup.IsBackground == false)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Adding 1.5 works the same way downward: position 3 becomes 4.5, between 4 and 5, and
        /// Reorder renumbers it to 4.
        /// </summary>
        public virtual void ExecuteMoveDown(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteMoveDown;");

                if (SelectedGroup != null)
                {
                    SelectedGroup.ColumnPosition += 1.5;
                }
                Reorder();
                EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, ObjectId));
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion


        #region AutoNameGroupCommand

        public RelayCommand AutoNameGroupCommand { get; private set; }

        public virtual bool CanAutoNameGroup(object arg)
        {
            bool ret = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanAutoNameGroup))
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Renames the domain groups, then rebuilds the view-model list so the new names are shown,
        /// and broadcasts the change.
        /// </summary>
        public virtual void ExecuteAutoNameGroup(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteAutoNameGroup;");

                AutoNameGroup();
                _groups.Clear();
                PopulateGroupViewModelsFromAssayGroups();
                EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, ObjectId));
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion


        #region RemoveAllGroupsCommand

        public RelayCommand RemoveAllGroupsCommand { get; private set; }

        public virtual bool CanRemoveAllGroups(object arg)
        {
            bool ret = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanRemoveAllGroups))
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        public virtual void ExecuteRemoveAllGroups(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteRemoveAllGroups;");

                if (!DialogService.Question("Are you sure?", "Are you sure you want to remove all the groups?", "Yes", "No")) return;

                // Wells of editable groups are detached. Background and locked wells keep their group.
                foreach (var well in Assay.Plate.Wells.Where(well => !well.IsBackground && !well.IsLocked))
                {
                    //DO NOT reset background wells!
                    // change reference only
                    well.ParentGroup = null;
                }

                // Editable groups are removed from Assay.Groups and this view model list is rebuilt.
                // Other instances rebuild when GroupsInfoChangeEvent reaches them.
                Assay.Groups.RemoveAll(g => g.IsBackground == false && g.IsLocked == false);
                PopulateGroupViewModelsFromAssayGroups();
                // The first remaining group is selected, which can only be a background or locked
                // group, or null when none are left.
                SelectedGroup = Groups.FirstOrDefault();
                EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, ObjectId));


            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region StartSelectGroupCommand

        public RelayCommand StartSelectGroupCommand { get; private set; }

        public virtual bool CanStartSelectGroup(object arg)
        {
            bool ret = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.CanStartSelectGroup))
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Only writes a trace line; it changes no state.
        /// </summary>
        public virtual void ExecuteStartSelectGroup(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteStartSelectGroup;");
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion

        #region Events
        /// <summary>
        /// The first group whose name matches becomes the plate map's active group, with compound
        /// mapping turned off. If no name matches, the plate map is left in its current mode and
        /// group.
        /// </summary>
        private void OnTitrateSelected(string titrateName)
        {
            foreach (var g in Groups)
            {
                if (g.GroupName == titrateName)
                {
                    PlateMap.IsCompoundMappingMode = false;
                    PlateMap.ActiveGroup = g;
                    return;
                }
            }
        }

        /// <summary>
        /// Compound mapping is turned off even when no background group exists; otherwise the first
        /// background group becomes active.
        /// </summary>
        private void OnTitrateBackgroundSelected(bool isBackground)
        {
            PlateMap.IsCompoundMappingMode = false;
            foreach (var g in Groups)
            {
                if (g.IsBackground)
                {
                    PlateMap.ActiveGroup = g;
                    return;
                }
            }
        }

        private void OnTitrationCompoundSelected(CompoundSelectedEventArgs args)
        {
            //has to be true and set first
            PlateMap.IsCompoundMappingMode = true;
            PlateMap.ActiveGroup = null;
            // The names are walked in the order given, and every group with each name is added to
            // both lists, so duplicate names add more than one entry.
            PlateMap.CompoundTitrateList = args.ConditionNames;
            PlateMap.TitrateGroups.Clear();
            PlateMap.ReverseTitrateGroups.Clear();

            foreach (var name in args.ConditionNames)
            {
                foreach (var g in Groups)
                {
                    if (g.GroupName == name)
                    {
                        PlateMap.TitrateGroups.Add(g);
                        PlateMap.ReverseTitrateGroups.Add(g);
                    }
                }
            }
            PlateMap.ReverseTitrateGroups.Reverse();
        }

        /// <summary>
        /// For each name, removes the first domain group with that name and detaches its wells,
        /// then removes one view model with the same name. The change is published and the list
        /// renumbered afterwards.
        /// </summary>
        private void RemoveCompoundGroups(RemoveCompoundEventArgs args)
        {
            if (Assay.Guid != args.AssayID)
            {
                return;
            }
            try
            {

                TraceHelper.WriteInfo("RemoveCompoundGroups;");

                WellGroup removeGroup = null;


                foreach (var grpName in args.ConditionNames)
                {
                    bool found = false;
                    foreach (var g in Assay.Groups)
                    {
                        if (g.GroupName == grpName)
                        {
                            removeGroup = g;
                            foreach (var well in Assay.Plate.Wells.Where(well => well.ParentGroup?.Id == removeGroup.Id))
                            {
                                well.ParentGroup = null;
                            }

                            Assay.Groups.Remove(removeGroup);
                            // The break right after Remove stops enumerating a filtered view of
                            // the list that was just changed. The outer break likewise leaves the
                            // loop over Assay.Groups after a removal, but only once a view model
                            // was found.
                            foreach (var grpVM in _groups.Where(grpVM => grpVM.GroupName == grpName))
                            {
                                _groups.Remove(grpVM);
                                found = true;
                                break;
                            }

                        }
                        if (found)
                        {
                            break;
                        }
                    }
                }

                EventAggregator.GetEvent<AssayGroupChangeEvent>().Publish(Assay.Guid);
                EventAggregator.GetEvent<GroupsInfoChangeEvent>().Publish(new Tuple<string, string>(Assay.Guid, ObjectId));
                Reorder();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

        }

        #endregion

        #region Titration
        /// <summary>
        /// Returns true, after a warning, when the group's name belongs to a titrate compound with
        /// more than one group name; such groups cannot become controls. The warning names the
        /// control type from the first true flag.
        /// </summary>
        public bool CheckIfGroupIsTitrate(WellGroupBaseViewModel group, bool isPositive, bool isNegative, bool isVehicle, bool isRotenone)
        {
            
            if (Assay.TitrateCompounds != null)
            {
                foreach (var tc in Assay.TitrateCompounds)
                {
                    if (tc.AllGroupNames.Contains(group.GroupName) && tc.AllGroupNames.Count > 1)
                    {
                        string controlType = "";
                        if (isPositive)
                        {
                            controlType = "Positive";
                        }
                        else if (isNegative)
                        {
                            controlType = "Negative";
                        }
                        else if (isVehicle)
                        {
                            controlType = "Vehicule";
                        }
                        else if (isRotenone)
                        {
                            controlType = "Rotenone";
                        }
                        DialogService.ShowWarning("Control Setting", "This group is used by the Titration and it cannot be set as a " + controlType + " control.", "Ok");
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Only titration assays are checked. For each compound with exactly one group, the group
        /// with that name is tested for the requested control type, and a match warns and returns
        /// true.
        /// </summary>
        public bool CheckIfControlIsUsedByTitrate(bool isPositive, bool isNegative, bool isVehicle, bool isRotenone)
        {
            if (Assay.AssayType != AssayType.Titration)
            {
                return false;
            }
            bool found = false;
            if (Assay.TitrateCompounds != null)
            {
                foreach (var tc in Assay.TitrateCompounds)
                {
                    if (tc.AllGroupNames.Count == 1)
                    {

                        foreach (var g in Assay.Groups)
                        {
                            if (g.GroupName == tc.AllGroupNames[0])
                            {
                                if (isPositive && g.IsPositiveControl)
                                {
                                    found = true;
                                }
                                else if (isNegative && g.IsNegativeControl)
                                {
                                    found = true;
                                }
                                else if (isVehicle && g.IsVehicleControl)
                                {
                                    found = true;
                                }
                                else if (isRotenone && g.IsRotenoneControl)
                                {
                                    found = true;
                                }
                            }


                            if (found)
                            {
                                DialogService.ShowWarning("Control Setting", "This Contol Type is used by the Titration and it cannot be used.", "Ok");
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The first loop looks for another group, compared by Name, that already holds the
        /// requested type; if one exists the user is asked, and Cancel returns true so the caller
        /// stops. Continue, or no clash, leads to the second loop clearing the requested flag from
        /// holders: for positive it stops after the first group cleared, while the other types scan
        /// every group. Returning false tells the caller to set the flag on the target.
        /// </summary>
        public bool CheckForExistingControlGroup(string selectedGroupName, bool isPositive, bool isNegative, bool isVehicle, bool isRotenone)
        {
            bool isGroupAlreadyControl = false;
            string ctrlGroupName = "";
            string ctrlType = "";
            // Confirmation search if group is already set as control.
            foreach (WellGroupBaseViewModel showingGrp in this.Groups)
            {
                if (((showingGrp.Name != selectedGroupName) && showingGrp.IsRotenoneControl) && isRotenone)
                {
                    isGroupAlreadyControl = true;
                    ctrlGroupName = showingGrp.GroupName;
                    ctrlType = "Rot/AA";
                    break;
                }
                else if (((showingGrp.Name != selectedGroupName) && showingGrp.IsPositiveControl) && isPositive)
                {
                    isGroupAlreadyControl = true;
                    ctrlGroupName = showingGrp.GroupName;
                    ctrlType = "Positive";
                    break;
                }
                else if ((showingGrp.Name != selectedGroupName) && showingGrp.IsNegativeControl && isNegative)
                {
                    isGroupAlreadyControl = true;
                    ctrlGroupName = showingGrp.GroupName;
                    ctrlType = "Negative";
                    break;
                }
                else if ((showingGrp.Name != selectedGroupName) && showingGrp.IsVehicleControl && isVehicle)
                {
                    isGroupAlreadyControl = true;
                    ctrlGroupName = showingGrp.GroupName;
                    ctrlType = "Vehicule";

                    break;
                }
            }
            if (isGroupAlreadyControl)
            {
                string message = "The " + ctrlType + " Control type is already used by group: " + ctrlGroupName + ". If you continue, the Control Setting will be removed from group " + ctrlGroupName + "."; 
                if (!DialogService.WarningQuestion("Control Type Setting", message, "Continue", "Cancel", true))
                {
                    return true;
                }

            }
            foreach (WellGroupBaseViewModel showingGrp in this.Groups)
            {
                if ((isPositive && showingGrp.IsPositiveControl))
                {
                    showingGrp.IsPositiveControl = false;
                        break;
                }
                else if (isVehicle && showingGrp.IsVehicleControl)
                {
                    showingGrp.IsVehicleControl = false;

                }
                else if (isNegative && showingGrp.IsNegativeControl)
                {
                    showingGrp.IsNegativeControl = false;
                }
                else if (isRotenone && showingGrp.IsRotenoneControl)
                {
                    showingGrp.IsRotenoneControl = false;
                }
            }
            return false;
        }

        #endregion


        /// <summary>
        /// Set from CSVImportEvent for every assay, since this handler has no assay filter.
        /// </summary>
        private void UpdateCSVImport(bool isImportOn)
        {
            IsImportBusy = isImportOn;
        }
    }
}
