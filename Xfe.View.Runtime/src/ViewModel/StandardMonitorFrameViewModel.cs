using System;
using System.ComponentModel.Composition;
using CommonServiceLocator;
using Microsoft.Practices.Prism.Events;
using MIRONO.Infrastructure.Commands;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Presentation.Controls;
using Xfe.View.Base.ViewModel;
using TraceHelper = MIRONO.Infrastructure.Diagnostics.TraceHelper;

namespace Xfe.View.Runtime.ViewModel
{
    /// <summary>
    ///     Represents a XAML view model for the experimentation into run service phase.
    /// </summary>
    [Export(typeof(IRuntimeFrameViewModel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]

    public partial class StandardMonitorFrameViewModel : MonitorFrameViewModelBase, IRuntimeFrameViewModel
    {
        #region Ctor

        /// <summary>
        ///     Initializes a new instance of the <see cref="StandardMonitorFrameViewModel" /> class.
        /// </summary>
        public StandardMonitorFrameViewModel()
        {
        }

        public override IAssayMonitorViewModel GetMonitorViewModel()
        {
            // The lifetime of the returned instance depends on how IAssayMonitorViewModel is
            // registered with the service locator. Close disposes whatever instance this property
            // holds.
            return ServiceLocator.Current.GetInstance<IAssayMonitorViewModel>();
        }

        /// <summary>
        /// This override repeats the base behaviour, closing any frame type through the tab's close
        /// icon and showing errors to the user.
        /// </summary>
        public override void ExecuteCloseTabView(object arg)
        {
            try
            {
                // All view types (assay, calibration, reports) may be closed thru the close tab icon on the active assay view.
                base.CloseView(FrameViewType.monitor, false, false);
            }

            catch (Exception ex)
            {
                ExceptionHelper.ShowException(ex);
            }
        }

        #endregion

        #region IRuntimeFrameViewModel Members

        public string AssayId { get; private set; }

        #endregion
    }
}
