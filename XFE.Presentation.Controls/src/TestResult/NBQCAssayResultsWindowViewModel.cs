/*
 * View model for a modal QC assay results dialog with OK and Cancel buttons that turns the
 * instrument status LED amber while it is open. Its constructor wires the help, positive, negative
 * and navigation commands, sets the button labels and visibility, and asks the service proxy for
 * the amber LED. OK closes the dialog and restores the LED. Cancel builds a PDF report from
 * ResultsInterface for the current instrument and restores the LED without closing the dialog.
 * Help closes the dialog, restores the LED and publishes a help event, while navigation opens the
 * string passed as the command argument.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Windows;
using CommonServiceLocator;
using Telerik.Windows.Controls;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Presentation.Controls.TestResult
{
  public class NBQCAssayResultsWindowViewModel : WidgetViewModelBase<INBQCTestResultWindow>
  {
    #region Fields
    /// <summary>
    /// Holds the service proxy once it has been imported, assigned or resolved, so the getter only
    /// has to resolve it once.
    /// </summary>
    private TestResultType _status;
    private IXFEServiceProxy _serviceProxy;
    #endregion

    public NBQCAssayResultsWindowViewModel()
    {
      DisplayHelpCommand = new RelayCommand(ExecuteDisplayHelp, CanDisplayHelp);
      PositiveResponseCommand = new RelayCommand(ExecutePositiveResponse, CanPositiveResponse);
      NegativeResponseCommand = new RelayCommand(ExecuteNegativeResponse, CanNegativeResponse);
      RequestNavigationCommand = new RelayCommand(ExecuteRequestNavigation, CanRequestNavigation);

      this.PositiveButtonLabel = "OK";
      this.NegativeButtonLabel = "Cancel";

      this.IsNegativeButtonVisible = true;
      this.IsPositiveButtonVisible = true;

      this.IsModal = true;

      //LED should be in Amber
      this.InstrumentStatusAmberLED_ON();
    }

    [Import]
    protected IXFEServiceProxy ServiceProxy
    {
      // Uses the imported or assigned proxy when there is one; otherwise it resolves one from the
      // global service locator and caches it in _serviceProxy.
      get { return _serviceProxy ?? (_serviceProxy = ServiceLocator.Current.GetInstance<IXFEServiceProxy>()); }
      set { _serviceProxy = value; }
    }

    #region ImportOnLoad Event

    /// <summary>
    ///  Select the Amber LED
    /// </summary>
    private void InstrumentStatusAmberLED_ON()
    {
      // Both LED helpers do nothing when no proxy is available or no instrument is connected, so
      // the dialog still works offline.
      if (ServiceProxy == null)
        return;
      if (ServiceProxy.IsConnectedToInstrument == false)
        return;

      ServiceProxy.SetInstrumentStatusLEDToAmber(true);
    }

    /// <summary>
    ///  Restores the LED colors to green or amber depending of the data quality state
    /// </summary>
    private void RestoresInstrumentStatusLED()
    {
      if (ServiceProxy == null)
        return;
      if (ServiceProxy.IsConnectedToInstrument == false)
        return;

      // Unlike the amber call, this asks the service to restore the LED to its usual colour for
      // the current state instead of setting a fixed colour.
      ServiceProxy.RestoreInstrumentStatusLED(true);
    }

    #endregion

    public override string Name
    {
      get { return String.Empty; }
    }

    private string _title;
    public string Title
    {
      get
      {
        return _title;
      }
      set
      {
        // Title and Message raise PropertyChanged only when the text actually changes, using
        // ordinal string comparison.
        if (_title != value)
        {
          _title = value;
          this.RaisePropertyChanged(() => this.Title);
        }
      }
    }

    private string _message;
    public string Message
    {
      get
      {
        return _message;
      }
      set
      {
        if (_message != value)
        {
          _message = value;
          this.RaisePropertyChanged(() => this.Message);
        }
      }
    }

    private string _icon;
    public string Icon
    {
      get
      {
        return _icon;
      }
      set
      {
        if (!Equals(_icon, value))
        {
          _icon = value;
          this.RaisePropertyChanged(() => this.Icon);
        }
      }
    }

    private INBDataQCTestResult _resultsInterface;
    public INBDataQCTestResult ResultsInterface
    {
      get { return _resultsInterface; }
      // Raises PropertyChanged on every assignment, even when the same object is assigned again,
      // so bound views refresh each time; Results and ResultsLevel behave the same way.
      set
      {
        _resultsInterface = value;
        RaisePropertyChanged(() => ResultsInterface);
      }
    }

    private string _positiveButtonLabel;
    public string PositiveButtonLabel
    {
      get
      {
        return _positiveButtonLabel;
      }
      set
      {
        if (_positiveButtonLabel == value)
        {
          return;
        }

        _positiveButtonLabel = value;
        this.RaisePropertyChanged(() => this.PositiveButtonLabel);
      }
    }

    private string _positive2ButtonLabel;
    public string Positive2ButtonLabel
    {
      get
      {
        return _positive2ButtonLabel;
      }
      set
      {
        if (_positive2ButtonLabel == value)
        {
          return;
        }

        _positive2ButtonLabel = value;
        this.RaisePropertyChanged(() => this.Positive2ButtonLabel);
      }
    }

    private string _negativeButtonLabel;
    public string NegativeButtonLabel
    {
      get
      {
        return _negativeButtonLabel;

      }
      set
      {
        if (_negativeButtonLabel == value)
        {
          return;
        }

        _negativeButtonLabel = value;
        this.RaisePropertyChanged(() => this.NegativeButtonLabel);
      }
    }

    private bool _isNegativeButtonVisible;
    public bool IsNegativeButtonVisible
    {
      get
      {
        return _isNegativeButtonVisible;
      }
      set
      {
        if (_isNegativeButtonVisible == value)
        {
          return;
        }

        _isNegativeButtonVisible = value;
        this.RaisePropertyChanged(() => this.IsNegativeButtonVisible);
      }
    }

    private bool _isPositiveButtonVisible;
    public bool IsPositiveButtonVisible
    {
      get
      {
        return _isPositiveButtonVisible;
      }
      set
      {
        if (_isPositiveButtonVisible == value)
        {
          return;
        }

        _isPositiveButtonVisible = value;
        this.RaisePropertyChanged(() => this.IsPositiveButtonVisible);
      }
    }

    private bool _isPositive2ButtonVisible;
    public bool IsPositive2ButtonVisible
    {
      get
      {
        return _isPositive2ButtonVisible;
      }
      set
      {
        if (_isPositive2ButtonVisible == value)
        {
          return;
        }

        _isPositive2ButtonVisible = value;
        this.RaisePropertyChanged(() => this.IsPositive2ButtonVisible);
      }
    }

    private ObservableCollection<NBQCResult> _nbqcResults;
    public ObservableCollection<NBQCResult> Results
    {
      get { return _nbqcResults; }
      set
      {
        _nbqcResults = value;
        this.RaisePropertyChanged(() => this.Results);
      }
    }

    private ObservableCollection<NBQCResult> _nbqcResultsLevel;
    public ObservableCollection<NBQCResult> ResultsLevel
    {
      get { return _nbqcResultsLevel; }
      set
      {
        _nbqcResultsLevel = value;
        this.RaisePropertyChanged(() => this.ResultsLevel);
      }
    }

    /// <summary>
    /// Lets the positive and negative buttons requery their enabled state; the help and navigation
    /// commands are not refreshed here.
    /// </summary>
    protected override void UpdateCommands()
    {
      base.UpdateCommands();

      PositiveResponseCommand.OnCanExecuteChanged();
      NegativeResponseCommand.OnCanExecuteChanged();
    }

    #region DisplayHelp
    public RelayCommand DisplayHelpCommand { get; private set; }

    public virtual bool CanDisplayHelp(object arg)
    {
      // This and the other Can methods apart from CanRequestNavigation return true whenever they
      // are asked, so their buttons are always enabled.
      bool result = false;
      try
      {
        result = true;
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }

      return result;
    }

    public virtual void ExecuteDisplayHelp(object arg)
    {
      try
      {
        // The dialog is closed first and the LED restored second, so the instrument goes back to
        // its normal status before help opens.
        this.ExecuteCloseWidgetDialog(null);

        //Restores LED colors
        this.RestoresInstrumentStatusLED();

        // Always send this event
        EventAggregator.GetEvent<DisplayHelpEvent>().Publish(0);
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }
    }
    #endregion

    #region Positive2Response
    /// <summary>
    /// Positive 2 is not going to be used
    /// </summary>
    public RelayCommand Positive2ResponseCommand { get; private set; }

    public virtual bool CanPositive2Response(object arg)
    {
      bool result = false;
      try
      {
        result = true;
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }

      return result;
    }
    #endregion

    #region PositiveResponse
    public RelayCommand PositiveResponseCommand { get; private set; }

    public virtual bool CanPositiveResponse(object arg)
    {
      bool result = false;
      try
      {
        result = true;
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }

      return result;
    }

    /// <summary>
    /// Just close
    /// </summary>
    /// <param name="arg"></param>
    public virtual void ExecutePositiveResponse(object arg)
    {
      try
      {
        // The OK path only closes the dialog and restores the LED; it leaves the results and the
        // report untouched.
        this.ExecuteCloseWidgetDialog(null);

        //Restores LED colors
        this.RestoresInstrumentStatusLED();
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }
    }

    #endregion

    #region NegativeResponse
    public RelayCommand NegativeResponseCommand { get; private set; }

    public virtual bool CanNegativeResponse(object arg)
    {
      bool result = false;
      try
      {
        result = true;
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }

      return result;
    }

    /// <summary>
    /// Generate a Report
    /// </summary>
    /// <param name="arg"></param>
    public virtual void ExecuteNegativeResponse(object arg)
    {
      try
      {
        // Generate the report.
        var reportService = ServiceLocator.Current.GetInstance<IReportService>();
        if (reportService != null)
        {
          // CurrentInstrument is read from the proxy at this moment; any exception from this line
          // or from the report call jumps to the handler and skips the LED restore below.
          reportService.CreateNBQCPDFReport(this.ResultsInterface, this.ServiceProxy.CurrentInstrument.Id);
        }

        //Restores LED colors
        this.RestoresInstrumentStatusLED();
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }
    }
    #endregion

    #region RequestNavigation
    public RelayCommand RequestNavigationCommand { get; private set; }

    public bool CanRequestNavigation(object arg)
    {
      bool result = false;
      try
      {
        // Navigation is enabled only when a security service exists and grants the WaveWeb
        // permission; a null service means the command stays disabled.
        if (SecurityService != null && SecurityService.CanDo(Permission.WaveWeb))
        {
          result = true;
        }
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }

      return result;
    }

    public void ExecuteRequestNavigation(object arg)
    {
      try
      {
        TraceHelper.WriteInfo("ExecuteRequestNavigation;");
        // The argument must be a string, such as a URL or file path, passed to the operating
        // system shell; a non-string argument or a failed start goes to the exception handler.
        System.Diagnostics.Process.Start((string)arg);
      }
      catch (Exception ex)
      {
        ExceptionHelper.HandleException(ex);
      }
    }
    #endregion
  }
}
