/*
 * Provides one assay design part that shows a group editor next to a conditions editor for the
 * same assay, and widens the conditions area when the group side is covered. Initialize builds
 * both child view models from the assay and subscribes to GroupConditionsCoverEvent. Dispose
 * releases the children, then the base, then that subscription. OnCoverEvent sets
 * IsGroupSideCovered and ConditionsColumnSpan together, and the view is notified of both changes.
 * Widgets come from MEF as lazy imports and are sorted by their metadata ID each time they are
 * read.
 */
using System.Linq;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions;
using Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Groups;
using System.ComponentModel.Composition;
using System;
using System.Collections.Generic;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate
{
    /// <summary>
    /// NonShared makes MEF create a new instance for each import, so each instance needs its own
    /// Initialize and Dispose.
    /// </summary>
    [Export(typeof(GroupsConditionsViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ExportOrderMap("2")]
    public class GroupsConditionsViewModel : AssayBaseViewModel, IAssayDesignPart, IViewModel
    {
        private AssayStrategiesViewModel _variablesAndConditions;
        private AssayGroupsViewModel _groupEditor;
        private bool _isGroupSideCovered = false;

        public GroupsConditionsViewModel()
        {
            Name = "Group Definitions";
        }

        public override void Initialize(IXfeAssay xfeAssay)
        {
            try
            {
                base.Initialize(xfeAssay);
                // Unlike the plate-map editor, this group editor is flagged as used in conditions.
                _groupEditor = new AssayGroupsViewModel(xfeAssay)
                {
                    IsUsedInConditions = true
                };
                _variablesAndConditions = new AssayStrategiesViewModel(xfeAssay);
                // Passing true makes Prism hold a strong reference to this subscriber, so the
                // instance stays reachable until Dispose unsubscribes it.
                bool keepSubscriptionAlive = true;
                EventAggregator.GetEvent<GroupConditionsCoverEvent>().Subscribe(OnCoverEvent, keepSubscriptionAlive);
            }
            catch (Exception e)
            {
                // If construction throws, later fields stay null and the cover subscription is
                // never made.
                ExceptionHelper.HandleException(e);
            }
        }

        public override void Dispose()
        {
            // Steps run in order: children, base, then unsubscribe. An exception at any step goes
            // to ExceptionHelper and skips the steps after it.
            try
            {
                GroupEditor.Dispose();
                VariablesAndConditions.Dispose();
                base.Dispose();
                EventAggregator.GetEvent<GroupConditionsCoverEvent>().Unsubscribe(OnCoverEvent);

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public AssayStrategiesViewModel VariablesAndConditions
        {
            get { return _variablesAndConditions; }
            set
            {
                // Reference equality avoids raising a notification when the same instance is
                // assigned again.
                if (_variablesAndConditions == value) return;
                _variablesAndConditions = value;
                RaisePropertyChanged(() => VariablesAndConditions);
            }
        }

        public AssayGroupsViewModel GroupEditor
        {
            get { return _groupEditor; }
            set
            {
                if (_groupEditor == value) return;
                _groupEditor = value;
                RaisePropertyChanged(() => GroupEditor);
            }
        }

        public bool AutomationMode
        {
            get { return AutomationService.IsRunning; }
        }

        public bool NotAutomationMode
        {
            get { return !AutomationService.IsRunning; }
        }

        /// <summary>
        /// Starts at 1 to match the uncovered state.
        /// </summary>
        int _conditionsColumnSpan = 1;
        public void OnCoverEvent(bool IsCovered)
        {
            IsGroupSideCovered = IsCovered;
            // For example, a covered event (true) sets the span to 3, and an uncovered event
            // (false) sets it back to 1.
            if (IsCovered)
                ConditionsColumnSpan = 3;
            else
                ConditionsColumnSpan = 1;
        }
        public bool IsGroupSideCovered
        {
            get { return _isGroupSideCovered; }
            set
            {
                // Unlike GroupEditor, this setter raises a notification even when the value is
                // unchanged.
                _isGroupSideCovered = value;
                RaisePropertyChanged(() => IsGroupSideCovered);
            }
        }

        public int ConditionsColumnSpan
        {
            get { return _conditionsColumnSpan; }
            set
            {
                _conditionsColumnSpan = value;
                RaisePropertyChanged(() => ConditionsColumnSpan);
            }
        }

        public IViewModel ActiveContent { get; set; }
        public bool ShowWidgetsBar { get { return IsRunningOnDevice; } }
        /// <summary>
        /// The getter depends on MEF having filled _widgets. It returns a newly sorted list on
        /// every read.
        /// </summary>
        [ImportMany(typeof(IWidget))]
        public IEnumerable<Lazy<IWidget, IExportOrderMap>> LazyWidgets
        {
            get { return _widgets.OrderBy(s => s.Metadata.ID).ToList(); }
            set { _widgets = value; }
        }
        public IEnumerable<IWidget> Widgets
        {
            // Reading lazy.Value creates the widget on first access. Lazy caches it, so later
            // reads return the same instance.
            get { return (from lazy in LazyWidgets select lazy.Value).ToList(); }
        }

        private IEnumerable<Lazy<IWidget, IExportOrderMap>> _widgets;
    }
}
