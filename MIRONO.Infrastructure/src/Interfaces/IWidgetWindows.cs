namespace MIRONO.Infrastructure.Interfaces
{
    /// <summary>The probe widget's popup: raise and lower the probes, load and strip the cartridge.</summary>
    public interface IProbesPopupWindow : IWidgetPopupWindow
    {
    }

    /// <summary>The temperature widget's popup: the tray temperature, its set point and the heater.</summary>
    public interface ITemperaturePopupWindow : IWidgetPopupWindow
    {
    }

    /// <summary>The tray widget's popup: open and close the tray.</summary>
    public interface ITrayPopupWindow : IWidgetPopupWindow
    {
    }

    /// <summary>The status widget, the shell's status bar entry fed by the controller's events.</summary>
    public interface IStatusWidget : IWidget
    {
    }

    /// <summary>The status widget's popup: the status history.</summary>
    public interface IStatusPopupWindow : IWidgetPopupWindow
    {
    }

    /// <summary>The status widget's assay complete window: open the tray or close the lid.</summary>
    public interface IAssayCompleteActionWindow : IWidgetPopupWindow
    {
    }

    /// <summary>The status widget's busy saving file window.</summary>
    public interface IBusySavingFileWindow : IWidgetPopupWindow
    {
    }

    /// <summary>The status widget's cartridge barcode failure window.</summary>
    public interface ICartridgeBarcodeFailureActionWindow : IWidgetPopupWindow
    {
    }

    /// <summary>The status widget's plate barcode failure window.</summary>
    public interface IPlateBarcodeFailureActionWindow : IWidgetPopupWindow
    {
    }

    /// <summary>The status widget's plate orientation error window.</summary>
    public interface IPlateOrientationErrorStatusWindow : IWidgetPopupWindow
    {
    }

    /// <summary>The status widget's controller must be rebooted window.</summary>
    public interface IControllerMustBeRebootedView : IWidgetPopupWindow
    {
    }

    /// <summary>The status widget's door closing timer window.</summary>
    public interface IDoorClosingTimerWindow : IWidgetPopupWindow
    {
    }

    /// <summary>The status widget's windows asking for a cartridge, kit or plate barcode typed in.</summary>
    public interface IRequestCartridgeBarcodeInfoWindow : IWidgetPopupWindow
    {
    }

    public interface IRequestKitBarcodeInfoWindow : IWidgetPopupWindow
    {
    }

    public interface IRequestPlateBarcodeInfoWindow : IWidgetPopupWindow
    {
    }

    /// <summary>The status widget's tray temperature alarm window.</summary>
    public interface ITrayTemperatureAlarmStatusWindow : IWidgetPopupWindow
    {
    }

    /// <summary>The status widget's service log window.</summary>
    public interface IServiceLogWindow : IWidgetPopupWindow
    {
    }
}
