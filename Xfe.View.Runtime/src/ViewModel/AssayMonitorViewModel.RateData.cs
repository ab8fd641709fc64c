/*
 * Keeps the group and well summaries of the assay monitor in step with the current wells.
 * UpdateGroupDetails loads the assay into two calculation services, hands their calculators the
 * background channels and each well's on/off state, and then asks each calculator for mean and
 * error values. The results come back through OnCvMeanData and OnCvMeanData2, which write them
 * into GroupDetailsGroupRateData. UpdateGroupExclude marks group entries excluded from the wells'
 * flags. SetupWellAndGroupRateData rebuilds the chart group collections, and AddWellRateData and
 * AddDataToGroup merge calculated points into them.
 */
namespace Xfe.View.Runtime.ViewModel
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using MIRONO.Client.Domain;
	using MIRONO.Client.Domain.Assay;
	using MIRONO.Client.Domain.Assay.Data;
	using MIRONO.Client.Domain.Assay.Groups;
	using MIRONO.Client.Domain.Controls;
	using MIRONO.Infrastructure;
	using MIRONO.Infrastructure.Diagnostics;
	using MIRONO.Infrastructure.Interfaces;
	using MIRONO.Infrastructure.Interfaces.Assay;
	using MIRONO.Infrastructure.Interfaces.Services;
	using MIRONO.Presentation.Controls;
	using Xfe.View.Base.ViewModel;

	/// <summary>
	/// A descendent of <see cref="AssayBaseViewModel" /> that represents a monitor of an assay.
	/// </summary>
	public partial class AssayMonitorViewModel : AssayBaseViewModel, IAssayMonitorViewModel
	{
		/// <summary>
		/// Recalculates the mean and SD values of the group details.
		/// </summary>
		private void UpdateGroupDetails()
		{
			// Any exception thrown during the refresh is passed to ExceptionHelper.HandleException
			// and is not rethrown to the caller.
			try
			{
				if (this.Wells == null)
				{
					return;
				}

				// Until _isInitialized is set, the calculators are not loaded or run, so the group
				// details keep their earlier values.
				if (this._isInitialized)
				{
					// Each service is loaded with the current assay before its calculator is
					// fetched, and the same steps are then repeated for the second service.
					this._groupDetailsCalculationService.LoadAssay(this.Assay);

					this._calculator = this._groupDetailsCalculationService.GetCalculator();

					this._groupDetailsEcarCalculationService.LoadAssay(this.Assay);
					this._ecarCalculator = this._groupDetailsEcarCalculationService.GetCalculator();

					// Background channels are the wells in a background group that are not
					// excluded. The list is built from Wells only and is given to both
					// calculators.
					var backgroundChannels = new List<int>();
					if (this.Wells != null)
					{
						backgroundChannels.AddRange(
							this.Wells.Where(
								well => well.Group != null &&
								        well.Group.IsBackground &&
								        !well.IsExcluded).Select(well => well.Channel));
					}

					this._calculator.SetBackgroundWells(true, backgroundChannels);
					this._ecarCalculator.SetBackgroundWells(true, backgroundChannels);

					// Excluded background wells are switched off under group ordinal 1. Grouped
					// non-background wells are then toggled under their own ordinal, on when not
					// excluded. Wells with no group are never toggled.
					foreach (var well in this.Wells.Where(w => w.IsBackground && w.IsExcluded))
					{
						this._calculator.ToggleWell(1, well.RowIndex, well.ColumnIndex, false);
					}

					foreach (var well in this.Wells.Where(w => w.Group != null && !w.IsBackground))
					{
						this._calculator.ToggleWell(well.Group.Ordinal, well.RowIndex, well.ColumnIndex, !well.IsExcluded);
					}

					// The same toggling is applied to SecondaryWells, but only on the second
					// calculator.
					foreach (var well in this.SecondaryWells.Where(w => w.IsBackground && w.IsExcluded))
					{
						this._ecarCalculator.ToggleWell(1, well.RowIndex, well.ColumnIndex, false);
					}

					foreach (var well in this.SecondaryWells.Where(w => w.Group != null && !w.IsBackground))
					{
						this._ecarCalculator.ToggleWell(well.Group.Ordinal, well.RowIndex, well.ColumnIndex, !well.IsExcluded);
					}

					// Both calculators use SEM errors and the selected measurement period. The
					// first takes SelectedDataType and the second takes SelectedDataTypeAlt. These
					// properties are set before CalculateCvMeanValues is called.
					this._calculator.ErrorType = ErrorType.Sem;
					this._calculator.DataType = this.SelectedDataType.CalculationType;
					this._calculator.MeasurementPeriod = this.SelectedMeasurement.IndexPosition;
					this._calculator.IsRuntime = true;
					this._calculator.CalculateCvMeanValues(this.OnCvMeanData);

					this._ecarCalculator.ErrorType = ErrorType.Sem;
					this._ecarCalculator.DataType = this.SelectedDataTypeAlt.CalculationType;
					this._ecarCalculator.IsRuntime = true;
					this._ecarCalculator.MeasurementPeriod = this.SelectedMeasurement.IndexPosition;
					this._ecarCalculator.CalculateCvMeanValues(this.OnCvMeanData2);
				}
			}
			catch (Exception ex)
			{
				ExceptionHelper.HandleException(ex);
			}
		}

		/// <summary>
		/// Updates the excluded state of the group details from the wells.
		/// </summary>
		private void UpdateGroupExclude()
		{
			try
			{
				if (this.Wells == null)
				{
					return;
				}

				if (this._isInitialized)
				{
					// Group Detail View Handling.
					foreach (var well in this.Wells.Where(g => g.Group != null).OrderBy(w => w.Group.Ordinal))
					{
						if (well != null && well.Group != null)
						{
							if (this.Wells.Where(w => w.Group != null && w.Group.Ordinal == well.Group.Ordinal).ToList().All(w => w.IsExcluded == true))
							{
								var groupCalc = this.GroupDetailsGroupRateData.FirstOrDefault(g => well.Group != null && g.Key == well.Group.Ordinal);
								if (groupCalc != null) groupCalc.IsExcluded = true;
							}
							else
							{
								var groupCalc = this.GroupDetailsGroupRateData.FirstOrDefault(g => well.Group != null && g.Key == well.Group.Ordinal);
								if (groupCalc != null) groupCalc.IsExcluded = false;
							}
						}
					}

					// This loop writes to the same GroupDetailsGroupRateData as the loop above.
					// For an ordinal found in both well lists, the SecondaryWells result is the
					// one that stays.
					foreach (var well in this.SecondaryWells.Where(g => g.Group != null).OrderBy(w => w.Group.Ordinal))
					{
						if (well != null && well.Group != null)
						{
							if (this.SecondaryWells.Where(w => w.Group != null && w.Group.Ordinal == well.Group.Ordinal).ToList().All(w => w.IsExcluded == true))
							{
								var groupCalc = this.GroupDetailsGroupRateData.FirstOrDefault(g => well.Group != null && g.Key == well.Group.Ordinal);
								if (groupCalc != null) groupCalc.IsExcluded = true;
							}
							else
							{
								var groupCalc = this.GroupDetailsGroupRateData.FirstOrDefault(g => well.Group != null && g.Key == well.Group.Ordinal);
								if (groupCalc != null) groupCalc.IsExcluded = false;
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
		/// Gets the channels of the excluded wells.
		/// </summary>
		/// <returns>The channels, or null when no well is excluded.</returns>
		private List<int> GetWellExclusionList()
		{
			// Collects the channels of every excluded well, whether or not it belongs to a group.
			var excludedChannels = new List<int>();
			if (this.Wells != null && this.Wells.Count > 0)
			{
				excludedChannels.AddRange(
					this.Wells.Where(well => well.IsExcluded).Select(well => well.Channel));
			}

			// An empty result is returned as null, not as an empty list, so callers must check for
			// null.
			if (excludedChannels.Count == 0)
			{
				return null;
			}

			return excludedChannels;
		}

		/// <summary>
		/// Executes when the SD calculator data is done.
		/// </summary>
		/// <param name="data">The SD data.</param>
		private void OnCvMeanData(List<Tuple<double, double>> data)
		{
			// The whole handler runs under LObject. A call posted through BeginInvoke takes the
			// lock again when it runs.
			lock (LObject)
			{
				// Null or empty results reset every group entry to SD -1 and mean 0. This happens
				// before the thread check, on whatever thread delivered the data.
				if (data == null || data.Count == 0)
				{
					for (var i = 0; i < this.GroupDetailsGroupRateData.Count(); i++)
					{
						this.GroupDetailsGroupRateData[i].GroupSD = -1;
						this.GroupDetailsGroupRateData[i].GroupMean = 0;
					}

					return;
				}

				// Non-empty results are posted back through BeginInvoke and handled on that later
				// call, so the rows are only updated where NeedInvoke is false.
				if (ViewModelBase.NeedInvoke)
				{
					ViewModelBase.BeginInvoke(
						new Action(() => { this.OnCvMeanData(data); }));
					return;
				}

				bool isBackgroundIndex = true;
				// With background wells, result i goes to row i - 1, and result 0 goes to row
				// data.Count - 1. With four results, the rows are 3, 0, 1 and 2.
				List<int> backgroundWells = AssayHelper.GetBackgroundWells(this.Assay);

				int count = data.Count;
				// Without background wells, each result i goes to row i and the last result is
				// dropped. With four results, rows 0 to 2 are filled and data[3] is ignored.
				if (backgroundWells.Count == 0)
				{
					isBackgroundIndex = false;
					count--;
				}

				for (var i = 0; i < count; i++)
				{
					int row = isBackgroundIndex ? i - 1 : i;
					if (row < 0)
						row = data.Count - 1;

					// Null results and rows outside GroupDetailsGroupRateData are skipped, so a
					// result list longer than the collection leaves the extra rows untouched.
					if (data[i] != null && this.GroupDetailsGroupRateData.Count > i && row < this.GroupDetailsGroupRateData.Count && row >= 0)
					{
						this.GroupDetailsGroupRateData[row].GroupSD = data[i].Item1;
						this.GroupDetailsGroupRateData[row].GroupMean = data[i].Item2;
					}
				}
			}
		}

		/// <summary>
		/// Executes when the SD calculator data is done.
		/// </summary>
		/// <param name="data">The SD data.</param>
		private void OnCvMeanData2(List<Tuple<double, double>> data)
		{
			// Uses the same index mapping and empty-data reset as OnCvMeanData, but writes
			// GroupSD2 and GroupMean2. This handler takes no lock.
			if (data == null || data.Count == 0)
			{
				for (var i = 0; i < this.GroupDetailsGroupRateData.Count(); i++)
				{
					this.GroupDetailsGroupRateData[i].GroupSD2 = -1;
					this.GroupDetailsGroupRateData[i].GroupMean2 = 0;
				}

				return;
			}

			if (ViewModelBase.NeedInvoke)
			{
				ViewModelBase.BeginInvoke(
					new Action(() => { this.OnCvMeanData2(data); }));
				return;
			}

			bool isBackgroundIndex = true;
			List<int> backgroundWells = AssayHelper.GetBackgroundWells(this.Assay);

			int count = data.Count;
			if (backgroundWells.Count == 0)
			{
				isBackgroundIndex = false;
				count--;
			}

			for (var i = 0; i < count; i++)
			{
				int row = isBackgroundIndex ? i - 1 : i;
				if (row < 0)
					row = data.Count - 1;

				if (data[i] != null && this.GroupDetailsGroupRateData.Count > i && row < this.GroupDetailsGroupRateData.Count && row < this.GroupDetailsGroupRateData.Count && row >= 0)
				{
					this.GroupDetailsGroupRateData[row].GroupSD2 = data[i].Item1;
					this.GroupDetailsGroupRateData[row].GroupMean2 = data[i].Item2;
				}
			}
		}

		/// <summary>
		/// Adds the well rate data to the key value pair list.
		/// </summary>
		/// <param name="wellData">The well data.</param>
		/// <param name="wellRateData">The well rate data.</param>
		private void AddWellRateData(CalculatedResult wellData, IEnumerable<IChartGroup> wellRateData, bool isLineChart, bool isPlate, CalculatedResultType calcType)
		{
			foreach (var well in wellRateData)
			{
				// Excluded wells are still filled when isPlate is true, so the plate view can show
				// their data.
				if (!isPlate && well.IsExcluded)
				{
					continue;
				}

				foreach (var dataMatrix in wellData.DataMatrix)
				{
					// A row whose Data2 values are all zero, or a row with no points, is skipped
					// entirely.
					if (dataMatrix.All(a => Math.Abs(a.Data2) < double.Epsilon))
					{
						continue;
					}


					foreach (var dataPoint in dataMatrix)
					{
						// A point belongs to a well only when its SeriesID equals the well's Key,
						// which SetupWellAndGroupRateData sets to the well's channel.
						if (dataPoint.SeriesID != well.Key)
						{
							continue;
						}

						// For AverageRateDerivative, zero-rate points are dropped for
						// non-background wells. Background wells keep theirs.
						if (this.SelectedDataType.CalculationType == CalculationType.AverageRateDerivative && dataPoint.Data2 == 0 && !well.IsBackground)
						{
							continue;
						}

						var pointInPeriod = well.Data.FirstOrDefault(i => i.MeasurementPeriod == dataPoint.MeasurementPeriod);
						var samePoint = well.Data.FirstOrDefault(i => i.MeasurementPeriod == dataPoint.MeasurementPeriod && i.Data1 == dataPoint.Data1 && i.Data2 == dataPoint.Data2 && i.DataError1 == dataPoint.DataError1 && i.DataError2 == dataPoint.DataError2);

						// For results other than DataPoint, the existing point in the same
						// measurement period is overwritten in place, so each period keeps one
						// point. DataPoint results are appended instead, unless an identical point
						// is already present.
						if (pointInPeriod != null && calcType != CalculatedResultType.DataPoint)
						{
							pointInPeriod.Data1 = dataPoint.Data1;
							pointInPeriod.DataError1 = dataPoint.DataError1;
							pointInPeriod.Data2 = dataPoint.Data2;
							pointInPeriod.DataError2 = dataPoint.DataError2;
						}
						else
						{
							if (samePoint == null)
								well.Data.Add(dataPoint);
						}
					}
				}
			}
		}

		/// <summary>
		/// Adds the data to group object.
		/// </summary>
		/// <param name="data">The well data.</param>
		/// <param name="groupRateData">The group rate data.</param>
		private void AddDataToGroup(CalculatedResult data, IEnumerable<IChartGroup> groupRateData, bool isLineChart, CalculatedResultType calcType)
		{
			foreach (var group in groupRateData)
			{
				// Unlike AddWellRateData, excluded groups are always skipped, and all-zero rows
				// are not filtered out as a whole.
				if (group.IsExcluded)
				{
					continue;
				}

				foreach (var dataMatrix in data.DataMatrix)
				{
					foreach (var dataPoint in dataMatrix)
					{
						// For AverageRateDerivative, zero-rate points are dropped for every group,
						// background groups included.
						if (this.SelectedDataType.CalculationType == CalculationType.AverageRateDerivative && dataPoint.Data2 == 0)
						{
							continue;
						}

						if (dataPoint.SeriesID == group.Key)
						{
							var pointInPeriod = group.Data.FirstOrDefault(i => i.MeasurementPeriod == dataPoint.MeasurementPeriod);
							var samePoint = group.Data.FirstOrDefault(i => i.MeasurementPeriod == dataPoint.MeasurementPeriod && i.Data1 == dataPoint.Data1 && i.Data2 == dataPoint.Data2 && i.DataError1 == dataPoint.DataError1 && i.DataError2 == dataPoint.DataError2);

							if (pointInPeriod != null && calcType != CalculatedResultType.DataPoint)
							{
								pointInPeriod.Data1 = dataPoint.Data1;
								pointInPeriod.DataError1 = dataPoint.DataError1;
								pointInPeriod.Data2 = dataPoint.Data2;
								pointInPeriod.DataError2 = dataPoint.DataError2;
							}
							else
							{
								if (samePoint == null)
									group.Data.Add(dataPoint);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Setup the group rate chart data.
		/// </summary>
		/// <param name="groupRateData">The group rate data.</param>
		private void SetupWellAndGroupRateData(ObservableCollection<IChartGroup> groupRateData, ObservableCollection<IChartGroup> wellRateData)
		{
			// setup group rate data;
			if (groupRateData != null)
			{
				// Both collections are cleared and rebuilt from Groups and Wells. UI state is
				// carried over from the lookups below.
				groupRateData.Clear();

				// Background on top.
				WellGroupViewModel backgroundGroupRate = null;

				foreach (var group in this.Groups)
				{
					WellGroupViewModel groupRate = new WellGroupViewModel(this.Assay, new WellGroup() { Ordinal = group.Ordinal, GroupName = group.GroupName, GroupColor = group.GroupColor, IsBackground = group.WellGroup.IsBackground })
					{
						Key = group.Ordinal,
						GroupName = group.GroupName,
						GroupColor = group.GroupColor
					};

					// Hover, exclusion, selection and visibility are copied from the
					// GroupDetailsGroupRateData entry with the same ordinal.
					if (this.GroupDetailsGroupRateData != null)
					{
						var existing = this.GroupDetailsGroupRateData.FirstOrDefault(o => o.Ordinal == group.Ordinal);
						if (existing != null)
						{
							groupRate.IsHover = existing.IsHover;
							groupRate.IsExcluded = existing.IsExcluded;
							groupRate.IsSelected = existing.IsSelected;
							groupRate.IsVisible = existing.IsVisible;
						}
					}

					// Background groups are kept aside and appended after the other groups, so the
					// background entry comes last. Only one is held, and a later background group
					// replaces an earlier one.
					if (!group.WellGroup.IsBackground)
					{
						groupRateData.Add(groupRate);
					}
					else
					{
						backgroundGroupRate = groupRate;
					}
				}

				if (backgroundGroupRate != null)
				{
					groupRateData.Add(backgroundGroupRate);
				}
			}

			// setup well rate data;
			if (wellRateData != null)
			{
				wellRateData.Clear();

				foreach (WellViewModel well in this.Wells)
				{
					if (well.Group == null)
						continue;

					// Ungrouped wells get no chart entry. Each entry is keyed by channel and
					// starts with the well's own exclusion flag.
					WellGroupViewModel wellRate = new WellGroupViewModel(this.Assay, new WellGroup() { Ordinal = well.Group.Ordinal, GroupName = well.Group.GroupName, GroupColor = well.WellGroupColor, IsBackground = well.IsBackground })
					{
						Key = well.Channel,
						GroupName = well.GroupName,
						GroupColor = well.WellGroupColor,
						IsExcluded = well.IsExcluded
					};

					if (this.WellPlateData != null)
					{
						// The lookup is by key (the well's channel), so each well takes the state
						// of its own plate entry.
						var existing = this.WellPlateData.FirstOrDefault(o => o.Key == wellRate.Key);
						// A matching plate entry overrides the well's exclusion flag with its own.
						if (existing != null)
						{
							wellRate.IsHover = existing.IsHover;
							wellRate.IsExcluded = existing.IsExcluded;
							wellRate.IsSelected = existing.IsSelected;
							wellRate.IsVisible = existing.IsVisible;
						}
					}

					wellRateData.Add(wellRate);
				}
			}
		}

		/// <summary>
		/// Gets the data points from well data for a given assay.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <returns></returns>
		protected Dictionary<int, List<DataPoint>> GetDataPointsFromWellData(CalculatedData data)
		{
			// Every well gets an entry, even an empty one. Points from all cycles are gathered in
			// the order of the data's keys. Two wells with the same channel would make
			// Dictionary.Add throw ArgumentException.
			Dictionary<int, List<DataPoint>> wellDataPoints = new Dictionary<int, List<DataPoint>>();
			foreach (var well in this.Wells)
			{
				var wellDataPoint = new List<DataPoint>();
				foreach (var cycle in data.Keys)
				{
					var allWells =
						data[cycle].Where(p => p.SeriesID == well.Channel).ToList();
					// Each matching point is copied into a new DataPoint that keeps its series,
					// period, values, errors and validity.
					wellDataPoint.AddRange(allWells.Select(dataPoint => new DataPoint(dataPoint.SeriesID, dataPoint.MeasurementPeriod, dataPoint.Data1, dataPoint.Data2, dataPoint.DataError1, dataPoint.DataError2, -1, "", dataPoint.Valid, false)));
				}

				wellDataPoints.Add(well.Channel, wellDataPoint);
			}

			return wellDataPoints;
		}
	}
}
