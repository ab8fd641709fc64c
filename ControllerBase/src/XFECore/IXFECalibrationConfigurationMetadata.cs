/*
 * Declares a contract exposing only a read-only calibration configuration name.
 */
using MIRONO.Infrastructure.Interfaces;

namespace XFECore
{
	public interface IXFECalibrationConfigurationMetadata
	{
		string CalibrationConfigurationName { get; }
	}
}
