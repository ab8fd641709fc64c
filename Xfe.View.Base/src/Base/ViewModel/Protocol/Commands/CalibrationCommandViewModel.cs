/*
 * Presents a calibration protocol step with a fixed name, icon and description. Its duration
 * always reports zero, so the step adds no time.
 */
namespace Xfe.View.Base.ViewModel.Protocol.Commands
{
    public class CalibrationCommandViewModel : CommandViewModelBase
    {
        public CalibrationCommandViewModel(MIRONO.Infrastructure.Interfaces.IInstrumentCommandBase command, MIRONO.Infrastructure.Interfaces.IInstrumentType assayInstrument, MIRONO.Infrastructure.Interfaces.IXfeAssay assay) : base(command, assayInstrument, assay) { }

        public string CommandName { get { return "Calibration"; } }
        public string Icon { get { return "Calibrate_Icon_Dark"; } }

        public override string Description
        {
            get
            {
                return "Calibration Command";
            }
        }

        public override System.TimeSpan Duration
        {
            get { return System.TimeSpan.FromSeconds(0.0); }
            // Assignments are discarded: Command.Duration is never read or changed, and no
            // notification is raised.
            set { }
        }
    }
}
