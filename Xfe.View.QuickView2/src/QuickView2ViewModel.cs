using System.ComponentModel.Composition;
using Xfe.View.AnalyzeBase;

namespace Xfe.View.QuickView2
{
    /// <summary>
    /// View model of quick view 2: the rates of the opened assay per group and measurement, as the
    /// analysis base computes them.
    /// </summary>
    [Export(typeof(QuickView2ViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class QuickView2ViewModel : AnalyzeBaseViewModel
    {
    }
}
