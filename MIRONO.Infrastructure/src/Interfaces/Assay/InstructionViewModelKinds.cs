namespace MIRONO.Infrastructure.Interfaces.Assay
{
    /// <summary>The view model of a calibration instruction.</summary>
    public interface ICalibrationInstructionViewModel : IInstructionViewModel
    {
    }

    /// <summary>The view model of an equilibrate instruction.</summary>
    public interface IEquilibrateInstructionViewModel : IInstructionViewModel
    {
    }

    /// <summary>The view model of a measure instruction.</summary>
    public interface IMeasureInstructionViewModel : IInstructionViewModel
    {
    }

    /// <summary>The view model of an injection instruction.</summary>
    public interface IInjectionInstructionViewModel : IInstructionViewModel
    {
    }

    /// <summary>The view model of a custom (user defined) instruction.</summary>
    public interface ICustomInstructionViewModel : IInstructionViewModel
    {
    }
}
