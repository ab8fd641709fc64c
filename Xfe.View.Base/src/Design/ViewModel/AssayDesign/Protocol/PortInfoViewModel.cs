using System.Collections.Generic;
using System.Linq;
using MIRONO.Client.Domain.Assay.Protocol;
using MIRONO.Infrastructure.Interfaces;
using Xfe.View.Base.ViewModel;

namespace Xfe.View.Design.ViewModel.AssayDesign.Protocol
{
    /// <summary>
    /// One cartridge port as an injection step offers it: whether the step injects from it, whether
    /// it is still free to choose (no other injection step uses it), and what the injection
    /// conditions load into it.
    /// </summary>
    public class PortInfoViewModel : AssayBaseViewModel
    {
        private bool _isAssociated;
        private bool _isSelectable = true;

        public PortInfoViewModel(IXfeAssay xfeAssay, PortInfo portInfo) : base(xfeAssay)
        {
            PortInfo = portInfo;
            UpdateInjectionInfo();
        }

        public PortInfo PortInfo { get; private set; }

        public PortLocations PortLocation => PortInfo.PortLocation;

        public bool IsAssociated
        {
            get { return _isAssociated; }
            set
            {
                if (_isAssociated == value) return;
                _isAssociated = value;
                RaisePropertyChanged(() => IsAssociated);
            }
        }

        public bool IsSelectable
        {
            get { return _isSelectable; }
            set
            {
                if (_isSelectable == value) return;
                _isSelectable = value;
                RaisePropertyChanged(() => IsSelectable);
            }
        }

        /// <summary>The names of what the injection conditions put in this port, one per content.</summary>
        public List<string> InjectionInfo { get; private set; }

        public void UpdateInjectionInfo()
        {
            InjectionInfo = Assay == null
                ? new List<string>()
                : (from condition in Assay.AssayStrategies.InjectionStrategy.Conditions.OfType<MIRONO.Client.Domain.Assay.Groups.Conditions.InjectionCondition>()
                   from injection in condition.Injections
                   where injection.Port != null && injection.Port.PortLocation == PortLocation
                   from content in injection.PortContents
                   select content.PortContentName).Distinct().ToList();
            RaisePropertyChanged(() => InjectionInfo);
        }
    }
}
