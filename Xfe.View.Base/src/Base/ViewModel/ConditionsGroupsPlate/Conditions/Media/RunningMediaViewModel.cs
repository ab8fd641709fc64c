/*
 * Edits one running-medium record. Most properties read from and write to the wrapped medium
 * model, and they raise change notifications only when the value actually changes. The select
 * command is allowed only when the security service grants the matching permission. Running it
 * with a medium copies that medium's fields in through SetMedia, which also works out a buffer
 * factor. Display switches between PER and PPR and the min/max limits are read from the
 * configuration service on every get. GetModel builds a fresh medium from the current values.
 */
using System;
using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Library;
using System.Linq.Expressions;
using MIRONO.Presentation.Controls;
using Microsoft.Practices.Prism.Logging;
using System.Collections.Generic;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Media
{
    public class RunningMediaViewModel : AssayBaseViewModel
    {
        private readonly BaseDataModel _condition;
        
        #region fields required for cond title user input

        /// <summary>
        /// Condition is always the XFeMedia given to the constructor, so this cast returns that
        /// medium, or null if none was given.
        /// </summary>
        private XFeMedia Model
        {
            get { return Condition as XFeMedia; }
        }

        public BaseDataModel Condition
        {
            get { return _condition; }
        }

        /// <summary>
        /// Writes the name of the underlying condition. SetMedia sets this and MediumName from the
        /// same source name.
        /// </summary>
        public string ConditionName
        {
            get { return _condition.Name; }
            set
            {
                if (_condition.Name == value) return;
                _condition.Name = value;
                RaisePropertyChanged(() => ConditionName);
            }
        }

        #endregion

        #region CTOR AND COMMAND INITIALIZATION

        public RunningMediaViewModel(IXfeAssay xfeAssay, XFeMedia media)
            : base(xfeAssay)
        {
            _condition = media;
            // Create the command.
            SelectMediumCommand = new RelayCommand(ExecuteSelectMediumCommand, CanSelectMediumCommand);
            
            // Both display strings are set only here. A zero value shows "N/A"; otherwise the
            // value is formatted with five decimals, so 0.0123 becomes "0.01230".
            if (Model.BufferCapacity == 0)
                BufferCapacityText = "N/A";
            else
                BufferCapacityText = Model.BufferCapacity.ToString("F5");
           
            if (Model.BufferFactor == 0)
                BufferCapacityText2 = "N/A";
            else
                BufferCapacityText2 = Model.BufferFactor.ToString("F5"); 
        }

        #endregion

        #region SelectMediumCommand

        public RelayCommand SelectMediumCommand { get; private set; }

        public virtual bool CanSelectMediumCommand(object arg)
        {
            var ok = false;
            try
            {
                // A missing security service counts as a denial.
                if (SecurityService == null || !SecurityService.CanDo(Permission.LoadMediaFromRunningMediaList))
                {
                    return false;
                }
                ok = true;
            }
            catch (Exception ex)
            {
                // An exception is logged, and the command stays disabled because ok is still
                // false.
                ExceptionHelper.HandleException(ex);
            }
            return ok;
        }

        public virtual void ExecuteSelectMediumCommand(object arg)
        {
           
            try
            {
                TraceHelper.WriteInfo("ExecuteSelectMediumCommand;");
                // Any argument that is not an XFeMedia, including null, makes this a no-op.
                var itm = arg as XFeMedia;
                if (itm == null) return;
                SetMedia(itm);

                RaisePropertyChanged(() => IsBufferFactorEnabled);

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Copies the selected medium's fields through the property setters, so each changed field
        /// raises its own notification. BufferFactorLookup must be set before
        /// GetBufferFactorDefault runs, because that method reads it. An exception partway through
        /// leaves the fields copied so far in place.
        /// </summary>
        public void SetMedia(XFeMedia itm)
        {
            try
            {
                ConditionName = itm.Name;
                Source = itm.Source;
                Supplements = itm.Supplements;
                LotNumber = itm.LotNumber;
                MediumName = itm.Name;
                PH = itm.PH;               
                BufferCapacity = itm.BufferCapacity;
                BufferFactorLookup = itm.BufferFactorLookup;
                BufferFactor = GetBufferFactorDefault();

                // The computed default is zero unless the assay has run with lookup on. In that
                // case the medium's own buffer factor is used; a computed default of exactly zero
                // also falls back to it.
                if (BufferFactor == 0)
                    BufferFactor = itm.BufferFactor;

            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Builds a new medium from the current values and does not touch the wrapped model.
        /// </summary>
        internal XFeMedia GetModel()
        {
            return new XFeMedia()
            {
                Name = MediumName,
                LotNumber = LotNumber,
                Source = Source,
                PreparedBy = PreparedBy,
                PreparationDate = PreparationDate.GetValueOrDefault().ToUniversalTime(),
                PH = PH,               
                BufferCapacity = BufferCapacity,
                BufferFactor = BufferFactor
            };
        }

        #endregion

        public string MediumName
        {
            get { return Model.MediumName; }
            set
            {
                // A null value is ignored, so MediumName cannot be cleared through this setter.
                if (Model.MediumName == value || value == null) return;
                Model.MediumName = value;
                RaisePropertyChanged(() => MediumName);
            }
        }

        public string LotNumber
        {
            get { return Model.LotNumber; }
            set
            {
                if (Model.LotNumber == value) return;
                Model.LotNumber = value;
                RaisePropertyChanged(() => LotNumber);
            }
        }

        public string Source
        {
            get { return Model.Source; }
            set
            {
                if (Model.Source == value) return;
                Model.Source = value;
                RaisePropertyChanged(() => Source);
            }
        }

        public string PreparedBy
        {
            get { return Model.PreparedBy; }
            set
            {
                if (Model.PreparedBy == value) return;
                Model.PreparedBy = value;
                RaisePropertyChanged(() => PreparedBy);
            }
        }

        public DateTime? PreparationDate
        {
            get { return Model.PreparationDate; }
            set
            {
                if (Model.PreparationDate == value) return;
                // Assigning null stores default(DateTime), so a later get returns that value and
                // not null.
                Model.PreparationDate = value.GetValueOrDefault();
                RaisePropertyChanged(() => PreparationDate);
            }
        }
    
        public string Supplements
        {
            get { return Model.Supplements; }
            set
            {
                if (Model.Supplements == value) return;
                Model.Supplements = value;
                RaisePropertyChanged(() => Supplements);
            }
        }

        public decimal PH
        {
            get { return Model.PH; }
            set
            {
                if (Model.PH == value) return;
                Model.PH = value;
                RaisePropertyChanged(() => PH);
            }
        }

        public Boolean HasNotRun
        {
            get { return !HasRun; }
        }

        public bool ShowPER
        {
            // Reads the configuration on every get. ShowPER and ShowPPR are always opposite, so
            // exactly one is true.
            get { return !ConfigurationService.Get<bool>(ConfigurationSetting.IsPPR); }
        }
        public bool ShowPPR
        {
            get { return !ShowPER; }
        }

        public bool ShowPERValue
        {
            get { return ShowPER; }
        }

        public bool ShowPPRValue
        {
            get { return ShowPPR; }
        }

        public bool ShowBFNA
        {
            // True only in PPR mode when the medium's buffer capacity is zero.
            get { return ShowPPR && Model.BufferCapacity == 0; }
        }

        /// <summary>
        /// Always true. It is still re-raised after a medium is selected so bindings refresh.
        /// </summary>
        public bool IsBufferFactorEnabled
        {
            get
            {
                return true;
            }
        }

        #region BufferCapacity

        public decimal BufferCapacity
        {
            get { return Model.BufferCapacity; }
            set
            {
                if (Model.BufferCapacity == value) return;
                Model.BufferCapacity = value;
                RaisePropertyChanged(() => BufferCapacity);
            }
        }

        public decimal BufferCapacityMax
        {
            get { return ConfigurationService.Get<decimal>(ConfigurationSetting.BufferCapacityMax); }
        }

        public decimal BufferCapacityMin
        {
            get { return ConfigurationService.Get<decimal>(ConfigurationSetting.BufferCapacityMin); }
        }

        private string _bufferCapacityText;
        public string BufferCapacityText
        {
            get { return _bufferCapacityText; }
            set
            {
                // Unlike the model-backed setters, this raises a notification even when the value
                // is the same.
                _bufferCapacityText = value;
                RaisePropertyChanged(() => BufferCapacityText);
            }
        }

        private string _bufferCapacityText2;
        public string BufferCapacityText2
        {
            get { return _bufferCapacityText2; }
            set
            {
                _bufferCapacityText2 = value;
                RaisePropertyChanged(() => BufferCapacityText2);
            }
        }

        #endregion

        #region BufferFactor

        public decimal BufferFactor
        {
            get { return Model.BufferFactor; }
            set
            {
                if (Model.BufferFactor == value) return;
                Model.BufferFactor = value;
                RaisePropertyChanged(() => BufferFactor);
            }
        }

        public bool BufferFactorLookup
        {
            get { return Model.BufferFactorLookup; }
            set
            {
                if (Model.BufferFactorLookup == value) return;
                Model.BufferFactorLookup = value;
                RaisePropertyChanged(() => BufferFactorLookup);
            }
        }

        public decimal BufferFactorMax
        {
            get { return ConfigurationService.Get<decimal>(ConfigurationSetting.BufferFactorMax); }
        }

        public decimal BufferFactorMin
        {
            get { return ConfigurationService.Get<decimal>(ConfigurationSetting.BufferFactorMin); }
        }

        #endregion

        /// <summary>
        /// Local view state only; it is not stored on the medium.
        /// </summary>
        private bool _IsExpanded;

        public bool IsExpanded
        {
            get { return _IsExpanded; }
            set
            {
                _IsExpanded = value;
                RaisePropertyChanged(()=> IsExpanded);
            }
        }

        /// <summary>
        /// Returns zero unless the assay has run and lookup is on; in that case the assay's buffer
        /// factor is cast to decimal.
        /// </summary>
        internal decimal GetBufferFactorDefault()
        {
            var value = 0.0M;
            if (HasRun && BufferFactorLookup)
            {
                value = (decimal)(Assay).GetBufferFactor();
            }
            return value;
        }      
    }
}
