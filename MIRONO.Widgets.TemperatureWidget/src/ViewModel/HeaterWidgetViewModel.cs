/*
 * Exports a second temperature widget through MEF, ordered "3", reusing TemperatureWidgetViewModel
 * without changes.
 */
using System.ComponentModel.Composition;

using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;

namespace MIRONO.Widgets.TemperatureWidget.ViewModel
{
   [Export(typeof(IWidget))]
   [ExportOrderMap("3")]
   public class HeaterWidgetViewModel : TemperatureWidgetViewModel
   {
   }
}
