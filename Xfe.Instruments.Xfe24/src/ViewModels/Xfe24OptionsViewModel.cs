/*
 * Publishes the XFe24 entry for the instrument options screen as a non-shared MEF part, fixing its
 * name, icon, id, header, description and tooltip. Save and cancel are enabled only once the view
 * holds unsaved changes. A property-change callback marks the view dirty after initialization and
 * then refreshes the commands.
 */
using System.ComponentModel.Composition;
using System.Windows;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Options;
using XfeInstrumentBase.ViewModels;

namespace Xfe.Instruments.Xfe24.ViewModels
{
   [Export(typeof(IInstrumentOptionsPart))]
   [PartCreationPolicy(CreationPolicy.NonShared)]
   [ExportOrderMap("1")]
   public class Xfe24OptionsViewModel : InstrumentOptionsViewModelBase, IInstrumentOptionsPart, IXfe24Options
   {
      protected override string DeviceSuffix => "24";

      public string Description { get { return "XFe24 Extracellular Flux Analyzer"; } }

      public string Tooltip { get { return "XFe24 Analyzer simultaneously measures oxygen consumption\nrate (OCR), and extracellular acidification rate (ECAR)"; } }

      /// <summary>
      /// Both checks must pass, so an unchanged view cannot save even when the base would allow it.
      /// </summary>
      public override bool CanSave(object arg)
      {
         if (IsDirty && base.CanSave(arg))
         {
            return true;
         }

         return false;
      }

      public override bool CanCancel(object arg)
      {
         if (base.CanCancel(arg) && IsDirty)
         {
            return true;
         }

         return false;
      }

      public string Header { get { return "XFe24"; } }

      public Xfe24OptionsViewModel()
      {
         Name = "XFe24";
         Icon = "XFE24_ICON";
         Id = AppAndInstrumentLocator.Xfe24Guid;
      }

      private static void OnPropertyValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
      {
         Xfe24OptionsViewModel viewModel = o as Xfe24OptionsViewModel;
         // Changes made before initialization, such as while loading settings, neither mark the
         // view dirty nor refresh commands.
         if (viewModel.initialized)
         {
            if (!viewModel.IsDirty)
            {
               viewModel.IsDirty = true;
            }

            viewModel.UpdateCommands();
         }
      }
   }

}
