/*
 * Declares an analyte's calibration record. It holds a temperature, a date and two completion
 * flags, integer lists of offsets, emissions, LED and gain values, lists of quality and validity
 * entries, integer targets, and a gain equation with slope lists.
 */
using MIRONO.Infrastructure.Interfaces;
using System.Collections.Generic;
using MIRONO.Client.Domain;

namespace XFECore
{
	public interface IXFECalibrationData
	{
		double Temperature { get; set; }
		System.DateTime CalibrationDate { get; set; }
		/// <summary>
		/// AnalyteName, NumWells, NumChannels and GainEquation are get-only; all the lists have
		/// setters, so callers can replace them outright.
		/// </summary>
		string AnalyteName { get; }
		int NumWells { get; }
		int NumChannels { get; }
		bool DarkCalibrationDone { get; set; }
		bool LEDCalibrationDone { get; set; }

		List<int> Offsets { get; set; }
		List<int> DarkEmissions { get; set; }
		List<int> LEDValues { get; set; }
		List<int> GainValues { get; set; }

		List<int> Emissions { get; set; }
		List<CalibrationQuality> LEDCalibrationQuality { get; set; }
		List<bool> ValidOffsetCalibrations { get; set; }

		List<int> InitialReferenceDeltas { get; set; }
		int DarkEmissionTarget { get; set; }
		int EmissionTarget { get; set; }

        IXFE_MasterCurve GainEquation { get; }
        List<double> Slopes { get; set; }
        List<double> SlopeOffsets { get; set; }
    }
}
