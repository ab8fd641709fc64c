/*
 * Copies the slider thumb's new value into the view model's selected measurement number. It acts
 * only when the DataContext is an AnalyzeBaseViewModel, and hands any exception to the shared
 * handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Controls.Editors;
using MIRONO.Infrastructure.Diagnostics;

namespace Xfe.View.AnalyzeBase.Controls.MeasurementBar
{
    public partial class MironoMeasurementRateBar : UserControl
    {
        public MironoMeasurementRateBar()
        {
            InitializeComponent();
        }

        #region Private Methods

        private void slider_ThumbValueChanged(object sender, ThumbValueChangedEventArgs<double> e)
        {
            try
            {
                AnalyzeBaseViewModel viewModel = this.DataContext as AnalyzeBaseViewModel;
                if (viewModel != null)
                {
                    // The cast truncates toward zero, so a thumb value of 3.9 selects measurement
                    // 3.
                    viewModel.SelectedMeasurementNumber = (int)e.NewValue;
                }
            }
            catch (Exception ex)
            {
                ExceptionHelper.HandleException(ex);
            }
        }

        #endregion
    }
}
