/*
 * Code-behind for the analysis frame view, created per import through MEF and given its
 * AnalyzeDesktopFrameViewModel by the imported ViewModel property, which sets DataContext. Setting
 * DataContext subscribes the view to the view model's PropertyChanged, and three property names
 * drive tab initialization, property-pane storyboards and selection of this view in a parent
 * RadTabControl. Tab initialization selects the first tab once, updates layout and restores the
 * original selection, either on the tab control's first Loaded or on a SelectedTabIndex change.
 * Preview mouse handlers swallow repeated clicks on the apply buttons.
 */
using System;
using MIRONO.Presentation.Controls;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using System.Windows.Controls;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows;
using Xfe.View.AnalyzeBase.ViewModel;
using Telerik.Windows.Controls;
using MIRONO.Infrastructure.Diagnostics;

namespace Xfe.View.AnalyzeBase
{
  [Region(Regions.MainScreen)]
  [PartCreationPolicy(CreationPolicy.NonShared)]
  [Export(typeof(IAnalyzeFrameView))]
  [Export(typeof(StandardAnalysisFrameView))]
  public partial class StandardAnalysisFrameView : UserControl, IAnalyzeFrameView
  {
    /// <summary>
    /// Set only once the first tab has actually been selected; while it is false, a Loaded or
    /// SelectedTabIndex event with no tabs leaves initialization pending.
    /// </summary>
    private bool _isFirstLoad;


    public StandardAnalysisFrameView()
    {
      InitializeComponent();
      DataContextChanged += OnDataContextChanged;
      Unloaded += StandardAnalysisFrameView_Unloaded;
      AnalysisTabControl.Loaded += OnAnalysisTabControlLoaded;
    }

    public void Dispose()
    {
    }

    private void OnAnalysisTabControlLoaded(object sender, RoutedEventArgs e)
    {
      var index = AnalysisTabControl.SelectedIndex;
      InitializeSummaryTab(index);
    }

    /// <summary>
    /// Does its work at most once: after it succeeds, the flag blocks later calls and the Loaded
    /// handler is removed. orgIndex is the selection to restore, such as 3 taken from the view
    /// model rather than from the control.
    /// </summary>
    private void InitializeSummaryTab(int orgIndex)
    {
      try
      {
        if (!_isFirstLoad)
        {
          if (AnalysisTabControl.Items.Count > 0 && AnalysisTabControl[0] != null)
          {
            _isFirstLoad = true;
            AnalysisTabControl[0].IsSelected = true;
            AnalysisTabControl.UpdateLayout();
            AnalysisTabControl.SelectedIndex = orgIndex;
            AnalysisTabControl.UpdateLayout();
            AnalysisTabControl.Loaded -= OnAnalysisTabControlLoaded;
          }
        }
      }
      catch (Exception exc)
      {
        ExceptionHelper.HandleException(exc);
      }
    }



    private void StandardAnalysisFrameView_Unloaded(object sender, RoutedEventArgs e)
    {
      Dispose();
    }


    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      try
      {
        // A DataContext without INotifyPropertyChanged leaves the view with no subscription, so
        // none of the reactions below run.
        var notify = DataContext as INotifyPropertyChanged;
        if (notify != null)
        {
          notify.PropertyChanged += OnPropertyChanged;
        }
      }
      catch (Exception exc)
      {
        ExceptionHelper.HandleException(exc);
      }
    }


    private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      try
      {
        switch (e.PropertyName)
        {
          case "SelectedTabIndex":
            {
              var viewModel = DataContext as AnalyzeDesktopFrameViewModel;
              if (viewModel != null)
              {
                InitializeSummaryTab(viewModel.SelectedTabIndex);
              }
              break;
            }
          // downSB plays when the pane becomes active and upSB when it closes; a storyboard that
          // TryFindResource cannot find is skipped.
          case "IsPropertyPaneActive":
          {
            var viewModel = DataContext as IAnalyzeDesktopFrameViewModel;
            if (viewModel.IsPropertyPaneActive)
            {
              var pane = TryFindResource("downSB") as System.Windows.Media.Animation.Storyboard;
              if (pane != null) pane.Begin();
            }
            else
            {
              var pane = TryFindResource("upSB") as System.Windows.Media.Animation.Storyboard;
              if (pane != null) pane.Begin();

            }
            break;
          }
          case "IsActive":
          {
            // Brings this view to the front when it sits directly inside a RadTabControl.
            var opernTab = Parent as RadTabControl;
            if (opernTab != null)
              opernTab.SelectedItem = this;
            break;
          }
        }
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }
    }


    /// <summary>
    /// MEF fills this import, so the view model arrives through the setter and reaches
    /// OnDataContextChanged.
    /// </summary>
    [Import]
    private AnalyzeDesktopFrameViewModel ViewModel
    {
      get { return DataContext as AnalyzeDesktopFrameViewModel; }
      set { DataContext = value; }
    }

    private void ApplyNormalizationButton_OnPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      // A ClickCount of 2 or more marks the second click of a double-click as handled, so the
      // button sees only one press.
      if (e.ClickCount >= 2)
      {
        e.Handled = true;
      }
    }

    private void ApplyDataQCButton_OnPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      if (e.ClickCount >= 2)
      {
        e.Handled = true;
      }
    }

    private void ApplyModifyButton_OnPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      if (e.ClickCount >= 2)
      {
        e.Handled = true;
      }
    }

    private void ContentControl_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      e.Handled = true;
    }
  }
}
