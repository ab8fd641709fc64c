/*
 * A shared MEF service that creates a fixed set of content listeners once its imports are
 * satisfied, starts them on a separate thread and routes their events. Found content is dropped
 * while a protocol is running. Packages that carry a message become a Yes/No prompt whose
 * callbacks are the listener's own deploy and cancel methods; other packages are deployed
 * directly. Deployed content that needs a reboot raises a reboot prompt. Start and Stop depend on
 * OnImportsSatisfied having filled ContentListeners, and listeners cast this service to
 * XfeContentService to reach its imports.
 */
using Microsoft.Practices.Prism.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Reflection;
using System.Threading;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Update;
using Mirono.Services.Content.Listeners;
using Xfe.Services.Content.Listeners;

namespace Xfe.Services.Content
{
    /// <summary>
    /// Shared creation means one instance per container, so every listener and importer sees the
    /// same service.
    /// </summary>
    [Export(typeof(IXfeContentService))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class XfeContentService : IXfeContentService, IPartImportsSatisfiedNotification
    {
        [Import]
        public IEventAggregator EventAggregator { get; set; }

        [Import]
        public IConfigurationService ConfigurationService{  get; set; }

        [Import]
        public IXFEServiceProxy ServiceProxy { get; set; }

        [Import]
        public IDialogService DialogService { get; set; }

        [Import]
        public IXfeExportService ExportService { get; set; }

        [Import]
        public IXfePlateService PlateService { get; set; }

        [Import]
        public IXfeCartridgeService CartridgeService { get; set; }

        [Import]
        public ICatalogDataService CatalogService { get; set; }

        public bool Busy { get; private set; }

        public Xfe.Infrastructure.Update.UpdateRequestData RequestData { get; private set; }
        /// <summary>
        /// Returns at once; the listeners are started one after another on a new thread. Handlers
        /// are attached before StartListening, so content found during startup is already routed. A
        /// listener that throws is logged and does not stop the others.
        /// </summary>
        public void Start()
        {
            var st = new ThreadStart(() =>
            {
                foreach (IListenForContent listener in ContentListeners)
                {
                    try
                    {
                        listener.FoundContent += ListenerOnFoundContent;
                        listener.DeployedContent += ListenerOnDeployedContent;
                        listener.StartListening();
                    }
                    catch (Exception e)
                    {
                        TraceHelper.WriteError($"Start; XfeContentService couldn't start listener {listener.GetType().Name}: {e}");
                    }
                }

                TraceHelper.WriteInfo("Start; Content Service now listening for updates.");
            });

            var t = new Thread(st);
            t.Start();
        }

        /// <summary>
        /// Reacts only to packages that require a reboot. Yes routes to InstrumentRebootCallback
        /// and No to NoInstrumentRebootCallback.
        /// </summary>
        private void ListenerOnDeployedContent(object sender, ContentEventArgs e)
        {
            if (e.ContentPackage.RebootRequired)
            {
                var message = new ClientAttentionToServiceRequestedEventArgs(ClientAttentionRequest.RebootRequested,
                                                                             "This content update requires a reboot to complete. Reboot the XFp controller now?",
                                                                             false,
                                                                             e.ContentPackage,
                                                                             null,
                                                                             null,
                                                                             InstrumentRebootCallback,
                                                                             NoInstrumentRebootCallback);

                EventAggregator.GetEvent<ClientAttentionToServiceRequestedEvent_BG>().Publish(message);
            }
        }

        private void ListenerOnFoundContent(object sender, ContentEventArgs e)
        {
            HandleContent(sender, e);
        }

        private void HandleContent(object sender, ContentEventArgs e)
        {
            // A null proxy counts as no protocol running. Content that arrives while a protocol
            // runs is discarded, not queued.
            if (ServiceProxy != null && ServiceProxy.IsProtocolRunning)
            {
                return;
            }
            // The prompt callbacks belong to the listener, so senders that are not
            // ContentListeners are ignored.
            var listener = sender as ContentListener;
            if (listener != null)
            {
                if (e.Error == null)
                {
                    if (!string.IsNullOrEmpty(e.ContentPackage.Message))
                    {
                        // A report generator update goes to the dialog that lets the user pick the generators to update.
                        var message = new ClientAttentionToServiceRequestedEventArgs(e.ContentPackage is ReportGeneratorMassUpdatePackage ? ClientAttentionRequest.ShowReportGeneratorUpdateDialog : ClientAttentionRequest.DataTransferInitiated,
                                                                                     e.ContentPackage.Message,
                                                                                     true,
                                                                                     e.ContentPackage,
                                                                                     "Yes",
                                                                                     "No",
                                                                                     listener.DeployContentCallback,
                                                                                     listener.CancelDeployCallback);

                        EventAggregator.GetEvent<ClientAttentionToServiceRequestedEvent_BG>().Publish(message);
                    }
                    else
                    {
                        // With no message, the package is deployed immediately on the event's
                        // thread, without asking the user.
                        listener.DeployContent(e.ContentPackage);
                    }
                }
                else
                {
                    // Listener errors are only logged; nothing is shown to the user.
                    TraceHelper.WriteError("HandleContent; ContentListener {0} reported error: {1}", sender.GetType().Name, e.Error);
                }
            }
        }

        /// <summary>
        /// Detaches the handlers before stopping each listener, so nothing is routed during
        /// shutdown. A failure on one listener does not stop the rest.
        /// </summary>
        public void Stop()
        {
            foreach (IListenForContent listener in ContentListeners)
            {
                try
                {
                    listener.FoundContent -= ListenerOnFoundContent;
                    listener.DeployedContent -= ListenerOnDeployedContent;
                    listener.StopListening();
                }
                catch (Exception e)
                {
                    TraceHelper.WriteError($"Stop; XfeContentService couldn't stop listener {listener.GetType().Name}: {e}");
                }
            }

            TraceHelper.WriteInfo("Stop; Content Service no longer listening for content.");
        }

        public string GetContentFolder()
        {
            return XfeSettings.ContentDirectory;
        }

        public IList<IListenForContent> ContentListeners { get; private set; }
        /// <summary>
        /// Runs once MEF has set the imports. List order is the order in which Start and Stop visit
        /// the listeners, and each listener receives this service as its parent.
        /// </summary>
        public void OnImportsSatisfied()
        {
            ContentListeners = new List<IListenForContent>
            {
                new UsbAssayTemplateListener(this),
                new UsbXmlContentPackageListener(this),
                new UsbPlateFileListener(this),
                new UsbCartridgeFileListener(this),
                new UsbCatalogFileListener(this),
                new UsbInstrumentConfigurationListener(this),
                new WebGraphPadExportListener(this),
                new WebReportGeneratorListener(this)
            };
        }

        /// <summary>
        /// Virtual so a subclass can replace how the reboot is carried out after the user agrees.
        /// </summary>
        public virtual void InstrumentRebootCallback(object arg)
        {
            XfeHelper.Reboot(3);
        }

        /// <summary>
        /// Declining the reboot does nothing here; it is virtual so a subclass can react.
        /// </summary>
        public virtual void NoInstrumentRebootCallback(object arg)
        {
        }
    }
}
