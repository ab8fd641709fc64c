/*
 * View model contract that adds only a way to hand it an assay.
 */
namespace MIRONO.Infrastructure.Interfaces.Assay
{
    public interface IAnalyzeHomeNavigation : IViewModel
    {
        void SetAssay(IXfeAssay IXfeAssay);
    }
}
