/*
 * Base view model for assay screens that holds one XfeAssay and derives display values from it,
 * such as its id, name, total protocol time and whether it has run. The assay comes from the
 * constructor or from a later Initialize call. The instrument is looked up through the service
 * locator on first read and then cached. FileManager and InstrumentController are filled by MEF
 * import.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Assay;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Interfaces.Views;
using MIRONO.Presentation.Controls;

namespace Xfe.View.Base.ViewModel
{
    public abstract class AssayBaseViewModel : ViewModelBase, IAssayBaseViewModel
    {
        private bool _isRunning;
        private IInstrumentType _assayInstrument;
        
        #region Constructor(s)

        protected AssayBaseViewModel()
        {
            CanClose = true;
        }

        /// <summary>
        /// If the assay passed in is not an XfeAssay, the as-cast yields null, so Assay stays null
        /// and AssayName reads as empty.
        /// </summary>
        protected AssayBaseViewModel(IXfeAssay xfeAssay)
        {
            if (xfeAssay != null)
                Assay = xfeAssay as XfeAssay;
            CanClose = true;
        }
        #endregion

        #region Properties
        public bool HasRun => Assay != null && Assay.HasRun();

        public virtual void Initialize(IXfeAssay xfeAssay)
        {
            // AssayName is computed from Assay, so it is notified by hand here after Assay is
            // replaced.
            Assay = xfeAssay as XfeAssay;
            RaisePropertyChanged(() => AssayName);
            base.Initialize();
        }
        
        [Import]
        protected IXfeFileManager FileManager { get; set; }
        
        [Import]
        protected IXFEServiceProxy InstrumentController { get; set; }
        
        /// <summary>
        /// A null lookup result is not cached, so a later read retries. Once a value is cached, it
        /// is kept even if Assay changes.
        /// </summary>
        public IInstrumentType assayInstrument => _assayInstrument ?? (_assayInstrument = Assay == null ? null : ServiceLocator.Current.GetInstance<IAppAndInstrumentLocator>().GetInstrument(Assay.Instrument));

        public bool CanClose { get; protected set; }

        /// <summary>
        /// With no assay, this is the empty Guid text "00000000-0000-0000-0000-000000000000".
        /// </summary>
        public string AssayId => Assay == null ? Guid.Empty.ToString() : Assay.Guid;

        public string AssayName => Assay == null ? string.Empty : Assay.Name;

        public TimeSpan TotalProtocolTime
        {
            get
            {
                var result = new TimeSpan();
                try
                {
                    // Adds up each instruction's duration starting from zero, so 5 min + 10 min
                    // gives 15 min. If Assay, Protocol or any item throws, the exception is
                    // handled and the result stays zero.
                    result = Assay.Protocol.Instructions.Aggregate(result,
                        (current, item) => current + item.GetTotalDuration());
                }
                catch (Exception ex)
                {
                    ExceptionHelper.HandleException(ex);
                }
                return result;
            }
        }
        
        public bool IsRunningOnDevice => XfeSettings.IsRunningOnDevice;

        public bool IsRunning
        {
            get => _isRunning;
            set
            {
                if (_isRunning == value) return;
                _isRunning = value;
                RaisePropertyChanged(() => IsRunning);
            }
        }
        #endregion
        public XfeAssay Assay { get; set; }
        #region methods
        public virtual void SelectionChanged()
        {
        }
        #endregion
    }
}
