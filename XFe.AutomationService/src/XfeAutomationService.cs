/*
 * Hosts the automation contract as a WCF web service inside a MEF-composed, licensed component.
 * MEF sets the configuration, metrics and audit log services, then calls OnImportsSatisfied, which
 * may validate a license. Start refuses to host without a licensed or demo license and otherwise
 * builds the host through StartWSHttp. The host serves one AutomationService instance over HTTP
 * or, when the UseSsl setting is on, HTTPS with client certificates, and announces itself over UDP
 * discovery. Stop unsubscribes that instance and closes the host, and the static running flag
 * records whether hosting succeeded.
 */
namespace XFeAutomationService
{
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.Globalization;
    using System.Net.NetworkInformation;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.ServiceModel.Discovery;
    using MIRONO.Infrastructure;
    using MIRONO.Infrastructure.Diagnostics;
    using MIRONO.Infrastructure.Interfaces;
    using MIRONO.Infrastructure.Interfaces.Services;

    /// <summary>
    /// The shared creation policy makes the container hand out one instance for both exported
    /// contracts, so Start and Stop act on the same host.
    /// </summary>
    [Export(typeof(IXfeAutomationService))]
    [Export(typeof(ILicenseUsage))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [LicenseProvider(typeof(DiscoveryLicenseProvider))]
    public class XfeAutomationService : IXfeAutomationService, IPartImportsSatisfiedNotification, ILicenseUsage
    {
        #region Fields

        private const string AutomationExtenstion = ".Automation";

        /// <summary>
        ///     The load lock object
        /// </summary>
        private static readonly object LoadLock = new object();

        /// <summary>
        ///     Holds the state of the service
        /// </summary>
        private static bool running = false;

        /// <summary>
        /// Host built by StartWSHttp; Stop closes it and sets it to null, so a later Start builds a
        /// new one.
        /// </summary>
        private ServiceHost selfHost;

        /// <summary>
        /// The single instance served by selfHost, kept so Stop can release its event
        /// subscriptions.
        /// </summary>
        private AutomationService automationService;

        #endregion Fields

        #region Properties

        [Import]
        protected IConfigurationService ConfigurationService { get; set; }

        [Import]
        public IXfeMetricsLogService MetricsLogService { get; set; }

        [Import]
        protected IAuditLogFileManager AuditLogFileManager { get; set; }

        #endregion Properties

        /// <summary>
        ///     Initializes a new instance of the <see cref="XfeAutomationService" /> class.
        /// </summary>
        public XfeAutomationService()
        {
        }

        /// <summary>
        ///     Starts the service
        /// </summary>
        /// <returns>
        ///     True if the service is started, otherwise false
        /// </returns>
        public bool Start()
        {
            // running is static, so a second Start while hosted returns false instead of opening
            // another host on the same port.
            if (running)
            {
                return false;
            }

            // Check if Automation Service is licensed
            if (License == null || (!License.IsLicensed && !License.IsDemo))
            {
                // License stays null when OnImportsSatisfied skipped or failed validation; for
                // example, with EnableHostLicenseValidation off, License is never set and Start
                // always ends here with false.
                TraceHelper.WriteError(	"Start; Automation Service License not valid.");
                return false;
            }

            return this.StartWSHttp();
        }

        /// <summary>
        ///     Gets a value indicating whether this instance is running.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is running; otherwise, <c>false</c>.
        /// </value>
        public bool IsRunning
        {
            get
            {
                return running;
            }
        }


        /// <summary>
        /// Logs the start to the metrics log, picks binding security and address from UseSsl, then
        /// builds and opens the host; it returns true and sets running only if Open succeeds.
        /// </summary>
        private bool StartWSHttp()
        {
            TraceHelper.WriteInfo("StartWSHttp; Starting Automation Service.");

            ServiceLogEntry serviceLog = new ServiceLogEntry();
            serviceLog.Date = DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            serviceLog.FSE = "User";
            serviceLog.Service = "Automation Service Started.";

            this.MetricsLogService.WriteFSEEntry(serviceLog);

            string machineName = Environment.MachineName;

            // Step 1 Create a URI to serve as the base address.
            WSHttpBinding binding = new WSHttpBinding();
            // The DNS domain is used only to build the fully qualified HTTPS host name.
            string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;

            string thumbprint = string.Empty;
            // Thumbprint of the server certificate; it is read in both modes but only used by
            // SetCertificate below.
            thumbprint = this.ConfigurationService.Get<string>(ConfigurationSetting.SslCertificateThumbprint);
            string address = string.Empty;
            if (this.UseSSL())
            {
                binding.Security.Mode = SecurityMode.Transport;//? must match with server and client
                // Transport security with certificate client credentials means every client must
                // present an X.509 certificate over TLS.
                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
                // HTTPS uses the fully qualified machine name on port 8001; with the relative
                // endpoint added below, the service answers at that base address followed by
                // AutomationService.
                address = string.Format("https://{0}.{1}:8001/CellAnalysisServices/", machineName, domainName);
            }
            else
            {
                binding.Security.Mode = SecurityMode.None;
                // Plain HTTP uses the bare machine name on port 8000.
                address = string.Format("http://{0}:8000/CellAnalysisServices/", machineName);
            }
            TraceHelper.WriteInfo("StartWSHttp; Hosting Automation Service with address of: {0}", address);

            Uri baseAddress = new Uri(address);

            bool result = true;
            // Step 2 Create a ServiceHost instance
            try
            {
                this.automationService = new AutomationService();
                // Passing an object rather than a type makes WCF serve that one instance to every
                // call.
                this.selfHost = new ServiceHost(this.automationService, baseAddress);

                this.selfHost.AddServiceEndpoint(
                    typeof(IAutomationService),
                    binding,
                    "AutomationService");

                if (this.UseSSL())
                {
                    // Client certificates must chain to a trusted root in the machine's
                    // certificate stores.
                    this.selfHost.Credentials.ClientCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.ChainTrust;
                    // Loads the service's own TLS certificate from the local machine personal
                    // store; if no certificate matches the thumbprint this throws and the catch
                    // reports the start as failed.
                    this.selfHost.Credentials.ServiceCertificate.SetCertificate(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, 
                                                                                System.Security.Cryptography.X509Certificates.StoreName.My,
                                                                                System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, 
                                                                                thumbprint);
                }

                // Add MEX endpoint
                ServiceMetadataBehavior metadataBehavior = new ServiceMetadataBehavior();
                // Only the metadata GET for the scheme in use is enabled, because WCF requires a
                // matching http or https base address for each.
                metadataBehavior.HttpGetEnabled = !this.UseSSL();
                metadataBehavior.HttpsGetEnabled = this.UseSSL();
                this.selfHost.Description.Behaviors.Add(metadataBehavior);

                // Add the ServiceDiscoveryBehavior
                this.selfHost.Description.Behaviors.Add(new ServiceDiscoveryBehavior());

                // Add the UdpDiscoveryEndpoint
                this.selfHost.AddServiceEndpoint(new UdpDiscoveryEndpoint());

                // Open is where binding, port, address and certificate problems surface as
                // exceptions.
                this.selfHost.Open();
                result = true;

                TraceHelper.WriteInfo("StartWSHttp; Automation Service successfully hosted");
            }
            catch (Exception ce)
            {
                string stepFailed = "StartWSHttp; Automation Service Did not start. An exception occurred: " + ce.Message;
                result = false;
                TraceHelper.WriteError(stepFailed);

                // Abort discards the host at once instead of closing it gracefully.
                this.selfHost.Abort();

                AuditLogEntry errorLogEntry = new AuditLogEntry();
                errorLogEntry.TimeStamp = DateTime.Now;
                errorLogEntry.LogType = AuditLogEntryType.Error;
                errorLogEntry.ProcessItem = AuditLogEntry.AuditLogItem(AuditLogEntryType.Error);
                errorLogEntry.Details = stepFailed;

                this.AuditLogFileManager.AddAuditLogEntry(errorLogEntry);
            }

            // running mirrors the result, so after a failed start Start can be called again.
            running = result;
            return result;
        }

        /// <summary>
        /// Reads the setting on every call rather than caching it.
        /// </summary>
        bool UseSSL()
        {
            bool useSsl = this.ConfigurationService.Get<bool>(ConfigurationSetting.UseSsl);
            return useSsl;
        }


        private static bool IsAdmin()
        {
            // True when the current Windows identity is in the built-in Administrators role.
            return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        ///     Serves an instance of the <see cref="IAutomationService" /> interface over NetTCP
        /// </summary>
        private bool StartNetTcp()
        {
            // Step 1 Create a URI to serve as the base address.
            var binding = new NetTcpBinding();
            // This binding has no transport or message security.
            binding.Security.Mode = SecurityMode.None;

            string machineName = Environment.MachineName;

            var address = new Uri(string.Format("net.tcp://{0}:8001/CellAnalysisServices/", machineName));

            bool result = true;
            // Step 2 Create a ServiceHost instance
            try
            {
                var automationService = new AutomationService();
                this.selfHost = new ServiceHost(automationService, address);

                this.selfHost.AddServiceEndpoint(
                    typeof(IAutomationService),
                    binding,
                    "XFeAutomationService");

                // Add the ServiceDiscoveryBehavior
                this.selfHost.Description.Behaviors.Add(new ServiceDiscoveryBehavior());

                // Add the UdpDiscoveryEndpoint
                this.selfHost.AddServiceEndpoint(new UdpDiscoveryEndpoint());

                // Step 5 Start the service.
                this.selfHost.Open();
                result = true;
            }
            catch (CommunicationException ce)
            {
                // Only CommunicationException is caught here; other exceptions leave the method,
                // and this failure goes to the console rather than the trace log.
                result = false;
                Console.WriteLine("An exception occurred: {0}", ce.Message);
                this.selfHost.Abort();
            }

            running = result;
            return result;
        }

        /// <summary>
        ///     Stops the service
        /// </summary>
        /// <returns>True upon successful stop</returns>
        public bool Stop()
        {
            // Any exception is traced and audited and Stop still returns true, but then selfHost
            // and running keep their previous values.
            try
            {
                TraceHelper.WriteInfo("Stop; Stopping Automation Service.");

                ServiceLogEntry serviceLog = new ServiceLogEntry();
                serviceLog.Date = DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                serviceLog.FSE = "User";
                serviceLog.Service = "Automation Service Stopped.";

                this.MetricsLogService.WriteFSEEntry(serviceLog);

                if (this.automationService != null)
                {
                    // Event subscriptions are released before the host is closed.
                    automationService.UnsubscribeToEvents();
                }

                if (this.selfHost != null)
                {
                    // Close shuts the host down gracefully, unlike the Abort used on a failed
                    // start.
                    this.selfHost.Close();                    
                }
                this.selfHost = null;

                running = false;
            }
            catch (Exception ce)
            {
                string stepFailed = "Stop; An exception occurred when trying to stop Automation Service: " + ce.Message;
                TraceHelper.WriteError(stepFailed);

                AuditLogEntry errorLogEntry = new AuditLogEntry();
                errorLogEntry.TimeStamp = DateTime.Now;
                errorLogEntry.LogType = AuditLogEntryType.Error;
                errorLogEntry.ProcessItem = AuditLogEntry.AuditLogItem(AuditLogEntryType.Error);
                errorLogEntry.Details = stepFailed;

                this.AuditLogFileManager.AddAuditLogEntry(errorLogEntry);
            }

            return true;
        }

        /// <summary>
        /// MEF calls this once imports are set, so ConfigurationService is available here; it is
        /// the only place License is assigned.
        /// </summary>
        public void OnImportsSatisfied()
        {
            string processName = Process.GetCurrentProcess().ProcessName;

            var licenseValidationByPasses = false;

            // One specific process name is exempt from license validation.
            if (processName == "XFe_Utility")
            {
                licenseValidationByPasses = true;
            }

            // With host license validation disabled in configuration, License is left null.
            if (!this.ConfigurationService.Get<bool>(ConfigurationSetting.EnableHostLicenseValidation))
            {
                return;
            }

            // Validation runs only on the device and outside the exempt process; in every other
            // case License stays null.
            if (!XfeSettings.IsRunningOnDevice | licenseValidationByPasses)
            {
                return;
            }

            try
            {
                // LicenseManager.Validate asks the provider named in the class attribute and
                // throws LicenseException when no valid license is granted; the cast requires the
                // granted license to implement ILicense.
                License = (ILicense)LicenseManager.Validate(typeof(XfeAutomationService), this);
            }
            catch (Exception e)
            {
                // After a failure License stays null, so Start later refuses to host.
                ExceptionHelper.HandleException(e);
            }
        }

        #region ILicenseUsage Members

        /// <summary>
        ///     gets the license
        /// </summary>
        public ILicense License { get; private set; }

        /// <summary>
        ///     Gets the name of the product that is licensed by this class
        /// </summary>
        public string LicensedProductName
        {
            get
            {
                return "Seahorse XF Discovery";
            }
        }

        /// <summary>
        ///     Gets the name of the feature that is licensed by this class
        /// </summary>
        public string FeatureName
        {
            get
            {
                return "SeahorseXFDiscovery";
            }
        }

        #endregion
    }
}
