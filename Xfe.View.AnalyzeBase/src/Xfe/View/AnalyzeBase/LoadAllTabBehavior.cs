/*
 * Attached to a RadTabControl, this behavior briefly selects the first tab each time the control
 * raises Loaded, forces a layout pass, then restores the earlier selection and lays out again;
 * errors go to ExceptionHelper.
 */
using System;
using System.Windows.Interactivity;
using Telerik.Windows.Controls;
using System.Windows;
using MIRONO.Infrastructure.Diagnostics;

namespace Xfe.View.AnalyzeBase
{
  public class LoadAllTabBehavior : Behavior<RadTabControl>
  {
    protected override void OnAttached()
    {
      try
      {
        base.OnAttached();
        AssociatedObject.Loaded += (s, e) =>
        {
          try
          {
            var tabControl = AssociatedObject;
            // Saved first because selecting tab 0 changes SelectedIndex; for example, index 2 is
            // put back once tab 0 has been laid out.
            var index = tabControl.SelectedIndex;
            if (tabControl.Items.Count > 0 && tabControl[0] != null)
            {
              tabControl[0].IsSelected = true;
              tabControl.UpdateLayout();
              tabControl.SelectedIndex = index;
              tabControl.UpdateLayout();
            }
          }
          catch (Exception exc)
          {
            ExceptionHelper.HandleException(exc);
          }
        };
      }
      catch (Exception exc)
      {
        ExceptionHelper.HandleException(exc);
      }
    }
  }
}
