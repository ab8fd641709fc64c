/*
 * Desktop analysis frame view model that registers four property panes in a fixed order and lets
 * each visualization decide whether it supports an assay.
 */
using System.ComponentModel.Composition;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using Xfe.View.PropertyPanes.ViewModel;

namespace Xfe.View.AnalyzeBase.ViewModel
{
  [PartCreationPolicy(CreationPolicy.NonShared)]
  [Export(typeof(IAnalyzeDesktopFrameViewModel))]
  [Export(typeof(AnalyzeDesktopFrameViewModel))]
  public class AnalyzeDesktopFrameViewModel : AnalyzeFrameViewModelBase, IAnalyzeDesktopFrameViewModel
  {
    protected override void LoadPropertyPanes()
    {
      AddPropertyPane<AnalyzeAssayEditorViewModel>();
      AddPropertyPane<PlateMapEditorViewModel>();
      AddPropertyPane<ModifyInjectionsViewModel>();
      AddPropertyPane<AssayPropertiesViewModel>();
    }

    /// <summary>
    /// Delegates wholly to the view, with no check of its own on the assay.
    /// </summary>
    protected override bool IsViewSupported(IVisualization view, IXfeAssay assay)
    {
      return view.IsSupported(assay);
    }
  }
}
