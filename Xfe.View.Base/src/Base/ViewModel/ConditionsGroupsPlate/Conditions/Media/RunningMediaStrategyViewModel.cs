/*
 * Builds the conditions of the assay-media strategy in four ways: by hand, from an imported file
 * row, from a given name, or by copying an existing condition. Each new medium gets either a
 * buffer capacity or a buffer factor from configuration. ShowPER and ShowPPR read that setting on
 * every access, so a change in configuration affects the next condition built. Each built
 * condition goes through the AddCondition overload, and GetViewModel wraps each condition in a
 * RunningMediaConditionViewModel for editing.
 */
using System;
using MIRONO.Client.Domain.Assay.Groups.Conditions;
using MIRONO.Client.Domain.Assay.Strategies;
using MIRONO.Client.Domain.Library;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Base.ViewModel.ConditionsGroupsPlate.Conditions.Media
{
    /// <summary>
    /// View model for the assay-media strategy; the reporting setting chooses between buffer
    /// capacity and buffer factor for new media.
    /// </summary>
    public class RunningMediaStrategyViewModel : StrategyBaseViewModel
    {
        /// <summary>
        /// The assay parameter is named after its interface type and is passed straight to the base
        /// constructor.
        /// </summary>
        public RunningMediaStrategyViewModel(IXfeAssay IXfeAssay, RunningMediaStrategy assayStrategy)
            : base(IXfeAssay, assayStrategy)
        {
            Icon = "Media_Icon";
            Name = "Assay Media";
        }

        protected override ConditionBaseViewModel GetViewModel(ConditionBase condition)
        {
            // A condition of any other type reaches the condition view model constructor as null,
            // because of the as cast.
            return new RunningMediaConditionViewModel(Assay, condition as RunningMediaCondition);
        }

        /// <summary>
        /// PER and PPR are mutually exclusive and follow the UsePPRinReports setting, so exactly
        /// one branch below always runs.
        /// </summary>
        public bool ShowPER { get { return !ConfigurationService.Get<bool>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.UsePPRinReports); } }
        public bool ShowPPR { get { return !ShowPER; } }


        /// <summary>
        /// Stays null until AdvancedSettings is first read.
        /// </summary>
        Xfe.View.Base.ViewModel.Summary.AdvancedSettingsViewModel _advancedSettings;
        public Xfe.View.Base.ViewModel.Summary.AdvancedSettingsViewModel AdvancedSettings
        {
            get
            {
                // Created and initialized with the assay on first read only.
                if (_advancedSettings == null)
                {
                    _advancedSettings = new Xfe.View.Base.ViewModel.Summary.AdvancedSettingsViewModel();
                    _advancedSettings.Initialize(Assay);
                }
                return _advancedSettings;
            }
        }

        public override void AddCondition()
        {
            // The generated default name is taken before the medium is added, so the count
            // GetNextDefaultConditionName uses doesn't yet include this condition.
            var runningMediaCondition = new RunningMediaCondition()
            {
                ConditionName = GetNextDefaultConditionName("Assay Media ")
            };
            // The new condition starts with exactly one blank medium that carries only the
            // configured buffer value.
            if (ShowPPR)
            {
                runningMediaCondition.RunningMedia.Add(new XFeMedia() { BufferCapacity = ConfigurationService.Get<decimal>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.DefaultBufferCapacity) });
            }
            else if (ShowPER)
            {
                runningMediaCondition.RunningMedia.Add(new XFeMedia() { BufferFactor = ConfigurationService.Get<decimal>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.BufferFactorWetDry) });
            }

            // The new condition goes to the overload first, and then the parameterless base method
            // runs; the CSV and default adds use the same order.
            AddCondition(runningMediaCondition);
            base.AddCondition();
        }

        /// <summary>
        /// A null row throws at the first property read, before anything is added.
        /// </summary>
        public RunningMediaCondition AddCSVCondition(GroupData media)
        {
            // The default name is always generated, even when the row supplies a name that
            // replaces it.
            string name = GetNextDefaultConditionName("Assay Media ");
            if (!string.IsNullOrEmpty(media.MediaName))
            {
                // A name taken from the file is not checked for uniqueness against existing
                // conditions.
                name = media.MediaName;
            }

            // The row's name goes only to the condition, so the medium's own Name stays unset
            // here.
            var newMedia = new XFeMedia()
            {
                MediumName = media.MediaType,
                LotNumber = media.MediaLot,
                Source = media.MediaSource,
                PreparedBy = media.MediaPreparedBy,
            
                Supplements = media.MediaSupplements
            };
            if (!string.IsNullOrEmpty(media.MediaPrepDate))
            {
                // Convert.ToDateTime and ToDecimal parse with the current culture and throw on
                // text that doesn't parse; empty fields leave the defaults.
                newMedia.PreparationDate = Convert.ToDateTime(media.MediaPrepDate);
            }
            // If this parse or the date parse throws, nothing has been added yet, so the strategy
            // is left unchanged.
            if (!string.IsNullOrEmpty(media.Media_pH))
            {
                newMedia.PH = Convert.ToDecimal(media.Media_pH);
            }
            // The buffer value from the file row is not read; it always comes from configuration.
            if (ShowPPR)
            {
                newMedia.BufferCapacity = ConfigurationService.Get<decimal>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.DefaultBufferCapacity);
            }
            else if (ShowPER)
            {
                newMedia.BufferFactor = ConfigurationService.Get<decimal>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.BufferFactorWetDry);
            }
            var runningMediaCondition = new RunningMediaCondition()
            {
                ConditionName = name
            };
            // The condition holds only this one parsed medium.
            runningMediaCondition.RunningMedia.Add(newMedia);

            AddCondition(runningMediaCondition);
            base.AddCondition();

            return runningMediaCondition;
        }

        public RunningMediaCondition AddDefaultCondition(string mediaName)
        {
            // Besides the buffer value, the medium has only default fields.
            var newMedia = new XFeMedia();
            if (ShowPPR)
            {
                newMedia.BufferCapacity = ConfigurationService.Get<decimal>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.DefaultBufferCapacity);
            }
            else if (ShowPER)
            {
                newMedia.BufferFactor = ConfigurationService.Get<decimal>(MIRONO.Infrastructure.Interfaces.Services.ConfigurationSetting.BufferFactorWetDry);
            }
            // The name is used as given, with no default for an empty value and no uniqueness
            // check.
            var runningMediaCondition = new RunningMediaCondition()
            {
                ConditionName = mediaName
            };
            runningMediaCondition.RunningMedia.Add(newMedia);

            AddCondition(runningMediaCondition);
            base.AddCondition();

            return runningMediaCondition;
        }

        /// <summary>
        /// Only a RunningMediaCondition is copied; null media entries are skipped. Unlike the other
        /// adds, base.AddCondition() isn't called.
        /// </summary>
        public override void DuplicateCondition(ConditionBase condition)
        {
            var oldCondition = condition as RunningMediaCondition;
            if (oldCondition != null)
            {
                // The name comes from the source condition's name, and GetNewName then makes it
                // unique by appending "*".
                var newMediaCondition = new RunningMediaCondition()
                {
                    ConditionName = GetNewName(condition.ConditionName)
                };

                foreach (var media in oldCondition.RunningMedia)
                {
                    if (media != null)
                    {
                        // Each medium is copied field by field into a new object, so the duplicate
                        // doesn't share XFeMedia instances with the source. ModifiedBy and
                        // ModifiedOn are not copied.
                        var newMedia = new XFeMedia
                        {
                            Name = media.Name,
                            LotNumber = media.LotNumber,
                            MediumName = media.MediumName,
                            PreparationDate = media.PreparationDate,
                            PreparedBy = media.PreparedBy,
                            Source = media.Source,
                            Supplements = media.Supplements,
                            PH = media.PH,
                            BufferCapacity = media.BufferCapacity,
                            BufferFactor = media.BufferFactor,
                            BufferFactorLookup = media.BufferFactorLookup,
                        };
                        newMediaCondition.RunningMedia.Add(newMedia);
                    }
                }
                // A source condition with no media, or only null media, still produces an empty
                // duplicate.
                AddCondition(newMediaCondition);
            }
        }

        /// <summary>
        /// Appends "*" until the name is unique among media conditions, e.g. "Assay Media 1*"
        /// becomes "Assay Media 1**" when the first is taken.
        /// </summary>
        private string GetNewName(string name)
        {
            // Always appends at least one "*", so a copy never keeps its source's exact name.
            string newName = name + "*";

            // This scans the assay's own media strategy conditions, so Assay.AssayStrategies must
            // be set.
            foreach (var condition in Assay.AssayStrategies.RunningMediaStrategy.Conditions)
            {
                if (condition.ConditionName == newName)
                {
                    // After the recursion returns a longer name, the loop goes on to compare the
                    // remaining conditions against that new name.
                    newName = GetNewName(newName);
                }
            }

            return newName;
        }
    }
}
