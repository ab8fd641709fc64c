/*
 * Holds the in-use state of a port for a well; the constructor passes only the assay to the base
 * class, and IsPortInUse always returns false.
 */
using Microsoft.Practices.Prism.ViewModel;
using MIRONO.Client.Domain.Assay;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.View.Base.ViewModel
{
    public class WellPortViewModel: AssayBaseViewModel
    {
        public WellPortViewModel(IXfeAssay xfeAssay, Well well, PortInfo port)
            : base(xfeAssay)
        {
        }

        public bool IsPortInUse
        {
            get
            {
                return false;
            }
        }
    }
}
