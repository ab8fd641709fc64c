/*
 * Holds a well together with its injection number and well group colour bytes.
 */
using MIRONO.Client.Domain.Assay;

namespace Xfe.View.Base.ViewModel.Summary
{
    public class WellInfo
    {
        public Well Well { get; set; }
        public string InjectionNumber { get; set; }
        public byte[] WellGroupColor { get; set; }
    }
}
