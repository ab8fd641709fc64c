/*
 * Holds a port's information together with its selected state, both set only through the
 * constructor.
 */
using MIRONO.Client.Domain.Assay.Protocol;

namespace Xfe.View.Base.ViewModel.Summary
{
    public class PortSelectionInfo
    {
        public PortInfo PortInfo { get; private set; }
        public bool IsSelected { get; private set; }

        public PortSelectionInfo(PortInfo p, bool i)
        {
            PortInfo = p;
            IsSelected = i;
        }
    }
}
