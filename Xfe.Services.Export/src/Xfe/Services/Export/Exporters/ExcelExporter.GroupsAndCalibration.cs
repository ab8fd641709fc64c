/*
 * Fills sections of an Excel template through Xlsxwrapper, finding each place to write by a
 * defined name in the workbook and styling cells from StyleMap: a table of group conditions, the
 * calibration temperatures, per-analyte calibration grids and a plate map of group names. The
 * per-well methods walk the plate row by row from Service.Assay.Plate and turn each (row, column)
 * pair into a row-major well index. They write well (1,1) one column right of and one row below
 * the named range's start, which leaves room for the headers that DrawWellplateHeadersAt draws.
 * WriteGroupStrategiesData moves the caller's StartRow forward by ref, so the next section can
 * start below the last group written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Groups;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Helpers;
using Path = System.IO.Path;

namespace Xfe.Services.Export.Exporters
{
	public partial class ExcelExporter : BaseExporter
	{
		/// <summary>
		/// Writes one block of rows per group. Column 1 holds the group name and column 2 the
		/// injection condition. Columns 3 to 26 hold four ports of six columns each. From column 27
		/// come six pretreatment columns, then two running-media columns and two bio-material
		/// columns. A block is as tall as its largest port contents list, and StartRow ends just
		/// below the last block.
		/// </summary>
		protected void WriteGroupStrategiesData(ref int StartRow, List<WellGroup> Groups, List<bool> Ports)
		{
			// The range is used only for its sheet name; rows come from StartRow and columns from
			// fixed numbers.
			var groupsheetRange = Xlsxwrapper.GetDefinedNameByKey("PROTOCOL_SUMMARY_LZ");

			foreach (var group in Groups)
			{
				var curCol = 1;
				// Holds one entry per written column: the rows written in it, 1 except for port
				// columns. The merge step below walks this list to choose each column's style and
				// merge range.
				var colNums = new List<int>();

				// write group name
				Xlsxwrapper.SetValue(groupsheetRange.SheetName,
					OpenXMLUtil.ColumnNumberToLabel(curCol),
					(ushort)StartRow, group.GroupName, StyleMap["GRID_STYLE1"]);

				curCol++;
				colNums.Add(1);

				// Tracks the largest number of contents in any one port. It starts at 1, so a
				// group with no port contents still takes one row.
				var injectionmax = 1;
				// injection Condition
				if (group.InjectionCondition != null && group.InjectionCondition.Injections != null && group.InjectionCondition.Injections.Count > 0)
				{
					Xlsxwrapper.SetValue(groupsheetRange.SheetName,
						OpenXMLUtil.ColumnNumberToLabel(curCol), (ushort)StartRow,
						group.InjectionCondition.ConditionName,
						StyleMap["GRID_STYLE2"]);

					curCol++;
					colNums.Add(1);

					// blank out ports because you may not fill all of them.
					var curCol2 = curCol;
					// Blanks columns 3 to 26, 24 cells, and adds one colNums entry for each, so a
					// colNums index is always the column number minus one.
					for (var y = 3; y < 27; y++)
					{
						Xlsxwrapper.SetValue(groupsheetRange.SheetName, OpenXMLUtil.ColumnNumberToLabel(y),
							(ushort)StartRow, "", StyleMap["GRID_STYLE3"]);
						colNums.Add(1);
					}

					// Each port location picks the first of its six columns: A starts at column 3,
					// B at 9, C at 15 and D at 21.
					foreach (var port in group.InjectionCondition.Injections)
					{
						if (port.Port.PortLocation == PortLocations.A)
						{
							curCol2 = curCol;
						}
						else if (port.Port.PortLocation == PortLocations.B)
						{
							curCol2 = curCol + 6;
						}
						else if (port.Port.PortLocation == PortLocations.C)
						{
							curCol2 = curCol + 12;
						}
						else if (port.Port.PortLocation == PortLocations.D)
						{
							curCol2 = curCol + 18;
						}

						if (port.PortContents.Count > 0)
						{
							if (port.PortContents.Count > injectionmax)
							{
								injectionmax = port.PortContents.Count;
							}

							// Contents of one port go down the rows, one per content, so three
							// contents fill StartRow, StartRow+1 and StartRow+2 in the same six
							// columns.
							var rowN = (ushort)StartRow;
							foreach (var contents in port.PortContents)
							{
								// write each port contents
								Xlsxwrapper.SetValue(groupsheetRange.SheetName,
									OpenXMLUtil.ColumnNumberToLabel(curCol2), rowN,
									contents.PortContentName, StyleMap["GRID_STYLE3"]);
								Xlsxwrapper.SetValue(groupsheetRange.SheetName,
									OpenXMLUtil.ColumnNumberToLabel(curCol2 + 1), rowN,
									contents.ReagentName, StyleMap["GRID_STYLE3"]);
								Xlsxwrapper.SetValue(groupsheetRange.SheetName,
									OpenXMLUtil.ColumnNumberToLabel(curCol2 + 2), rowN,
									contents.PortConcentration, StyleMap["NUMBER_GRID_STYLE3B"]);
								Xlsxwrapper.SetValue(groupsheetRange.SheetName,
									OpenXMLUtil.ColumnNumberToLabel(curCol2 + 3), rowN,
									contents.PortConcentrationUnit, StyleMap["GRID_STYLE3"]);
								Xlsxwrapper.SetValue(groupsheetRange.SheetName,
									OpenXMLUtil.ColumnNumberToLabel(curCol2 + 4), rowN,
									contents.Solvent, StyleMap["GRID_STYLE3"]);
								Xlsxwrapper.SetValue(groupsheetRange.SheetName,
									OpenXMLUtil.ColumnNumberToLabel(curCol2 + 5), rowN,
									contents.SolventPercentage, StyleMap["NUMBER_GRID_STYLE3B"]);
								rowN++;
							}

							// The port's six columns hold one row per content, so only the rows
							// below them are blanked, and they are merged only for one content.
							for (var k = 0; k < 6; k++)
							{
								// For example, port B with two contents sets entries 8 to 13,
								// which are columns 9 to 14, to 2.
								colNums[curCol2 - 1 + k] = port.PortContents.Count;
							}
						}
					}
				}
				else
				{
					// With no injections, only the condition cell is written, or a blank cell when
					// there is no condition at all, and the ports are then blanked.
					if (group.InjectionCondition != null)
					{
						Xlsxwrapper.SetValue(groupsheetRange.SheetName,
							OpenXMLUtil.ColumnNumberToLabel(curCol), (ushort)StartRow,
							group.InjectionCondition.ConditionName,
							StyleMap["GRID_STYLE2"]);
					}
					else
					{
						// Injection conditions can be blank (passive injection)
						Xlsxwrapper.SetValue(groupsheetRange.SheetName,
							OpenXMLUtil.ColumnNumberToLabel(curCol), (ushort)StartRow,
							"",
							StyleMap["GRID_STYLE2"]);
					}

					// blank out ports
					for (var y = 0; y < 26; y++)
					{
						// y = 0 is skipped because column 2 already holds the condition cell. y =
						// 1 to 25 blanks columns 3 to 27, and the pretreatment step below then
						// overwrites column 27.
						if (y > 0)
						{
							Xlsxwrapper.SetValue(groupsheetRange.SheetName, OpenXMLUtil.ColumnNumberToLabel(curCol + y),
								(ushort)StartRow, "", StyleMap["GRID_STYLE3"]);
						}
						colNums.Add(1);
					}
					curCol++;
				}
				// Both branches leave curCol at 27 here: the injection branch goes 3 + 24, and the
				// other goes 2 + 1 + 24.
				curCol += 24;

				// pretreatment
				if (group.PretreatmentCondition != null)
				{
					Xlsxwrapper.SetValue(groupsheetRange.SheetName,
						OpenXMLUtil.ColumnNumberToLabel(curCol), (ushort)StartRow,
						group.PretreatmentCondition.ConditionName,
						StyleMap["GRID_STYLE4"]);
					// A condition with no pretreatment compound writes only the name cell, and the
					// other five cells of the row are left as they were.
					if (group.PretreatmentCondition.Pretreatment != null)
					{
						Xlsxwrapper.SetValue(groupsheetRange.SheetName,
							OpenXMLUtil.ColumnNumberToLabel(curCol + 1), (ushort)StartRow,
							group.PretreatmentCondition.Pretreatment.CompoundName,
							StyleMap["GRID_STYLE5"]);
						Xlsxwrapper.SetValue(groupsheetRange.SheetName,
							OpenXMLUtil.ColumnNumberToLabel(curCol + 2), (ushort)StartRow,
							group.PretreatmentCondition.Pretreatment.Concentration,
							StyleMap["NUMBER_GRID_STYLE5B"]);
						Xlsxwrapper.SetValue(groupsheetRange.SheetName,
							OpenXMLUtil.ColumnNumberToLabel(curCol + 3), (ushort)StartRow,
							group.PretreatmentCondition.Pretreatment.ConcentrationUnit,
							StyleMap["GRID_STYLE5"]);
						Xlsxwrapper.SetValue(groupsheetRange.SheetName,
							OpenXMLUtil.ColumnNumberToLabel(curCol + 4), (ushort)StartRow,
							group.PretreatmentCondition.Pretreatment.Solvent,
							StyleMap["GRID_STYLE5"]);
						Xlsxwrapper.SetValue(groupsheetRange.SheetName,
							OpenXMLUtil.ColumnNumberToLabel(curCol + 5), (ushort)StartRow,
							group.PretreatmentCondition.Pretreatment.SolventPercentage,
							StyleMap["NUMBER_GRID_STYLE5B"]);
					}
				}
				else
				{
					// With no pretreatment condition, the six cells are still written, blank, in
					// the same two styles, so the grid formatting stays whole.
					for (var j = 0; j < 6; j++)
					{
						if (j == 0)
						{
							Xlsxwrapper.SetValue(groupsheetRange.SheetName, OpenXMLUtil.ColumnNumberToLabel(curCol + j),
								(ushort)StartRow, "",
								StyleMap["GRID_STYLE4"]);
						}
						else
						{
							Xlsxwrapper.SetValue(groupsheetRange.SheetName, OpenXMLUtil.ColumnNumberToLabel(curCol + j),
								(ushort)StartRow, "",
								StyleMap["GRID_STYLE5"]);
						}
					}
				}
				// These six entries are added whatever branch ran, because the merge step counts
				// columns by their position in colNums.
				for (var y = 0; y < 6; y++)
				{
					colNums.Add(1);
				}
				curCol += 6;

				// Running Media
				if (group.RunningMediaCondition != null)
				{
					Xlsxwrapper.SetValue(groupsheetRange.SheetName,
						OpenXMLUtil.ColumnNumberToLabel(curCol), (ushort)StartRow,
						group.RunningMediaCondition.ConditionName,
						StyleMap["GRID_STYLE6"]);
					// Only the first running medium in the list is written, and an empty or null
					// list writes a blank cell instead.
					if (group.RunningMediaCondition.RunningMedia != null && group.RunningMediaCondition.RunningMedia.Count > 0)
					{
						Xlsxwrapper.SetValue(groupsheetRange.SheetName,
							OpenXMLUtil.ColumnNumberToLabel(curCol + 1), (ushort)StartRow,
							group.RunningMediaCondition.RunningMedia[0].MediumName,
							StyleMap["GRID_STYLE7"]);
					}
					else
					{
						Xlsxwrapper.SetValue(groupsheetRange.SheetName,
							OpenXMLUtil.ColumnNumberToLabel(curCol + 1), (ushort)StartRow,
							"",
							StyleMap["GRID_STYLE7"]);
					}
				}
				else
				{
					for (var j = 0; j < 2; j++)
					{
						if (j == 0)
						{
							Xlsxwrapper.SetValue(groupsheetRange.SheetName, OpenXMLUtil.ColumnNumberToLabel(curCol + j),
								(ushort)StartRow, "",
								StyleMap["GRID_STYLE6"]);
						}
						else
						{
							Xlsxwrapper.SetValue(groupsheetRange.SheetName, OpenXMLUtil.ColumnNumberToLabel(curCol + j),
								(ushort)StartRow, "",
								StyleMap["GRID_STYLE7"]);
						}
					}
				}
				curCol += 2;
				for (var y = 0; y < 2; y++)
				{
					colNums.Add(1);
				}

				// bio materials
				if (group.BioMaterialCondition != null)
				{
					Xlsxwrapper.SetValue(groupsheetRange.SheetName,
						OpenXMLUtil.ColumnNumberToLabel(curCol), (ushort)StartRow,
						group.BioMaterialCondition.ConditionName,
						StyleMap["GRID_STYLE8"]);
					// When CellLine is null, only the condition name is written, and the cell line
					// column is left untouched.
					if (group.BioMaterialCondition.CellLine != null)
					{
						Xlsxwrapper.SetValue(groupsheetRange.SheetName,
							OpenXMLUtil.ColumnNumberToLabel(curCol + 1), (ushort)StartRow,
							group.BioMaterialCondition.CellLine.CellLineName,
							StyleMap["GRID_STYLE9"]);
					}
				}
				else
				{
					for (var j = 0; j < 2; j++)
					{
						if (j == 0)
						{
							Xlsxwrapper.SetValue(groupsheetRange.SheetName, OpenXMLUtil.ColumnNumberToLabel(curCol + j),
								(ushort)StartRow, "",
								StyleMap["GRID_STYLE8"]);
						}
						else
						{
							Xlsxwrapper.SetValue(groupsheetRange.SheetName, OpenXMLUtil.ColumnNumberToLabel(curCol + j),
								(ushort)StartRow, "",
								StyleMap["GRID_STYLE9"]);
						}
					}
				}

				for (var y = 0; y < 2; y++)
				{
					colNums.Add(1);
				}


				// merge cells
				if (injectionmax > 1)
				{
					// merge cells
					var colnum = 1;
					foreach (var num in colNums)
					{
						// The fill style for extra rows is chosen from the zero-based position in
						// colNums by fixed ranges. For example, position 0 gives GRID_STYLE1 and
						// position 1 gives GRID_STYLE2.
						var style = colnum - 1;
						var gridstyle = "GRID_STYLE1";
						if (style == 1)
						{
							gridstyle = "GRID_STYLE2";
						}
						else if (style >= 2 && style <= 21)
						{
							gridstyle = "GRID_STYLE3";
						}
						else if (style == 22)
						{
							gridstyle = "GRID_STYLE4";
						}
						else if (style >= 23 && style <= 27)
						{
							gridstyle = "GRID_STYLE5";
						}
						else if (style == 28)
						{
							gridstyle = "GRID_STYLE6";
						}
						else if (style == 29)
						{
							gridstyle = "GRID_STYLE7";
						}
						else if (style == 30)
						{
							gridstyle = "GRID_STYLE8";
						}
						else if (style == 31)
						{
							gridstyle = "GRID_STYLE9";
						}

						// Cells below a column's written rows are blanked down to the block's last
						// row. With injectionmax 3, a port column with two contents gets one blank
						// at StartRow+2, and a single-row column gets blanks at StartRow+1 and
						// StartRow+2.
						if (num < injectionmax)
						{
							for (var j = 0; j < injectionmax - num; j++)
							{
								Xlsxwrapper.SetValue(groupsheetRange.SheetName, OpenXMLUtil.ColumnNumberToLabel(colnum),
									(ushort)(StartRow + num + j), "", StyleMap[gridstyle]);
							}
						}
						// Single-row columns are merged down the whole block, StartRow to
						// StartRow+2 when injectionmax is 3. Port columns with several contents
						// keep separate cells.
						if (num == 1)
						{
							Xlsxwrapper.MergeCells(groupsheetRange.SheetName, StartRow, colnum, StartRow + injectionmax - 1,
								colnum);
						}
						colnum++;
					}
				}
				// The next group starts directly below this block.
				StartRow = StartRow + injectionmax;
			}
		}

		/// <summary>
		/// Writes the start and end calibration temperatures at the rows of the two named ranges,
		/// always in column 2. The calibration method goes beside the start value with a "Version:"
		/// label. It adds a set-temperature row just below the end row only when one is set.
		/// </summary>
		protected void WriteCalibrationTemperature()
		{
			// Temperature
			var tempstart = Xlsxwrapper.GetDefinedNameByKey("Start_Temperature");
			var tempend = Xlsxwrapper.GetDefinedNameByKey("End_Temperature");

			// A defined name's start row is a string, and UInt32.Parse throws if it is not a plain
			// unsigned number.
			var startTempRow = UInt32.Parse(tempstart.StartRow);
			var endTempRow = UInt32.Parse(tempend.StartRow);

			Xlsxwrapper.SetValue(tempstart.SheetName,
				OpenXMLUtil.ColumnNumberToLabel(2),
				startTempRow, Service.Assay.AssayDataSet.CalibrationStartTemperature, StyleMap["DOUBLE_FORMAT"]);
			Xlsxwrapper.SetValue(tempstart.SheetName, OpenXMLUtil.ColumnNumberToLabel(5),
				startTempRow, "Version:", StyleMap["BOLD_STYLE"]);
			Xlsxwrapper.SetValue(tempstart.SheetName, OpenXMLUtil.ColumnNumberToLabel(6),
				startTempRow, Service.Assay.AssayDataSet.CalibrationMethod, StyleMap["NUMBER_STYLE"]);

			Xlsxwrapper.SetValue(tempend.SheetName,
				OpenXMLUtil.ColumnNumberToLabel(2),
				endTempRow, Service.Assay.AssayDataSet.CalibrationEndTemperature, StyleMap["DOUBLE_FORMAT"]);

			// Exactly 0.0 is taken as no set temperature, and the extra row under the end
			// temperature is then left out.
			if (Service.Assay.SetTemperature != 0.0)
			{
				Xlsxwrapper.SetValue(tempstart.SheetName,
					OpenXMLUtil.ColumnNumberToLabel(1),
					endTempRow + 1, "Set Temperature:", StyleMap["BOLD_STYLE"]);

				Xlsxwrapper.SetValue(tempend.SheetName,
					OpenXMLUtil.ColumnNumberToLabel(2),
					endTempRow + 1, Service.Assay.SetTemperature, StyleMap["DOUBLE_FORMAT"]);

				Xlsxwrapper.SetValue(tempend.SheetName,
					OpenXMLUtil.ColumnNumberToLabel(3),
					endTempRow + 1, "C", StyleMap["NORMAL_STYLE"]);
			}
		}

		/// <summary>
		/// Writes calibration results for one analyte. The analyte's name ("O2" or "pH", not the
		/// enum's ToString, which may give an alias) is the dictionary key as-is, and its upper-case
		/// form prefixes the template's named ranges. For example, O2 gives O2_LED_VALUE_LZ. If the
		/// analyte has no calibration entry, nothing is written.
		/// </summary>
		protected void WriteCalibrationData(CalculationType analyte)
		{
			var analytename = analyte == CalculationType.O2 ? "O2" : analyte == CalculationType.pH ? "pH" : analyte.ToString();
			var analytenameUpper = analytename.ToUpper();

			// A null dictionary, or one without this analyte's key, makes the method write
			// nothing, not even the grid headers.
			if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName != null
				&& Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName.ContainsKey(analytename))
			{
				var calibrationdata = Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName[analytename];

				//target emission value
				Xlsxwrapper.SetValueForNamedRange(analytenameUpper + "_CALIBRATION_TARGET",
					calibrationdata.TargetEmissionValue, StyleMap["INTEGER_STYLE"]);

				//
				// Led Values
				//
				var ledValuesRange = Xlsxwrapper.GetDefinedNameByKey(analytenameUpper + "_LED_VALUE_LZ");
				// Headers are drawn for each grid before any values, so they are present even when
				// Service.Calibrationdata is null.
				DrawWellplateHeadersAt(analytenameUpper + "_LED_VALUE_LZ");

				//
				// Emission Values
				//
				var emissionValuesRange = Xlsxwrapper.GetDefinedNameByKey(analytenameUpper + "_CAL_EMISSION_LZ");
				DrawWellplateHeadersAt(analytenameUpper + "_CAL_EMISSION_LZ");

				//
				// LedStatus Values
				//
				var ledStatusValuesRange = Xlsxwrapper.GetDefinedNameByKey(analytenameUpper + "_LED_STATUS_LZ");
				DrawWellplateHeadersAt(analytenameUpper + "_LED_STATUS_LZ");

				//
				// InitialReferenceDelta Values
				//
				var referenceDeltaRange = Xlsxwrapper.GetDefinedNameByKey(analytenameUpper + "_REF_DELTA_LZ");
				DrawWellplateHeadersAt(analytenameUpper + "_REF_DELTA_LZ");


				var ledColNum = OpenXMLUtil.ColumnLabelToNumber(ledValuesRange.StartColumn);
				var ledRowNum = UInt32.Parse(ledValuesRange.StartRow);

				// The emission, status and reference-delta grids all take their start column from
				// the LED range. Only their start rows come from their own named ranges, and the
				// gain grid uses its own range for both.
				var emissionColNum = OpenXMLUtil.ColumnLabelToNumber(ledValuesRange.StartColumn);
				var emissionRowNum = UInt32.Parse(emissionValuesRange.StartRow);

				var ledStatusColNum = OpenXMLUtil.ColumnLabelToNumber(ledValuesRange.StartColumn);
				var ledStatusRowNum = UInt32.Parse(ledStatusValuesRange.StartRow);

				var referenceDeltaColNum = OpenXMLUtil.ColumnLabelToNumber(ledValuesRange.StartColumn);
				var referenceDeltaRowNum = UInt32.Parse(referenceDeltaRange.StartRow);


				//gain
				var gainRange = Xlsxwrapper.GetDefinedNameByKey(analytenameUpper + "_GAIN_LZ");
				DrawWellplateHeadersAt(analytenameUpper + "_GAIN_LZ");

				var gainColNum = OpenXMLUtil.ColumnLabelToNumber(gainRange.StartColumn);
				var gainRowNum = UInt32.Parse(gainRange.StartRow);

				// Without calibration data only the target value and the grid headers are written.
				if (Service.Calibrationdata != null)
				{
					//LED Avg/StdDev and CV
					var ledAve = 0.0;
					var ledDev = 0.0;
					var ledCoefVar = 0.0;

					List<double> allLeds = null;
					if (analyte == CalculationType.O2)
					{
						// The statistics are taken over every entry in Calibrationdata, not just
						// the plate's RowCount × ColumnCount wells.
						allLeds = Service.Calibrationdata.Select(o => (double)o.O2LedValue).ToList();
					}
					else if (analyte == CalculationType.pH)
					{
						allLeds = Service.Calibrationdata.Select(o => (double)o.PhLedValue).ToList();
					}

					ledDev = allLeds.StandardDeviation();
					ledAve = allLeds.Average();
					// The coefficient of variation is the standard deviation over the mean. For
					// example, a deviation of 5 over a mean of 100 gives 0.05, and a mean of 0
					// gives infinity or NaN under double division rather than an exception.
					ledCoefVar = ledDev / ledAve;

					Xlsxwrapper.SetValueForNamedRange(analytenameUpper + "_LED_AVERAGE",
						ledAve, StyleMap["NUMBER_STYLE"]);
					Xlsxwrapper.SetValueForNamedRange(analytenameUpper + "_STD_DEV",
						ledDev, StyleMap["NUMBER_STYLE"]);
					Xlsxwrapper.SetValueForNamedRange(analytenameUpper + "_CV",
						ledCoefVar, StyleMap["NUMBER_STYLE"]);

					//
					// Write out Well-Plate values
					//
					for (uint row = 1; row <= Service.Assay.Plate.RowCount; row++)
					{
						for (var col = 1; col <= Service.Assay.Plate.ColumnCount; col++)
						{
							// Calibrationdata is indexed in row-major order. On a plate with 12
							// columns, row 2 column 3 gives 12 × 1 + 2 = 14, so the list must hold
							// at least RowCount × ColumnCount entries.
							var i = (int)(Service.Assay.Plate.ColumnCount * (row - 1) + (col - 1));

							int led;
							int emi;
							var initRef = 0;
							string status;
							int gain;

							if (analyte == CalculationType.O2)
							{
								led = Service.Calibrationdata[i].O2LedValue;
								emi = Service.Calibrationdata[i].O2CalibrationEmissionValue;
								initRef = Service.Calibrationdata[i].O2InitialReferenceDeltaValue;
								status = Service.Calibrationdata[i].O2Status;
								gain = Service.Calibrationdata[i].O2Gain;
							}
							else if (analyte == CalculationType.pH)
							{
								led = Service.Calibrationdata[i].PhLedValue;
								emi = Service.Calibrationdata[i].PhCalibrationEmissionValue;
								initRef = Service.Calibrationdata[i].PhInitialReferenceDeltaValue;
								status = Service.Calibrationdata[i].PhStatus;
								gain = Service.Calibrationdata[i].pHGain;
							}
							else
							{
								// Any analyte other than O2 or pH ends the whole method at the
								// first well.
								return;
							}

							// Adding col and row to the range's start shifts each well past the
							// header column and header row. With the LED range starting at B5,
							// well (1,1) lands in C6.
							Xlsxwrapper.SetValue(ledValuesRange.SheetName,
								OpenXMLUtil.ColumnNumberToLabel(col + ledColNum), ledRowNum + row, led,
								StyleMap["INTEGER_GRID_STYLE"]);

							// Only the exact, case-sensitive string "Good" gets the good style.
							// Any other status, null included, gets the error style.
							Xlsxwrapper.SetValue(ledStatusValuesRange.SheetName,
								OpenXMLUtil.ColumnNumberToLabel(col + ledStatusColNum), ledStatusRowNum + row, status,
								"Good".Equals(status) ? StyleMap["GRID_GOOD_STYLE"] : StyleMap["GRID_ERROR_STYLE"]);

							Xlsxwrapper.SetValue(emissionValuesRange.SheetName,
								OpenXMLUtil.ColumnNumberToLabel(col + emissionColNum), emissionRowNum + row, emi,
								StyleMap["INTEGER_GRID_STYLE"]);

							Xlsxwrapper.SetValue(referenceDeltaRange.SheetName,
								OpenXMLUtil.ColumnNumberToLabel(col + referenceDeltaColNum), referenceDeltaRowNum + row,
								initRef,
								StyleMap["INTEGER_GRID_STYLE"]);

							Xlsxwrapper.SetValue(gainRange.SheetName,
								OpenXMLUtil.ColumnNumberToLabel(col + gainColNum), gainRowNum + row, gain,
								StyleMap["INTEGER_GRID_STYLE"]);

						}
					}
				}
			}
		}

		/// <summary>
		/// Draws a plate map at the GROUP_LAYOUT_LZ range with each well's group name. Each well's
		/// cell style shows whether it is unassigned, excluded or flagged by calibration. Each well
		/// is written inside its own try block, so one failing well is logged and the rest of the
		/// plate is still written.
		/// </summary>
		protected void WriteGroupLayout(WellConfiguration wellconfig)
		{
			// Make a wellplate representation with well-group names based on the well layout and current layout used at analysis time.
			var groupsheetRange = Xlsxwrapper.GetDefinedNameByKey("GROUP_LAYOUT_LZ");

			// The start row is both where the column headers go and the base that each plate row
			// is added to.
			var rowNum = UInt32.Parse(groupsheetRange.StartRow);

			//
			// write col-headers (numbers) out XB9:XY9     groupsheetRange.StartColumn
			//
			DrawWellplateHeadersAt(groupsheetRange.SheetName, groupsheetRange.StartColumn, rowNum);

			//Add extra column to account for the well-plate row headers
			var colAdj = OpenXMLUtil.ColumnLabelToNumber(groupsheetRange.StartColumn);
			var adjustedrowNum = rowNum;
			for (uint row = 1; row <= Service.Assay.Plate.RowCount; row++)
			{
				for (var col = 1; col <= Service.Assay.Plate.ColumnCount; col++)
				{
					// Same row-major index as the calibration grids. It is used both for Wells and
					// for matching WellsToExclude, which holds well indices.
					var i = (int)(Service.Assay.Plate.ColumnCount * (row - 1) + (col - 1));
					var wellgroup = Service.Assay.Plate.Wells[i].ParentGroup;

					try
					{
						var currColNumber = OpenXMLUtil.ColumnNumberToLabel(col + colAdj);

						// Unassigned wells are written and skipped before any exclusion or
						// calibration lookup, so they need no calibration data.
						if (wellgroup == null)
						{
							Xlsxwrapper.SetValue(groupsheetRange.SheetName, currColNumber, row + adjustedrowNum, "UNASSIGNED", StyleMap["UNASSIGNED_WELL"]);
							continue;
						}

						// Excluded wells keep their group name but are shown in the unselected
						// style, with no calibration check.
						if (Service.WellsToExclude != null
							&& Service.WellsToExclude.Contains(i))
						{
							Xlsxwrapper.SetValue(groupsheetRange.SheetName, currColNumber, row + adjustedrowNum, wellgroup.GroupName, StyleMap["UNSELECTED_WELL"]);
						}
						else
						{
							var groupName = wellgroup.GroupName;
							var showWarning = false;

							// The "O2" and "pH" keys must exist and LedStatusValues must cover the
							// plate. A missing key or row throws, the catch below logs it, and
							// that well's cell is not written.
							if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["O2"].LedStatusValues[(int)row - 1][col - 1] ==
								CalibrationQuality.Bad)
							{
								// The suffixes stack in this order, so a group "Control" bad on
								// both analytes is shown as "Control_XO2_XpH".
								groupName += "_XO2";
								showWarning = true;
							}

							if (Service.Assay.AssayDataSet.AnalyteCalibrationsByAnalyteName["pH"].LedStatusValues[(int)row - 1][col - 1] ==
								CalibrationQuality.Bad)
							{
								groupName += "_XpH";
								showWarning = true;
							}


							if (showWarning)
							{
								//!!CIDTI24 to match Protocol Selector, we don't color the wells with errors at all.
								Xlsxwrapper.SetValue(groupsheetRange.SheetName, currColNumber, row + adjustedrowNum,
									groupName, StyleMap["UNSELECTED_WELL"]);
							}
							else
							{
								// Wells that pass both calibration checks get the red-fill style.
								// Flagged wells use the unselected style above.
								Xlsxwrapper.SetValue(groupsheetRange.SheetName, currColNumber, row + adjustedrowNum,
									groupName, StyleMap["RED_FILL_GRID_STYLE"]);
							}
						}
					}
					catch (Exception ex)
					{
						// Logs the well's sheet row and column number, then the loops go on with
						// the next well.
						TraceHelper.WriteError("WriteGroupLayout; Exception at {0}, {1}: {2}\r\n{3}", adjustedrowNum + row,
							colAdj + col, ex.Message, ex.StackTrace);
					}
				}
			}
		}
	}
}
