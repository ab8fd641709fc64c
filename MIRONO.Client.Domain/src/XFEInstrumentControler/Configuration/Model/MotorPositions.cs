/*
 * Groups a Tray and a Probe, both created in the constructor so that neither starts null.
 */
namespace XFEInstrumentControler.Configuration.Model
{
  public class MotorPositions
  {
    public MotorPositions()
    {
      this.Tray = new Tray();
      this.Probe = new Probe();
    }

    public Tray Tray { get; set; }

    public Probe Probe { get; set; }
  }
}
