/*
 * Represents an equilibrate step in the protocol editor: the constructor passes the assay and a
 * null instruction to the base view model and sets a fixed icon key and name, and Duration is
 * always zero seconds.
 */
using System;
using Xfe.View.Base.ViewModel.Protocol;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;

namespace Xfe.View.Design.ViewModel.AssayDesign.Protocol
{
    public class EquilibrateInstructionViewModel : ProtocolInstructionBaseViewModel, IEquilibrateInstructionViewModel
    {
        #region Constructor

        public EquilibrateInstructionViewModel(IXfeAssay xfeAssay) : base(xfeAssay, null)
        {
            Icon = "Equilibrate_Icon_Dark";
            Name = "Equilibrate";
        }

        #endregion

        #region Public Properties

        public override TimeSpan Duration
        {
            get
            {
                return TimeSpan.FromSeconds(0);
            }
        }

        #endregion

    }
}
