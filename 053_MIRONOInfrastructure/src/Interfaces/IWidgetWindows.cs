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
}
