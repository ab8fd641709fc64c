using System.Windows;
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.MefExtensions.Modularity;

using MIRONO.Infrastructure.Interfaces;
using System.Windows.Controls;
using MIRONO.Widgets.StatusWidget.ViewModel;

namespace MIRONO.Widgets.StatusWidget.View
{
    [Export(typeof(ITrayTemperatureAlarmStatusWindow))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class TrayTemperatureAlarmStatusWindow : System.Windows.Window, ITrayTemperatureAlarmStatusWindow
    {
        /// <summary>
        /// NonShared creation gives each import its own window instance.
        /// </summary>
        public TrayTemperatureAlarmStatusWindow()
        {
            InitializeComponent();

        }

        /// <summary>
        /// IWidgetPopupWindow Derived classes which are
        /// to be instantiated by the Export attribute have the
        /// opportunity to control how this popup should handle Lost Focus
        /// and subsequent closing behavior
        /// The default is to return false and let the system handle everything
        /// for you
        /// Being implemented as a property gives write and read flexibility to
        /// the widget developer.
        /// 
        /// ie
        /// bool superDuperProprietaryArcanaFlag = true;
        /// 
        /// public bool DoNotCloseWindowAutomatically
        /// {
        ///  get=>superDuperProprietaryArcanaFlag;
        ///  set=>superDuperProprietaryArcanaFlag=value;
        /// }
        /// </summary>
        public bool DoNotCloseWindowAutomatically
        {
            get
            {
                // Always true, so the alarm window stays open after losing focus and closes only
                // when dismissed.
                return true;
            }

        }

        /// <summary>
        /// Fires repeatedly while the RepeatButton is held, reloading the alarm data via Init on
        /// every tick. If the DataContext is not a TrayTemperatureAlarmStatusViewModel, the cast
        /// yields null and the call throws NullReferenceException.
        /// </summary>
        private void RepeatButton_Click(object sender, RoutedEventArgs e)
        {
            ((this.DataContext as TrayTemperatureAlarmStatusViewModel)).Init();
        }
    }
}
