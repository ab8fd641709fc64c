/*
 * Exports one "standard" assay kit to MEF, exposing fixed name, description, tooltip and icon
 * strings, the view interface types for the design, analyze and runtime frames, and assay creation
 * handed off to the instrument. GetTemplates first checks the RunTests permission. It then asks
 * the instrument for its single template when the device is one of the listed types, stamps the
 * kit icon on it and passes a one-element list to the callback. The security service comes from an
 * MEF import, or is fetched lazily from the service locator on first read if still unset. The
 * templateId arguments never affect any result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using CommonServiceLocator;
using MIRONO.Client.Domain;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Assay;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Presentation.Shell.Kits
{
    [Export(typeof(IKit))]
    public class StandardKit : IKit
    {
        internal const String KitName = "My App";
        internal const String KitDescription = "Standard Assay";
        internal const String KitTooltip = "An easy 3-step process guides you through your assay, and provides a succinct design summary report on completion. ";
        internal const String KitIcon = "Template_Blank_Icon";

        private ISecurityService _securityService;

        #region IKit

        /// <summary>
        /// Always Guid.Empty; the kit carries no distinct identifier of its own.
        /// </summary>
        public Guid Id
        {
            get
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Each view getter returns an interface type, not an instance.
        /// </summary>
        public Type GetDesignView(int templateId /* Ignored */)
        {
            return typeof(IStandardDesignFrameView);
        }
        public Type GetAnalzeView(int templateId /* Ignored */)
        {
            return typeof(IAnalyzeFrameView);
        }

        public Type GetRuntimeView(int templateId /* Ignored */)
        {
            return typeof(IRuntimeFrameView);
        }

        public String Name
        {
            get
            {
                return KitName;
            }
        }

        public String Description
        {
            get
            {
                return KitDescription;
            }
        }

        public String Tooltip
        {
            get
            {
                return KitTooltip;
            }
        }

        public String Icon
        {
            get
            {
                return KitIcon;
            }
        }

        /// <summary>
        /// The instrument builds the assay; a null instrument throws NullReferenceException here.
        /// </summary>
        public IXfeAssay CreateAssay(IInstrumentType instrument, int templateId /* Ignored */)
        {
            return instrument.CreateAssay();
        }

        /// <summary>
        /// The callback runs synchronously and always gets a null exception. When the permission
        /// check fails, the method returns without calling the callback at all, so callers must not
        /// rely on being called back. An unlisted device throws from this method instead of
        /// reaching the callback.
        /// </summary>
        public void GetTemplates(IInstrumentType instrument, Action<List<IXfeAssayFileInfo>, Exception> callback)
        {
            // Reading SecurityService may resolve it through the service locator. If that still
            // yields null, the permission check is skipped and the template is returned.
            if (SecurityService != null && !SecurityService.CanDo(Permission.RunTests))
            {
                return;
            }

            IXfeAssayFileInfo template;
            // Every listed case makes the same call, so the switch only acts as an allow-list of
            // device types. A new device type must be added here or it throws.
            switch (instrument.Device)
            {

                case InstrumentTypeID.MironoXFA:
                    template = instrument.GetTemplate();
                    break;
                case InstrumentTypeID.MironoLiquid:
                    template = instrument.GetTemplate();
                    break;
                case InstrumentTypeID.MironoX1:
                    template = instrument.GetTemplate();
                    break;
                case InstrumentTypeID.MironoXPS:
                    template = instrument.GetTemplate();
                    break;
                case InstrumentTypeID.PR1:
                    template = instrument.GetTemplate();
                    break;
                case InstrumentTypeID.Stunner:
                    template = instrument.GetTemplate();
                    break;
                case InstrumentTypeID.Viscotek:
                    template = instrument.GetTemplate();
                    break;
                case InstrumentTypeID.XFG:
                    template = instrument.GetTemplate();
                    break;
                case InstrumentTypeID.L1:
                    template = instrument.GetTemplate();
                    break;
                case InstrumentTypeID.QT:
                    template = instrument.GetTemplate();
                    break;
                case InstrumentTypeID.XW6:
                    template = instrument.GetTemplate();
                    break;
                default:
                    throw new ArgumentOutOfRangeException("instrument");
            }

            // This sets the icon on the very object the instrument returned.
            template.Icon = KitIcon;
            callback(new List<IXfeAssayFileInfo>() { template }, null);
        }
    
        /// <summary>
        /// Every assay is accepted, and both out lists are null rather than empty, so callers must
        /// null-check before enumerating.
        /// </summary>
        public bool ValidateAssay(IXfeAssay assay, out List<string> errors, out List<string> warnings)
        {
            errors = null;
            warnings = null;
            return true;
        }

		#endregion

		#region CompileTime

		[ImportMany(typeof(IFrameView))]
        protected List<Lazy<IFrameView>> LazyImportViews { get; set; }

        /// <summary>
        /// Each read builds a new list and reads every Lazy's Value, which creates any view that
        /// has not been created yet.
        /// </summary>
        private IEnumerable<IFrameView> Views { get { return LazyImportViews.Select<Lazy<IFrameView>, IFrameView>(lazy => lazy.Value).ToList(); } }
        #endregion

        #region RunTime

        [ImportMany(typeof(IInstrumentType))]
        protected IEnumerable<IInstrumentType> Instruments { get; set; }

        [Import]
        protected ISecurityService SecurityService
        {
            // The getter falls back to the service locator only while the field is null. The
            // setter ignores reassignment of the same instance and logs only whether the new value
            // is non-null.
            get { return _securityService ?? (_securityService = ServiceLocator.Current.GetInstance<ISecurityService>()); }
            set
            {
                if (_securityService == value)
                    return;
                _securityService = value;
                TraceHelper.WriteDebug("SecurityService; {0}", value != null);
            }
        }
        #endregion
    }
}
