namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>The calibration data of an instrument run, as the calibration data file manager records it.</summary>
    public interface ICalibrationData
    {
    }

    /// <summary>An assay's measured data set: its ticks, rate spans and data modifiers.</summary>
    public interface IXfeAssayDataSet
    {
    }
}

namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>A calculated result: a matrix of data points with its names and units.</summary>
    public interface ICalculatedResult
    {
    }

    /// <summary>A set of calculated results of one assay.</summary>
    public interface ICalculatedResultSet
    {
    }
}
