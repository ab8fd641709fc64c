/*
 * Holds the heat-map display settings (value range, color-stop bounds, stop count, gradient colors
 * and title) as bindable properties, and offers a command that opens an options dialog for this
 * same object. Each setter stores its value and raises a change notification, so a dialog or chart
 * bound to the instance sees edits at once. The command is enabled only while the security service
 * grants the tool-configuration permission, and UpdateCommands makes bound controls ask again.
 * ViewType chooses which dialog opens, so it has to be set before the command runs.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Interfaces.ChartOptions;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure.Diagnostics;

namespace MIRONO.Presentation.Controls.WellMap
{
    public class HeatMapOptionsViewModelBase : ViewModelBase, IHeatMapOptionsViewModelBase
    {
        public HeatMapOptionsViewModelBase()
        {
                      // The command's enabled state comes from CanShowHeatMapOptionsDialog and its
                      // action from ExecuteShowHeatMapOptionsDialog; both are virtual, so
                      // subclasses can change either one.
                      ShowHeatMapOptionsDialogCommand = new RelayCommand(ExecuteShowHeatMapOptionsDialog,
                                                                           CanShowHeatMapOptionsDialog);

            
        }

        public override void Dispose()
        {
            try
            {
                // The command reference is dropped before base cleanup runs, and any exception
                // from either step goes to the shared handler instead of leaving Dispose.
                ShowHeatMapOptionsDialogCommand = null;
                base.Dispose();
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        /// <summary>
        /// No check ties HeatMapMin to HeatMapMax; every assignment raises a notification, even
        /// when the value has not changed.
        /// </summary>
        public Double HeatMapMin
        {
            get { return _heatMapMin; }
            set
            {
                _heatMapMin = value;
                RaisePropertyChanged(() => HeatMapMin);
            }
        }
        private Double _heatMapMin;

        public Double HeatMapMax
        {
            get { return _heatMapMax; }
            set
            {
                _heatMapMax = value;
                RaisePropertyChanged(() => HeatMapMax);
            }
        }
        private Double _heatMapMax;

        
        public Int32 ColorStopMin
        {
            get { return _colorStopMin; }
            set
            {
                _colorStopMin = value;
                RaisePropertyChanged(() => ColorStopMin);
            }
        }
        private Int32 _colorStopMin;

        
        public Int32 ColorStopMax
        {
            get { return _colorStopMax; }
            set
            {
                _colorStopMax = value;
                RaisePropertyChanged(() => ColorStopMax);
            }
        }
        private Int32 _colorStopMax;

        public Int32 GradientStops
        {
            get { return _gradientStops; }
            set
            {
                _gradientStops = value;
                RaisePropertyChanged(() => GradientStops);
            }
        }
        private Int32 _gradientStops;

        /// <summary>
        /// A notification is raised only when the whole list is replaced, because List&lt;Color&gt;
        /// reports no changes to its items.
        /// </summary>
        public List<Color> CurrentGradient
        {
            get { return _currentGradient; }
            set
            {
                _currentGradient = value;
                RaisePropertyChanged(() => CurrentGradient);
            }
        }
        private List<Color> _currentGradient;

        public String HeatMapTitle
        {
            get { return _heatMapTitle; }
            set
            {
                _heatMapTitle = value;
                RaisePropertyChanged(() => HeatMapTitle);
            }
        }
        private String _heatMapTitle;

        /// <summary>
        /// Makes bound controls call CanShowHeatMapOptionsDialog again, for example after the
        /// user's permissions change.
        /// </summary>
        public override void UpdateCommands()
        {
            ShowHeatMapOptionsDialogCommand.OnCanExecuteChanged();
        }

        public RelayCommand ShowHeatMapOptionsDialogCommand { get; private set; }

        /// <summary>
        /// Returns false when no security service is present, and also when the permission check
        /// throws, since the handler swallows the exception and can keeps its initial false.
        /// </summary>
        public virtual Boolean CanShowHeatMapOptionsDialog(Object arg)
        {
            var can = false;
            try
            {
                if (SecurityService != null && SecurityService.CanDo(Permission.ToolsConfigureVariables))
                {
                    can = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
            return can;
        }
        /// <summary>
        /// Passes this view model to the dialog service together with ViewType; a failure is logged
        /// through the handler and is not rethrown to the command caller.
        /// </summary>
        public virtual void ExecuteShowHeatMapOptionsDialog(Object arg)
        {
            try
            {
                TraceHelper.WriteInfo("ExecuteShowHeatMapOptionsDialog;");
                DialogService.LaunchDialog(ViewType, this, null);
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }

        }

        public Type ViewType { get; set;  }

    }
}
