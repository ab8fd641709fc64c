/*
 * Declares calibration configuration settings: a read-only name, analyte count and descriptor
 * list, plus settable LED and dark targets, a validity percentage and a maximum LED value.
 */
using System.Collections.Generic;
using MIRONO.Infrastructure.Interfaces;

namespace XFECore
{
	public interface IXFE_CalibrationConfiguration
	{
		string CalibrationConfigurationName { get; }
		int NumberOfAnalytes { get; }
		IList<string> Descriptors { get; }
		IList<long> LEDTargets { get; set; }
		long DarkTarget { get; set; }
		double ValidityPercentage { get; set; }
		int MaximumLED { get; set; }
	}
}
