/*
 * Holds one line of detail text shown beneath a subtest message, together with its ignore flag.
 * Each setter raises a Prism change notification only when the value changes.
 */
namespace Xfe.View.PropertyPanes.ViewModel
{
    using System;
    using Microsoft.Practices.Prism.ViewModel;
    using MIRONO.Infrastructure.Diagnostics;
    using MIRONO.Infrastructure.Interfaces;

    public class DataQCSubErrorInfoViewModel : NotificationObject, IDataQCSubErrorInfoViewModel
    {
        #region Backing Fields

        private string _subTestErrorInfo;
        private bool _ignored;
        #endregion

        #region Constructors

        /// <summary>
        /// A null text or a false flag matches the field defaults. In those cases the constructor
        /// raises no notification for that property.
        /// </summary>
        public DataQCSubErrorInfoViewModel(string subTestErrorInfo, bool isIgnored)
        {
            // Set the properties
            SubTestErrorInfo = subTestErrorInfo;
            Ignored = isIgnored;
        }
        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Empty body; calling it has no effect on the text or the flag.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        #region Properties

        public string SubTestErrorInfo
        {
            get
            {
                return _subTestErrorInfo;
            }

            set
            {
                if (_subTestErrorInfo != value)
                {
                    _subTestErrorInfo = value;
                    RaisePropertyChanged(() => SubTestErrorInfo);
                }
            }
        }

        public bool Ignored
        {
            get
            {
                return _ignored;
            }

            set
            {
                if (_ignored != value)
                {
                    _ignored = value;

                    RaisePropertyChanged(() => Ignored);
                }
            }
        }
        #endregion
    }
}
