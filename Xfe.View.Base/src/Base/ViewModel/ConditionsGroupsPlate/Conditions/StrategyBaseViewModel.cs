using Microsoft.Practices.Prism.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows.Controls;
using System.Xml.Serialization;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Presentation.Controls;
using Xfe.View.Base.Events;
using System.Windows;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions
{
    /// <summary>
    /// Base for a strategy's condition list. It rebuilds Conditions from the strategy's own
    /// condition list, so the strategy's list is the source of truth and Conditions is only a
    /// mirror of it.
    /// </summary>
    public abstract class StrategyBaseViewModel:AssayBaseViewModel
    {
        #region .:: Protected ::.

        /// <summary>
        /// Gets the assay strategy.
        /// </summary>
        /// <value>The assay strategy.</value>
        protected StrategyBase AssayStrategy
        {
            get { return _assayStrategy; }
        }

        #endregion .:: Protected ::.

        /// <summary>
        /// Gets the assay strategy backing this view model.
        /// </summary>
        /// <value>The assay strategy.</value>
        public StrategyBase _assayStrategy { get; private set; }

        /// <summary>
        /// The is expanded
        /// </summary>
        private bool _isExpanded;

        /// <summary>
        /// The is import busy.
        /// </summary>
        private bool _isImportBusy = false;

        #region .:: Constructors ::.

        /// <summary>
        /// Initializes a new instance of the <see cref="StrategyBaseViewModel"/> class.
        /// </summary>
        /// <param name="xfeAssay">The XFE assay.</param>
        /// <param name="assayStrategy">The Baseline Strategy.</param>
        protected StrategyBaseViewModel(IXfeAssay xfeAssay, StrategyBase assayStrategy) : base(xfeAssay)
        {
            // Stored before LoadConditions runs at the end of the constructor, because that call
            // reads this field.
            _assayStrategy = assayStrategy;

            Conditions = new System.Collections.ObjectModel.ObservableCollection<ConditionBaseViewModel>();

            NewConditionCommand = new RelayCommand(ExecuteNewCondition, CanNewCondition);

            DuplicationConditionCommand = new RelayCommand(ExecuteDuplicationCondition, CanDuplicationCondition);

            ClearSelectionCommand = new RelayCommand(ExecuteClearSelection, CanClearSelection);

                // Suscribe to a CSV Import
                EventAggregator.GetEvent<CSVImportEvent>().Subscribe(UpdateCSVImport);

            // Subscribe to the event
            this.EventAggregator.GetEvent<StrategyConditionRemovedEvent>().Subscribe(OnConditionRemoved);

            // Runs last, after the commands and subscriptions are in place, so the list starts in
            // step with the strategy.
            LoadConditions();
        }



        /// <summary>
        /// The event carries the strategy that changed, but every instance reloads whatever the
        /// strategy is. Each publish therefore rebuilds the list of every subscribed strategy view
        /// model.
        /// </summary>
        private void OnConditionRemoved(StrategyBase obj)
        {
            LoadConditions();
        }

        #endregion .:: Constructors ::.

        #region .:: Properties ::.

        #region .:: Conditions properties ::.

        /// <summary>
        /// Gets or sets the conditions.
        /// </summary>
        /// <value>The conditions.</value>
        public ObservableCollection<ConditionBaseViewModel> Conditions { get; set; }

        /// <summary>
        /// Gets the number of conditions.
        /// </summary>
        /// <value>The condition count.</value>
        public int ConditionCount
        {
            get
            {
                return Conditions.Count;
            }
        }

        #endregion .:: Conditions properties ::.

        #region .:: Behavior properties ::.

        #region .:: ClearSelectionCommand ::.

        /// <summary>
        /// Gets the clear selection command.
        /// </summary>
        /// <value>The clear selection command.</value>
        public RelayCommand ClearSelectionCommand { get; private set; }

        /// <summary>
        /// Determines whether this instance [can clear selection] the specified arg.
        /// </summary>
        /// <param name="arg">The arg.</param>
        /// <returns><c>true</c> if this instance [can clear selection] the specified arg; otherwise, <c>false</c>.</returns>
        public virtual bool CanClearSelection(object arg)
        {
            bool retVal = false;

            try
            {
                retVal = true;
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

            return retVal;
        }

        /// <summary>
        /// Executes the clear selection.
        /// </summary>
        /// <param name="arg">The arg.</param>
        public virtual void ExecuteClearSelection(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteClearSelection;");

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);

            }
        }

        #endregion .:: ClearSelectionCommand ::.

        #region .:: NewConditionCommand ::.

        /// <summary>
        /// Gets the new condition command.
        /// </summary>
        /// <value>The new condition command.</value>
        public RelayCommand NewConditionCommand { get; private set; }

        /// <summary>
        /// Determines whether this instance [can new condition] the specified arg.
        /// </summary>
        /// <param name="arg">The arg.</param>
        /// <returns><c>true</c> if this instance [can new condition] the specified arg; otherwise, <c>false</c>.</returns>
        public virtual bool CanNewCondition(object arg)
        {
            bool retVal = false;

            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.AddConditionsToAssay))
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
        /// Executes the new condition.
        /// </summary>
        /// <param name="arg">The arg.</param>
        public virtual void ExecuteNewCondition(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteNewCondition;");

                AddCondition();

                // Only a non-empty string argument expands the panel. A null or non-string
                // argument adds the condition and leaves IsExpanded unchanged, although
                // AddCondition(ConditionBase) expands it anyway.
                if (!string.IsNullOrEmpty(arg as string))
                {
                    if (!IsExpanded)
                        IsExpanded = true;
                }

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);

            }
        }

        #endregion .:: NewConditionCommand ::.

        #region .:: DuplicationConditionCommand ::.

        /// <summary>
        /// Gets the duplication condition command.
        /// </summary>
        /// <value>The duplication condition command.</value>
        public RelayCommand DuplicationConditionCommand { get; private set; }

        /// <summary>
        /// Determines whether this instance [can duplicate condition] the specified arg.
        /// </summary>
        /// <param name="arg">The arg.</param>
        /// <returns><c>true</c> if this instance [can duplicate condition] the specified arg; otherwise, <c>false</c>.</returns>
        public virtual bool CanDuplicationCondition(object arg)
        {
            bool retVal = false;

            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.DuplicateConditionsToAssay))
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
        /// Executes the duplicate condition.
        /// </summary>
        /// <param name="arg">The arg.</param>
        public virtual void ExecuteDuplicationCondition(object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteDuplicationCondition;");

                // A non-ConditionBase argument arrives here as null and goes on to the derived
                // DuplicateCondition. Unlike the other commands, failures here are shown to the
                // user instead of only being handled.
                ConditionBase cond = arg as ConditionBase;

                DuplicateCondition(cond);
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);

            }
        }

        /// <summary>
        /// Derived strategies decide how a copy is made and added. They should go through
        /// AddCondition so the mirror list and the event stay in step.
        /// </summary>
        public abstract void DuplicateCondition(ConditionBase condition);

        #endregion .:: DuplicationConditionCommand ::.
        #endregion .:: Behavior properties ::.

        #region .:: Visibility properties ::.

        /// <summary>
        /// Gets a value indicating whether [hide add button].
        /// </summary>
        /// <value><c>true</c> if [hide add button]; otherwise, <c>false</c>.</value>
        public bool HideAddButton
        {
            get
            {
                return false;
            }
        }

        #region .:: IsExpanded ::.

        /// <summary>
        /// Sets or gets if the condition is expanded.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                if (_isExpanded == value)
                    return;

                _isExpanded = value;
                RaisePropertyChanged(() => IsExpanded);
            }
        }

        #endregion .:: IsExpanded ::.
        #endregion .:: Visibility properties ::.

        #region .:: Lock properties ::.

        public bool IsLocked
        {
            get
            {
                // The lock state lives on the strategy itself. The view model keeps no copy, so
                // anything else that changes the strategy's lock is what this getter returns.
                return _assayStrategy.IsLocked;
            }
            set
            {
                if (_assayStrategy.IsLocked == value)
                    return;

                _assayStrategy.IsLocked = value;
                RaisePropertyChanged(() => IsLocked);
            }
        }

        #endregion .:: Lock properties ::.

        #region .:: CSV import properties ::.

        public bool IsImportBusy {
            get
            {
                return _isImportBusy;
            }
            set {
                // Raises the change on every set, even when the value is the same.
                _isImportBusy = value;
                RaisePropertyChanged(() => IsImportBusy);
            }
        }

        /// <summary>
        /// Driven by CSVImportEvent. While it is true, LoadConditions and AddCondition post their
        /// list changes to BeginInvoke instead of applying them at once.
        /// </summary>
        private void UpdateCSVImport(bool isImportOn)
        {
            this.IsImportBusy = isImportOn;
        }

        #endregion .:: CSV import properties ::.

        #endregion .:: Properties ::.

        #region .:: Public ::.

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                // Disposes the child view models before the base, so each condition releases its
                // own resources while this instance is still intact.
                foreach (var condition in this.Conditions)
                {
                    condition.Dispose();
                }

                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Loads the conditions.
        /// </summary>
        protected void LoadConditions()
        {
            // During an import the clear and the adds are posted through BeginInvoke, presumably
            // so the ObservableCollection is changed on its owner thread. Outside an import they
            // run inline.
            if (IsImportBusy)
            {
                BeginInvoke(() =>
                {
                    Conditions.Clear();
                });
            }
            else
            {
                Conditions.Clear();
            }


            // A null strategy or a null condition list leaves Conditions empty; the method does
            // not fail.
            if (_assayStrategy != null && _assayStrategy.Conditions != null)
            {
                foreach (ConditionBase condition in _assayStrategy.Conditions)
                {
                    ConditionBaseViewModel viewModel = GetViewModel(condition);
           
                    // The back reference is set before the view model joins the list, so a child
                    // can reach its strategy as soon as it appears.
                    viewModel.ParentStrategyViewModel = this;

                    if (IsImportBusy)
                    {
                        BeginInvoke(() =>
                        {
                            this.Conditions.Add(viewModel);
                        });
                    }
                    else
                    {
                        this.Conditions.Add(viewModel);
                    }
                   
                }
            }

            // During an import this runs before the posted adds are applied, so the count raised
            // here can be lower than the final one.
            RaisePropertyChanged(() => ConditionCount);
        }

        /// <summary>
        /// Adds the condition.
        /// </summary>
        public virtual void AddCondition()
        {
            // The base only refreshes the count; overrides supply the new condition and call
            // AddCondition(ConditionBase).
            RaisePropertyChanged(() => ConditionCount);
        }

        /// <summary>
        /// Gets the condition default name.
        /// </summary>
        /// <returns>System.String.</returns>
        public virtual string GetNextDefaultConditionName(string prefix)
        {
            // Returns the lowest free number, compared without regard to case. With prefix "C" and
            // existing names "C1" and "c2", the result is "C3". With no conditions the result is
            // "C1".
            int idx = 1;
            while (Conditions.Count > 0
                  && Conditions.Any(y => (prefix + idx.ToString()).Equals(y.ConditionName, StringComparison.OrdinalIgnoreCase)))
            {
                ++idx;
            }

            return prefix + idx.ToString();
        }

        public void AddCondition(ConditionBase condition)
        {
            // The strategy list is changed first. The reload then rebuilds the whole mirror from
            // it, not only the new item.
            _assayStrategy.Conditions.Add(condition);

            if (IsImportBusy)
            {
                BeginInvoke(() =>
                {
                    Conditions.Clear();
                });
            }
            else
            {
                // LoadConditions clears the list again, so this clear has no extra effect on the
                // final contents.
                Conditions.Clear();
            }


            LoadConditions();

            // Expands the panel so the newly added condition is visible.
            this.IsExpanded = true;

            // Publish event
            this.EventAggregator.GetEvent<StrategyConditionRemovedEvent>().Publish(_assayStrategy);
        }

        /// <summary>
        /// Removes the condition.
        /// </summary>
        /// <param name="condition">The condition.</param>
        public void RemoveCondition(ConditionBaseViewModel condition)
        {
            try
            {
                // Guarding with Contains makes a null argument, or a condition not in the
                // strategy, a no-op removal. The reload and the publish still happen in that case.
                if (condition != null && _assayStrategy.Conditions.Contains(condition.Condition))
                {
                    _assayStrategy.Conditions.Remove(condition.Condition);
                }

                LoadConditions();

                // Publish event
                this.EventAggregator.GetEvent<StrategyConditionRemovedEvent>().Publish(_assayStrategy);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);

            }
        }



        #endregion .:: Public ::.

        #region .:: Abstracts ::.

        /// <summary>
        /// Gets the view model.
        /// </summary>
        /// <param name="condition">The condition.</param>
        /// <returns>ConditionBaseViewModel.</returns>
        protected abstract ConditionBaseViewModel GetViewModel(ConditionBase condition);

        #endregion .:: Abstracts ::.

    }
}
