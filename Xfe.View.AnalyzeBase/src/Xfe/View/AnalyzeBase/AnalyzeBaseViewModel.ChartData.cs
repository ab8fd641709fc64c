/*
 * Builds and refreshes the chart series collections that this analysis view model shows per group
 * and per well, and reacts to assay events for normalization, well flags and group reassignment.
 * Group series are created once per group ordinal and filled from CalculatedData. Well series are
 * keyed by channel and filled from a dictionary of points. Most entry points check NeedInvoke and
 * re-queue themselves through BeginInvoke before touching shared collections, several of them
 * under LockObject. Injection instructions become display periods whose start times come from the
 * assay command history, or are estimated when no matching command exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;
using DataQCTestBase;
using Microsoft.Practices.Prism;
using Microsoft.Win32;
using Xfe.View.AnalyzeBase.ViewModel;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay.Data;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Client.Domain.Controls;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Views;
using MIRONO.Presentation.Infrastructure.Model;
using DataPoint = MIRONO.Client.Domain.Assay.Data.DataPoint;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace Xfe.View.AnalyzeBase
{
	public abstract partial class AnalyzeBaseViewModel : MIRONO.Presentation.Controls.ViewModelBase, MIRONO.Infrastructure.Interfaces.Views.IViewControl, MIRONO.Infrastructure.Interfaces.Views.IXfePlateGrid, MIRONO.Client.Domain.Controls.ISecondaryWellRateData
	{
		/// <summary>
		/// Makes sure groupData holds one series per group ordinal found among _wells, then fills
		/// the series with group points and rebuilds the baseline candidate list from
		/// GroupRateData. When removeUnsedGroups is true, a group whose wells are all excluded
		/// loses its series instead of gaining one. Errors for a single well are handled inside the
		/// loop, so the remaining wells are still processed.
		/// </summary>
		protected virtual void UpdateGroupData(ObservableCollection<IChartGroup> groupData, CalculatedData data, bool removeUnsedGroups = false)
		{
			// When NeedInvoke is true, the same call is queued through BeginInvoke with the same
			// arguments and this call returns without doing any work.
			if (NeedInvoke)
			{
				BeginInvoke(new Action(() => this.UpdateGroupData(groupData, data, removeUnsedGroups)));
				return;
			}

			try
			{
				lock (LockObject)
				{
					foreach (IWellViewModel well in _wells)
					{
						try
						{
							if (well == null || well.Group == null)
								continue;

							// Collects every well that shares this well's group ordinal, so
							// exclusion is judged over the whole group and not over a single well.
							var wells = _wells.Where(w => w.Group != null && w.Group.Ordinal == well.Group.Ordinal).ToList();

							if (removeUnsedGroups)
							{
								if (wells.All(w => w.IsExcluded))
								{
									if (groupData.Any(g => g.Key == well.Group.Ordinal))
									{
										// Walks backwards so that RemoveAt does not shift entries
										// that have not been checked yet, and removes every entry
										// with this key, duplicates included.
										for (var i = groupData.Count - 1; i >= 0; i--)
										{
											var cur = groupData[i];
											if (cur != null)
											{
												if (cur.Key == well.Group.Ordinal)
												{
													groupData.RemoveAt(i);
												}
											}
										}
									}

									continue;
								}
							}

							// A series already exists for this ordinal, so later wells of the same
							// group add nothing.
							if (groupData.Any(g => g.Key == well.Group.Ordinal))
								continue;

							var group = new WellGroupViewModel(Assay, well.Group, false)
							{
								Key = well.Group.Ordinal,
								Tag = well.WellText,
								GroupName = well.Group.GroupName,
								GroupColor = well.Group.GroupColor,
								IsExcluded = wells.All(w => w.IsExcluded)
							};

							// Keeps the selection state that the matching group in GroupRateData
							// already had, so a rebuild does not clear what the user selected.
							var existingGroup = GroupRateData.FirstOrDefault(g => g.WellGroup.Ordinal == well.Group.Ordinal);
							if (existingGroup != null)
								group.IsSelected = existingGroup.IsSelected;

							groupData.Add(group);
						}
						catch (Exception ex)
						{
							ExceptionHelper.HandleException(ex);
						}
					}
				}

				// Runs outside the lock, after all series exist, so every group present in
				// groupData can receive its points.
				AddDataToGroup(groupData, data);

			    int savedIndex = -1;
			    int numbaseline = 0;
                // Remembers the ordinal of the group that was the baseline in the previous
                // candidate list. The list is rebuilt below and the flag is restored by ordinal,
                // because the group objects may differ.
                if (_availableBaseLineGroups.Count > 0)
                {
                    foreach (IChartGroup group in _availableBaseLineGroups)
                    {
                        if (group.IsBaseline)
                        {
                            savedIndex = group.Ordinal;
                            break;
                        }

                        numbaseline++;
                    }
                }

                _availableBaseLineGroups.Clear();

			    bool hasBaseline = false;
                // Only groups that are not background can be baseline candidates. For example, if
                // group 3 was the baseline before and is still present and not background, it is
                // flagged again.
                foreach (IChartGroup group in GroupRateData)
                {
                    if (!group.IsBackground)
                    {
                        if (savedIndex >= 0 &&  group.Ordinal == savedIndex)
                        {
                            group.IsBaseline = true;
                            hasBaseline = true;
                        }
                            
                        _availableBaseLineGroups.Add(group);
                    }
                }

                // No earlier baseline was found or restored, so bindings on BaselineMode and
                // BaselineState are told to read their values again.
                if (!hasBaseline)
                {
                    RaisePropertyChanged(() => BaselineMode);
                    RaisePropertyChanged(() => BaselineState);
                }
            }
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}

		/// <summary>
		/// Refills each series that has a Data collection with the points whose SeriesID equals the
		/// series Key, across every measurement period. Null data or data whose source is not a
		/// group leaves the series as they are. Exceptions are only written to the trace log.
		/// </summary>
		private void AddDataToGroup(IEnumerable<IChartGroup> groupData, CalculatedData data)
		{
			try
			{
				if (data == null)
					return;

				if (data.SourceType != SourceType.Group)
					return;

				foreach (var group in groupData)
				{
					if (group.Data != null)
					{
						// Clears first so that repeated calls replace the points rather than
						// appending them.
						group.Data.Clear();

						foreach (var period in data.Keys)
						{
							foreach (var point in data[period].Where(point => @group.Key == point.SeriesID))
							{
								@group.Data.Add(new DataPoint(point.SeriesID, point.MeasurementPeriod, point.Data1, point.Data2, point.DataError1, point.DataError2, -1, "", point.Valid, false));
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				TraceHelper.WriteInfo("AddDataToGroup; Exception {0}", ex.Message);
			}
		}

         /// <summary>
         /// Ensures one series per well, keyed by the well's channel, and updates exclusion on
         /// series that already exist. The points are then loaded through RefreshWellData and the
         /// parameterless UpdateWellData overload is called.
         /// </summary>
         protected void UpdateWellData(ObservableCollection<IChartGroup> groupData, Dictionary<int, List<DataPoint>> dataPoints)
        { 
            lock(LockObject)
            { 
            foreach (var well in _wells)
            {
                var isExcluded = well.IsExcluded;
                // For oxygen-based rate types a well also counts as excluded when its O2 LED
                // calibration at the well's row and column failed. Acidification-type calculations
                // check the pH calibration instead. Other calculation types keep the well's own
                // exclusion flag.
                if ((SelectedDataType.CalculationType == CalculationType.Ocr) || (SelectedDataType.CalculationType == CalculationType.ExtracellularFluxRate))
                {
                    if (Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[well.RowIndex][well.ColumnIndex] == CalibrationQuality.Failed)
                        isExcluded = true;
                }
                else if ((SelectedDataType.CalculationType == CalculationType.AcidificationRate) || (SelectedDataType.CalculationType == CalculationType.EcarRate) || (SelectedDataType.CalculationType == CalculationType.PHSlope) || (SelectedDataType.CalculationType == CalculationType.BufferFactor))
                {
                    if (Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[well.RowIndex][well.ColumnIndex] == CalibrationQuality.Failed)
                        isExcluded = true;
                }

                try
                {
					
					if (groupData.All(g => g.Key != well.Channel))
					{
						WellGroupViewModel group = new WellGroupViewModel(Assay, well.Group, false)
						{
							Key = well.Channel,
							Tag = well.WellText,
							GroupName = well.Group == null ? "" : well.Group.GroupName,
							GroupColor = well.Group == null ? new byte[3] : well.Group.GroupColor,
							IsExcluded = isExcluded,
							IsSelected = well.IsSelected
						};
						group.Wells.Add(well);

						groupData.Add(group);

					}
					else
					{
						if (groupData[well.Channel].IsExcluded != isExcluded)
							groupData[well.Channel].IsExcluded = isExcluded;
					}
					
                    
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }
            }
            }

            RefreshWellData(groupData, dataPoints);
            UpdateWellData();
        }

        /// <summary>
        /// Replaces the points of each well series whose Key matches a dictionary key. Keys with no
        /// matching series are skipped, and series with no key in the dictionary keep their old
        /// points.
        /// </summary>
        private void RefreshWellData(ObservableCollection<IChartGroup> wells, Dictionary<int, List<DataPoint>> dataPoints)
        {
            if (NeedInvoke)
            {
                BeginInvoke(new Action(() => this.RefreshWellData(wells, dataPoints)));
                return;
            }

            lock (LockObject)
            {
				foreach (var i in dataPoints.Keys)
				{
					var wellGroup = wells.FirstOrDefault(g => g.Key == i);
					if (wellGroup != null)
					{
						wellGroup.Data.Clear();
						wellGroup.Data.AddRange(dataPoints[i]);
					}
				}
            }
        }

        /// <summary>
        /// Rebuilds the group list for GroupRateData, leaving groups whose wells are all excluded
        /// in place because removeUnsedGroups keeps its default of false.
        /// </summary>
        protected virtual void UpdateGroupList(CalculatedData data)
        {
            if (NeedInvoke)
            {
                BeginInvoke(new Action(() => this.UpdateGroupList(data)));
                return;
            }

                UpdateGroupData(GroupRateData, data);
        }


        /// <summary>
        /// Same matching rule as AddDataToGroup, by SeriesID equal to the group Key. This version
        /// does not check the source type or whether Data is null, and it passes exceptions to
        /// ExceptionHelper.
        /// </summary>
        protected virtual void AddGroupDataToGroup(ObservableCollection<IChartGroup> groupData, CalculatedData data)
        {
            if (NeedInvoke)
            {
                BeginInvoke(new Action(() => this.AddGroupDataToGroup(groupData, data)));
                return;
            }

			try
			{
				foreach (var group in groupData)
				{
					group.Data.Clear();
					foreach (var period in data.Keys)
					{
						foreach (IDataPoint point in data[period].Where(point => group.Key == point.SeriesID))
						{
							group.Data.Add(new DataPoint(point.SeriesID, point.MeasurementPeriod, point.Data1, point.Data2, point.DataError1, point.DataError2, -1, "", point.Valid, false));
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
        /// Fills each series with the points of every well that belongs to the group given by the
        /// series Key, looked up in _levelCalculationService.WellsByGroup. A key that is missing
        /// from that map throws, and the exception is passed to ExceptionHelper.
        /// </summary>
        protected virtual void AddWellDataToGroup(ObservableCollection<IChartGroup> wellData, CalculatedData data)
        {
			if (NeedInvoke)
			{
				BeginInvoke(new Action(() => AddWellDataToGroup(wellData, data)));
				return;
			}

			try
			{
				foreach (IChartGroup group in wellData)
				{
					group.Data.Clear();
					foreach (int period in data.Keys)
					{
						foreach (IDataPoint point in data[period].Where(d=>_levelCalculationService.WellsByGroup[group.Key].Contains(d.SeriesID)).ToList())
						{
							group.Data.Add(new DataPoint(point.SeriesID, point.MeasurementPeriod, point.Data1, point.Data2, point.DataError1, point.DataError2, -1, "", point.Valid, false));
						}
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
        }

		protected virtual void DataTypeChanged()
		{
		}

        protected virtual void OnDataSelectionChange()
        {
        }

        protected virtual void CalculateCvMeanValues()
        {
			try
			{
				if (IsInitialized && _groupRateCalculationService != null)
				{
					// The service receives the selected measurement number minus one, so
					// measurement 3 is sent as period 2.
					_groupRateCalculationService.MeasurementPeriod = SelectedMeasurementNumber - 1;
					_groupRateCalculationService.CalculateCvMeanValues(OnCvMeanData);
				}
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
        }

        /// <summary>
        /// Callback from the calculation service. Entry i supplies the standard deviation (Item1)
        /// and the mean (Item2) for GroupRateData[i]. Null entries and entries beyond the end of
        /// GroupRateData are skipped.
        /// </summary>
        private void OnCvMeanData(List<Tuple<double, double>> data)
        {
            if (data == null) return;
            for (int i = 0; i < data.Count; i++)
            {
                if (data[i] != null)
                {
                    if (GroupRateData.Count > i)
                    {
                        GroupRateData[i].GroupSD = data[i].Item1;
                        GroupRateData[i].GroupMean = data[i].Item2;
                    }
                }
            }
        }

        private void OnAssayNormalizationValuesChanged(Tuple<string, string, List<double>, double, List<double>, List<double>> e)
        {
            try
            {
                // Ignores events for other assays by comparing the assay Guid with Item1. A null
                // label in Item2 means normalization was removed, so the values are cleared and
                // normalization is turned off.
                if (Assay != null && Assay.Guid == e.Item1)
                {
                    if (e.Item2 == null)
                    {
                        NormalizationValues.Clear();
                        IsNormalized = false;
                    }
                    else
                    {
                        NormalizationLabel = e.Item2;
                        _normalizationFactor = e.Item4;
                        SetNormalizationValues(e.Item3);
                    }

                    // Runs in both branches, so the wells show the new normalization state whether
                    // it was set or cleared.
                    RefreshWellNormalizationStatus();
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        public virtual void OnAssayWellFlagChanged(AssayWellFlagChangedEventArgs args)
        {
            if (Assay == null) return;

            // Only events whose file name matches the loaded assay are applied.
            if (args.AssayFileName != Assay.FileName) return;

            try
            {
                if (args.Status == Flag.Set)
                    SetFlag(args.WellId, true);
                else
                    SetFlag(args.WellId, false);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Applies each reassignment in the event to the calculation service and then to this view
        /// model. The three lists are read in parallel by index, and a single Refresh follows once
        /// all of them are applied.
        /// </summary>
        public virtual void OnAssayWellAssignmentChanged(AssayWellAssignmentChangedEventArgs args)
        {
            try
            {
                if (Assay == null) return;
                if (args.AssayFileName != Assay.FileName)
                    return;

                if (DataQCTestServiceProvider != null)
                {
                    // Clears the current assay name on the QC provider whenever well assignments
                    // change.
                    DataQCTestServiceProvider.CurrentAssayName = "";
                }

                for (int i = 0; i < args.WellIndex.Count; ++i)
                {
                    if (CalculationService != null)
                        CalculationService.ChangeWellGroupAssignement(args.PreviousGroupOrdinal[i], args.GroupOrdinal[i], args.WellIndex[i]);

                    ChangeWellGroupAssignement(args.PreviousGroupOrdinal[i], args.GroupOrdinal[i], args.WellIndex[i]);
                }

                Refresh();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// Replaces the normalization values and tells bindings that CanNormalize may have changed.
        /// Refresh runs before IsNormalized is recomputed, so only a view that was already
        /// normalized redraws with the new values. An empty or null list leaves normalization off.
        /// </summary>
        public virtual void SetNormalizationValues(List<double> values)
        {
            try
            {
                NormalizationValues.Clear();
                if (values != null) NormalizationValues.AddRange(values);
                RaisePropertyChanged(() => CanNormalize);
                if (IsNormalized) Refresh();
                IsNormalized = NormalizationValues.Count > 0;
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        /// <summary>
        /// Turns an injection instruction into a display period named after the instruction, or
        /// after its first port when it has no name. The period gets a computed start time and a
        /// tooltip listing the reagents per port. It is added to the injection list, the
        /// measurement period list and the baseline points.
        /// </summary>
        protected void AddNewInjectionInstruction(InjectionInstruction instruction, int displayIndex, ref double estimatedStartTime)
        {
            string name = "";
            if (string.IsNullOrEmpty(instruction.InstructionName))
            {
                name = instruction.AssociatedPorts[0].ToString();
            }
            else
            {
                name = instruction.InstructionName;
            }

            InjectionDisplayPeriod info = new InjectionDisplayPeriod
            {
                ProtocolIndex = instruction.Position,
                CycleCommand = -1,
                Port = (int)instruction.AssociatedPorts[0],
                DisplayName = name,
                DisplayIndex = displayIndex,
                IndexPosition = 0,
                Name = name,
                Start = estimatedStartTime,
                Duration = 0.2,
                HasOccurred = true,
                Tag = "Injection",
                IsInjection = true
            };

            bool isEstimated;
            // Replaces the provisional start from estimatedStartTime. That provisional value is
            // kept only when no history command or earlier period can be found.
            info.Start = GetInjectionStart(info, out isEstimated);

            // The tooltip begins with the start in minutes to two decimals, for example "12.35
            // (est)" when the time was estimated.
            string tip = info.Start.ToString("F2") + (isEstimated ? " (est)" : "") + "\n";

            foreach (var port in instruction.AssociatedPorts)
            {
                tip += "PORT " + port.ToString() + "\n----------\n";

                foreach (var group in Assay.Groups)
                {
                    // Groups with no injection condition, no injections, or the condition named
                    // "No Injections" add nothing to the tooltip. Each other group adds its
                    // condition name and then the reagents injected through the current port.
                    if (group.InjectionCondition != null &&
                        group.InjectionCondition.Injections != null &&
                        group.InjectionCondition.ConditionName != "No Injections")
                    {
                        tip += group.InjectionCondition.ConditionName + "\n";

                        foreach (var injection in group.InjectionCondition.Injections)
                        {
                            if (injection.Port.PortLocation == port)
                            {
                                foreach (var content in injection.PortContents)
                                {
                                    tip += string.Format("\t{0} {1}{2}\n", content.ReagentName,
                                        content.PortConcentration, content.PortConcentrationUnit);
                                }
                            }
                        }
                    }
                }

                tip += "\n";
            }

            info.SetDescription(tip.Trim());

            _injections.Add(info);
            _measurementPeriods.Add(info);

            AddBaseLinePoint(info);

            RaisePropertyChanged(() => MeasurementCount);
        }

        /// <summary>
        /// Ignores a period when a baseline point with the same protocol index and index position
        /// is already listed, so the same injection is not added twice.
        /// </summary>
        private void AddBaseLinePoint(DisplayPeriod injection)
        {
            if (_availableBaseLinePoints.Any(b => b.ProtocolIndex == injection.ProtocolIndex && b.IndexPosition == injection.IndexPosition)) return;
            _availableBaseLinePoints.Add(injection);
        }


        /// <summary>
        /// Returns the injection start in minutes. It is measured from the earlier of the first
        /// injection and the first measurement in the command history, using the history command
        /// whose index equals the period's protocol index. A display index of zero or below returns
        /// 0.
        /// </summary>
        private double GetInjectionStart(IDisplayPeriod injectionPeriod, out bool isEstimated)
        {
            double start = 0;
            isEstimated = false;
            try
            {
                if (injectionPeriod.DisplayIndex <= 0)
                    return 0;


                // Any command whose name contains "Inject" is accepted as an injection command.
                var injectionCommand = Assay.AssayDataSet.CommandHistory.FirstOrDefault(h =>
                    (h.CommandName == "Inject" || h.CommandName == "XF - PC_Inject" || h.CommandName.Contains("Inject")) &&
                    h.CommandIndex == injectionPeriod.ProtocolIndex);

                if (injectionCommand != null)
                {
                    var firstInjection = Assay.AssayDataSet.CommandHistory.FirstOrDefault(h =>
                    (h.CommandName == "Inject" || h.CommandName == "XF - PC_Inject" || h.CommandName.Contains("Inject")));

                    var firstMeasurement = Assay.AssayDataSet.CommandHistory.FirstOrDefault(h =>
                    (h.CommandName == "Measure" || h.CommandName == "XF - PC_Measure"));

                    if (firstInjection != null && firstMeasurement != null)
                    {
                        // Example: with the first measure at 10:00, the first inject at 10:05 and
                        // this inject at 10:20, the measurement is earlier, so the result is 20
                        // minutes.
                        if (firstInjection.StartTime < firstMeasurement.StartTime)
                            start = (injectionCommand.StartTime - firstInjection.StartTime).TotalMinutes;
                        else
                            start = (injectionCommand.StartTime - firstMeasurement.StartTime).TotalMinutes;
                    }
                        
                }
                else
                {
                    // Without a history command, the start is estimated as 10 seconds (about 0.167
                    // minutes) after the end of the last period with the previous protocol index.
                    // When there is no such period, the period keeps its current start. Either way
                    // it is marked as estimated.
                    var measurement = _measurementPeriods.LastOrDefault(m => m.ProtocolIndex == injectionPeriod.ProtocolIndex - 1);
                    if (measurement != null)
                    { 
                        start = measurement.End + TimeSpan.FromSeconds(10).TotalMinutes;
                    }
                    else
                        start = injectionPeriod.Start;


                    injectionPeriod.IsEstimated = true;
                    isEstimated = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);

                // InErrorCondition makes sure the cancellation message is shown only once, however
                // many injections fail. The start returned is whatever was computed before the
                // failure, which may be 0.
                if (!InErrorCondition)
                {
                    DialogService.ShowMessage("This run was canceled. Not all the data may have been saved.", "OK");
                    InErrorCondition = true;
                }
            }


            return start;
        }
    }

}
