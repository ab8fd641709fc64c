/*
 * Builds a group summary of an assay's plate. Refresh rebuilds a flat list of wells, one per plate
 * well in plate order, and a list of groups in Assay.Groups order. Background groups get the
 * number "B" and the other groups get consecutive numbers from 1, with each well taking the number
 * of the group whose Ordinal matches its own group. Refresh then points each plate well's
 * ParentGroup at the Assay.Groups object with the same Ordinal. Selecting a group marks the wells
 * that share its number.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.Practices.Prism.ViewModel;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Base.ViewModel.Summary
{
    /// <summary>
    /// Row data for the group list. Because this is a struct, a default instance has null strings,
    /// including GroupNumber.
    /// </summary>
    public struct AssayGroup
    {
        public string GroupNumber { get; set; }

        public string GroupName { get; set; }

        /// <summary>
        /// Holds the same array the WellGroup holds, not a copy.
        /// </summary>
        public byte[] WellGroupColor { get; set; }

        public string Injection { get; set; }

        public string Pretreatment { get; set; }

        public string Biomaterial { get; set; }

        public string Xfmedia { get; set; }
    }

    /// <summary>
    /// Well object for the group summary only.
    /// </summary>
    public class AssayWell : NotificationObject
    {
        /// <summary>
        /// Only IsSelected raises change notification. The other properties are set once when the
        /// well is created.
        /// </summary>
        public string GroupName { get; set; }

        public string GroupNumber { get; set; }

        /// <summary>
        /// Points to the group object the plate well had when it was loaded, before
        /// SynchronizeGroupsWithPlateWells replaced it.
        /// </summary>
        public WellGroup Group { get; set; }

        public byte[] WellGroupColor { get; set; }

        public bool IsBackground { get; set; }

        public bool IsPositiveControl { get; set; }

        public bool IsNegativeControl { get; set; }

        public bool IsVehicleControl { get; set; }

        public bool IsRotenoneControl { get; set; }

        private bool _isSelected;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                RaisePropertyChanged(() => IsSelected);
            }
        }
    }

    /// <summary>
    /// Group summary view model. It is created with an assay and filled at construction.
    /// </summary>
    public class AssayGroupSummaryViewModel : AssayBaseViewModel, IDisposable
    {
        public AssayGroupSummaryViewModel(IXfeAssay IXfeAssay)
            : base(IXfeAssay)
        {
            Name = "Group Summary";
            // The collections must exist before Refresh, which clears and fills them.
            Wells = new ObservableCollection<AssayWell>();
            Groups = new ObservableCollection<AssayGroup>();

            Refresh();
        }

        public override void Dispose()
        {
            try
            {
                if (Wells != null)
                {
                    Wells.Clear();
                }

                if (Groups != null)
                {
                    Groups.Clear();
                }

                // base.Dispose is inside the try, so its exceptions are also passed to the
                // handler.
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public void Refresh()
        {
            Wells.Clear();
            Groups.Clear();

            LoadWells();

            // Example: groups [A, background, C] get the numbers "1", "B", "2", because the
            // counter skips background groups.
            var groupCounter = 1;

            foreach (var check in Assay.Groups)
            {
                var newGroup = CreateNewGroup(check.IsBackground ? "B" : groupCounter.ToString(), check);
                Groups.Add(newGroup);

                // Every well is checked against every group. Wells with no group are never matched
                // and keep a null GroupNumber.
                foreach (var w in Wells)
                {
                    if ((w.Group != null) && (w.Group.Ordinal == check.Ordinal))
                    {
                        w.GroupNumber = w.Group.IsBackground ? "B" : groupCounter.ToString();
                    }
                }

                if (!check.IsBackground)
                {
                    groupCounter++;
                }
            }

            SynchronizeGroupsWithPlateWells();
        }

        /// <summary>
        /// Wells with no parent group get an empty name, a null color and every flag false.
        /// GroupNumber is left unset for Refresh to fill.
        /// </summary>
        private void LoadWells()
        {
            foreach (var check in Assay.Plate.Wells)
            {
                Wells.Add(new AssayWell
                {
                    Group = check.ParentGroup,
                    GroupName = check.ParentGroup == null ? string.Empty : check.ParentGroup.GroupName,
                    WellGroupColor = check.ParentGroup == null ? null : check.ParentGroup.GroupColor,
                    IsBackground = check.ParentGroup != null && check.ParentGroup.IsBackground,
                    IsPositiveControl = check.ParentGroup != null && check.ParentGroup.IsPositiveControl,
                    IsNegativeControl = check.ParentGroup != null && check.ParentGroup.IsNegativeControl,
                    IsVehicleControl = check.ParentGroup != null && check.ParentGroup.IsVehicleControl,
                    IsRotenoneControl = check.ParentGroup != null && check.ParentGroup.IsRotenoneControl
                });
            }
        }

        /// <summary>
        /// Makes each plate well share the group object from Assay.Groups with the same Ordinal.
        /// Any exception is swallowed, and the wells changed before it stay changed.
        /// </summary>
        private void SynchronizeGroupsWithPlateWells()
        {
            try
            {
                foreach (var setCheck in Assay.Groups)
                {
                    foreach (var w in Assay.Plate.Wells)
                    {
                        if ((w.ParentGroup != null) && (w.ParentGroup.Ordinal == setCheck.Ordinal))
                        {
                            w.ParentGroup = setCheck;
                        }
                    }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Any missing condition is shown as "N/A".
        /// </summary>
        private AssayGroup CreateNewGroup(string gNumber, WellGroup group)
        {
            return new AssayGroup
            {
                GroupNumber = gNumber,
                GroupName = group.GroupName,
                WellGroupColor = group.GroupColor,
                Biomaterial =
                     group.BioMaterialCondition == null ? "N/A" : group.BioMaterialCondition.ConditionName,
                Injection = group.InjectionCondition == null ? "N/A" : group.InjectionCondition.ConditionName,
                Pretreatment =
                     group.PretreatmentCondition == null ? "N/A" : group.PretreatmentCondition.ConditionName,
                Xfmedia = group.RunningMediaCondition == null ? "N/A" : group.RunningMediaCondition.ConditionName
            };
        }

        public int RowCount
        {
            // Read live from the plate, not taken from the Wells snapshot.
            get { return Assay.Plate.RowCount; }
        }

        public int ColumnCount
        {
            get { return Assay.Plate.ColumnCount; }
        }

        public ObservableCollection<AssayWell> Wells { get; private set; }

        public ObservableCollection<AssayGroup> Groups { get; private set; }

        private AssayGroup _selectedGroup;

        public AssayGroup SelectedGroup
        {
            get { return _selectedGroup; }
            // Marks every well whose GroupNumber equals the selected one. A default AssayGroup has
            // a null number, so it selects the wells with no group. No notification is raised for
            // SelectedGroup itself.
            set
            {
                _selectedGroup = value;
                foreach (var assayWell in Wells)
                {
                    assayWell.IsSelected = (assayWell.GroupNumber == _selectedGroup.GroupNumber);
                }
            }
        }
    }
}
