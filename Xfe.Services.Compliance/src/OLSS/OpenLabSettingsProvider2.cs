namespace Xfe.Services.Compliance.OLSS
{
    using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Agilent.OpenLab.SharedServices;
using Agilent.OpenLab.Storage;
using Microsoft.Practices.Prism.Events;
using MIRONO.Client.Domain;
using MIRONO.Client.Domain.Instrument;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Helpers;
using MIRONO.Infrastructure.Interfaces.Services;

/// <summary>
///     The compliance variety of XFeSettings provider
/// </summary>
[ExportProvider(typeof(IProvideComplianceFeatures), ComplianceProvider.OLSS)]
[PartCreationPolicy(CreationPolicy.Shared)]
public partial class OpenLabSettingsProvider : IProvideSettings, IPartImportsSatisfiedNotification
{
    /// <summary>
    ///     Serializer for the instrument configuration data.
    /// </summary>
    private static readonly XmlSerializer XfeConfigurationDataSerializerObj = new XmlSerializer(typeof(XfeConfigurationData));

    /// <summary>
    ///     This flag assures the configuration is only loaded one time
    /// </summary>
    private bool _initialloadcomplete;

    /// <summary>
    ///     This lock object assures that the configuration is only read once two threads do not try to read at the same time.
    /// </summary>
    private readonly object _settingsLock = new object();

    #region IProvideSettings Members

    /// <summary>
    ///     Gets or sets the <see cref="XFeConfigurationData" /> instance.
    /// </summary>
    /// <value>
    ///     The <see cref="XFeConfigurationData" /> instance.
    /// </value>
    public IXfeConfigurationData Data { get; private set; }

#pragma warning disable 0169

    /// <summary>
    /// Kept as an import although this part of the class does not use it; warning 0169 is
    /// suppressed around it.
    /// </summary>
    [Import] private IXfeComplianceService ComplianceService { get; set; }

    [Import] private IEventAggregator EventAggregator { get; set; }

    #endregion

#pragma warning restore 0169

    /// <summary>
    ///     Saves the data to the OpenLAB instrument configuration.
    /// </summary>
    public void SaveConfigurationData()
    {
        // The settings lock stops a save from overlapping another save or a read of Data.
        lock (_settingsLock)
        {
            // Serialization and server errors are passed to the exception helper and not thrown,
            // so a failed save does not reach the caller.
            try
            {
                using (var stringWriter = new StringWriter())
                {
                    XfeConfigurationDataSerializerObj.Serialize(stringWriter, Data);

                    SetInstrumentConfiguration(stringWriter.ToString());
                }
            }
            catch (Exception e)
            {
                ExceptionHelper.HandleException(e);
            }
        }
    }

    /// <summary>
    /// Reads the configuration XML stored as an attribute of the first instrument using the driver
    /// named XFe96P.
    /// </summary>
    private string GetInstrumentConfiguration()
    {
        var connection = OpenLabConnectionManager.Instance.GetConnection();

        // A missing connection or instrument throws XfeMissingInstrumentException instead of
        // returning null.
        if (connection == null)
        {
            TraceHelper.WriteError("GetInstrumentConfiguration; OpenLab Instrument Configuration not found");

            throw new XfeMissingInstrumentException("OpenLAB Instrument Configuration");
        }

        var driver = connection.Drivers.GetAllDrivers().FirstOrDefault(x => x.Name == "XFe96P");

        var instrument = connection.Instruments.FindByDriver(driver).FirstOrDefault();


        if (instrument != null)
        {
            var configuration = instrument.Attributes.Get<string>("InstrumentConfiguration");

            TraceHelper.WriteInfo("GetInstrumentConfiguration; Read Instrument Configuration from OpenLAB");

            return configuration;
        }

        TraceHelper.WriteError("GetInstrumentConfiguration; Instrument Configuration not found");

        throw new XfeMissingInstrumentException("OpenLAB Instrument Configuration");
    }

    /// <summary>
    /// Writes the XML to the same instrument attribute that GetInstrumentConfiguration reads.
    /// </summary>
    private void SetInstrumentConfiguration(string xml)
    {
        // Unlike the read path, this assumes a connection already exists.
        var connection = OpenLabConnectionManager.Instance.GetConnection();

        var driver = connection.Drivers.GetAllDrivers().FirstOrDefault(x => x.Name == "XFe96P");

        var instrument = connection.Instruments.FindByDriver(driver).FirstOrDefault();

        if (instrument == null)
            throw new XfeMissingInstrumentException("OpenLAB Instrument Configuration");

        instrument.Attributes.Set("InstrumentConfiguration", xml);

        TraceHelper.WriteInfo("SetInstrumentConfiguration; Saved Instrument Configuration to OpenLAB");
    }

    /// <summary>
    ///     Subscribes to the login notification that reads the settings.
    /// </summary>
    public void OnImportsSatisfied()
    {
        // The configuration can only be read after a connection exists, so loading waits for the
        // login event.
        EventAggregator.GetEvent<ComplianceServiceConnectionEvent>()
            .Subscribe(LoadConfig);
    }

    private void LoadConfig(ComplianceConnectionEventData obj)
    {
        // Logout events are ignored here.
        if (obj.EventType != ComplianceConnectionEventType.LogIn) return;
        TraceHelper.WriteInfo("LoadConfig; OpenLabSettingsProvider received login notification. Loading instrument configuration.");
        Load();
    }
    
}
}
