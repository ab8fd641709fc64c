/*
 * Holds the list of conditions a well group can choose from for one strategy and keeps it in step
 * with that strategy. The constructor fills the list at once. It is refilled whenever a
 * condition-removed or name-change event names the same strategy, and Dispose removes both
 * subscriptions. Subclasses supply the placeholder entry and decide how the selection maps onto
 * their own slot of the well group.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xfe.View.Base.Events;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Groups
{
    public abstract class WellGroupConditionSelectionViewModel : AssayBaseViewModel, IDisposable
    {
        private readonly ObservableCollection<ConditionBase> _conditions;
        private readonly StrategyBase _strategy;
        private readonly WellGroup _wellGroup;

        protected WellGroupConditionSelectionViewModel(IXfeAssay IXfeAssay, StrategyBase strategy, WellGroup wellGroup) : base(IXfeAssay)
        {
            _strategy = strategy;
            _wellGroup = wellGroup;
            _conditions = new ObservableCollection<ConditionBase>();
            // This runs before the subclass constructor body, so the subclass's overridden members
            // are called before it sets Icon or the editable flag.
            UpdateConditions(strategy);
        }

        public ObservableCollection<ConditionBase> Conditions => _conditions;

        public WellGroup WellGroup => _wellGroup;

        public bool IsLocked =>
            SelectedCondition != null && SelectedCondition.IsLocked;

        public abstract ConditionBase InitialCondition { get; }

        public abstract ConditionBase SelectedCondition { get; set; }

        protected override void InitializeEvents()
        {
            bool keepAlive = true;
            // Both handlers are subscribed with keepAlive set to true and are removed again in
            // Dispose.
            EventAggregator.GetEvent<StrategyConditionRemovedEvent>()
                .Subscribe(UpdateConditions, keepAlive);

            EventAggregator.GetEvent<StrategyNameChangeEvent>()
                .Subscribe(UpdateConditions, keepAlive);

            base.InitializeEvents();
        }

        public string ConditionName => SelectedCondition.ConditionName;

        public override void Dispose()
        {
            try
            {
                EventAggregator.GetEvent<StrategyConditionRemovedEvent>().Unsubscribe(UpdateConditions);
                EventAggregator.GetEvent<StrategyNameChangeEvent>().Unsubscribe(UpdateConditions);
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// For a strategy with conditions B and A, the list becomes the placeholder, A, B.
        /// </summary>
        private void UpdateConditions(StrategyBase strat)
        {
            if (strat == _strategy)
            {
                _conditions.Clear();
                _conditions.Add(InitialCondition);
                if (_strategy.Conditions != null)
                {
                    foreach (var condition in _strategy.Conditions.OrderBy(p => p.ConditionName).ToList())
                    {
                        _conditions.Add(condition);
                    }
                }

                // If the getter finds no match, a fresh placeholder is assigned. The subclass
                // setter stores it on the well group and raises the notices.
                SelectedCondition = SelectedCondition ?? InitialCondition;
                RaisePropertyChanged(() => Conditions);
                RaisePropertyChanged(() => SelectedCondition);
            }
        }

        private bool _editable = true;
        public bool ConditionEditable
        {
            get => _editable;
            set => _editable = value;
        }
    }
}
