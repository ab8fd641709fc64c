using System.Collections.Generic;
using System.Windows.Media;
using MIRONO.Infrastructure.Interfaces.Assay;

namespace Xfe.View.AnalyzeBase.Data
{
    /// <summary>
    /// Saved heat map settings copied from the view's heat map settings.
    /// </summary>
    public class HeatMapOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HeatMapOptions"/> class.
        /// </summary>
        public HeatMapOptions()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HeatMapOptions" /> class.
        /// </summary>
        /// <param name="view">The view.</param>
        public HeatMapOptions(IHeatMapViewVisualization view)
        {
            // view.HeatMapSettings must not be null.
            HeatMapTitle = view.HeatMapSettings.HeatMapTitle;
            HeatMapMin = view.HeatMapSettings.HeatMapMin;
            HeatMapMax = view.HeatMapSettings.HeatMapMax;
            ColorStopMin = view.HeatMapSettings.ColorStopMin;
            ColorStopMax = view.HeatMapSettings.ColorStopMax;
            GradientStops = view.HeatMapSettings.GradientStops;
            // The gradient list itself is stored, not a copy, so later changes to the view's
            // gradient also show up here.
            CurrentGradient = view.HeatMapSettings.CurrentGradient;
        }

        /// <summary>
        /// Gets or sets the heat map title.
        /// </summary>
        /// <value>
        /// The heat map title.
        /// </value>
        public string HeatMapTitle { get; set; }

        /// <summary>
        /// Gets or sets the heat map min.
        /// </summary>
        /// <value>
        /// The heat map min.
        /// </value>
        public double HeatMapMin { get; set; }

        /// <summary>
        /// Gets or sets the heat map max.
        /// </summary>
        /// <value>
        /// The heat map max.
        /// </value>
        public double HeatMapMax { get; set; }

        //DUO-5471
        /// <summary>
        /// Gets or sets the color stop minimum.
        /// </summary>
        /// <value>
        /// The color stop minimum.
        /// </value>
        public int ColorStopMin { get; set; }

        /// <summary>
        /// Gets or sets the color stop max.
        /// </summary>
        /// <value>
        /// The color stop max.
        /// </value>
        public int ColorStopMax { get; set; }

        /// <summary>
        /// Gets or sets the gradient stops.
        /// </summary>
        /// <value>
        /// The gradient stops.
        /// </value>
        public int GradientStops { get; set; }

        /// <summary>
        /// Gets or sets the current gradient.
        /// </summary>
        /// <value>
        /// The current gradient.
        /// </value>
        public List<Color> CurrentGradient { get; set; }
    }
}
