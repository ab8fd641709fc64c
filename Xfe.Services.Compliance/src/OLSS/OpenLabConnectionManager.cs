/*
 * Holds the one OpenLAB connection that the compliance providers share, as a lazily created
 * singleton for the process. The authenticator stores a connection after login; the audit trail,
 * settings and initialization providers read it back through GetConnection, IsReady and
 * GetApplication. Instrument projects live in the project group named "Wave" under the project
 * root and are matched by name against the instrument serial. The serial is read once from
 * InstrumentConfiguration.xml or set explicitly, and setting it caches the matching project and
 * raises ProjectReady. Several members use the connection directly, so they need a successful
 * login first.
 */
namespace Xfe.Services.Compliance.OLSS
{
    #region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Agilent.OpenLab.SharedServices;
using Agilent.OpenLab.Storage;
using MIRONO.Infrastructure;
using MIRONO.Infrastructure.Exceptions;
using MIRONO.Infrastructure.Interfaces.Services;
using IDisposable = System.IDisposable;

#endregion

#pragma warning disable 1591

    #region OpenLabConnectionManager Class

    internal sealed class OpenLabConnectionManager : IDisposable, IManageConnections
    {
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe creation, so concurrent first uses of Instance
        /// still build only one manager.
        /// </summary>
        private static readonly Lazy<OpenLabConnectionManager> LazyInstance =
            new Lazy<OpenLabConnectionManager>(() => new OpenLabConnectionManager());

        private Connection _connection;
        private readonly object _conlock = new object();

        private Project _olproject;
        private string _instrumentserial;

        internal static OpenLabConnectionManager Instance => LazyInstance.Value;

        public event EventHandler ProjectReady;

        private OpenLabConnectionManager()
        {
    #pragma warning disable 219
            var isdevice = XfeSettings.IsRunningOnDevice;
    #pragma warning restore 219
        }

        internal void SetConnection(Connection connection)
        {
            // A null connection is ignored, so a failed login never clears a connection already
            // stored.
            if (connection == null) return;

            lock (_conlock)
            {
                _connection = connection;
            }
        }

        internal Project GetInstrumentProject()
        {
            // Only a found project is cached. A null result is looked up again on the next call.
            return _olproject ?? (_olproject = GetInstrumentProjects()?.FirstOrDefault(x => x.Name == InstrumentSerial));
        }

        internal IEnumerable<Project> GetInstrumentProjects()
        {
            // Returns null when there is no "Wave" group, which callers turn into an empty list or
            // a null project.
            return _connection.Projects.Root.GetProjectGroups().FirstOrDefault(x => x.Name == "Wave")?.GetProjects();
        }

        internal Project CreateInstrumentProject()
        {
            // An existing project with the serial's name is returned rather than created a second
            // time.
            if (GetInstrumentProject() != null) return GetInstrumentProject();

            using (var connection = new StorageConnection(_connection.Storage.ConnectionParameters))
            {
                var pathhelper = connection.Get<IPathHelper>();

                var projectgroup = _connection.Projects.Root.GetProjectGroups().FirstOrDefault(x => x.Name == "Wave");

                // The project's root is the serial under the DataStore storage type; a serial of
                // "ABC123" gives the path "/ABC123".
                Project project = new Project
                {
                    Name = InstrumentSerial,
                    RootPath = new UnifiedPath(new StorageType("DataStore"), "/" + InstrumentSerial)
                };

                // The new project is not stored in _olproject, so the next GetInstrumentProject
                // call finds it by looking it up.
                project.Create(_connection, projectgroup);

                return project;
            }
        }

        internal Connection GetConnection()
        {
            return _connection;
        }

        internal Instrument GetInstrument()
        {
            // Takes the first driver and the first instrument registered for it, with no filter on
            // the driver's name.
            var driver = _connection.Drivers.GetAllDrivers().FirstOrDefault();

            var instr = _connection.Instruments.FindByDriver(driver).FirstOrDefault();

            return instr;
        }

        internal Application GetApplication()
        {
            return _connection.Applications.Find("Wave");
        }

        internal bool IsReady => _connection != null && _connection.State == ConnectionState.Open;

        internal string InstrumentSerial
        {
            get
            {
                // Read lazily from the manifest file. A null serial is not cached, so the file is
                // read again on the next access.
                return _instrumentserial ?? (_instrumentserial = GetInstrumentSerial());
            }

            set
            {
                // The setter only accepts a serial that names an existing project in the "Wave"
                // group. It then caches the serial and the project together and notifies
                // subscribers. An unknown serial throws and leaves both caches as they were.
                var project = _connection.Projects.Root.GetProjectGroups().FirstOrDefault(x => x.Name == "Wave")
                    ?.GetProjects().FirstOrDefault(x => x.Name == value);

                if (project != null)
                {
                    _instrumentserial = value;
                    _olproject = project;
                    OnProjectReady();
                }
                else
                    throw new ComplianceConfigurationException("No project found for instrument serial " + value);
            }
        }

        private string GetInstrumentSerial()
        {
            var manifestpath = Path.Combine(XfeSettings.DataDirectory, "InstrumentConfiguration.xml");

            if (!File.Exists(manifestpath))
                throw new ComplianceConfigurationException("No Instrument Configuration available.");

            // The file is read in full and parsed; the serial is the first serialNumber element
            // under any InstrumentManifest element, or null if there is none.
            XDocument manifest = XDocument.Parse(File.ReadAllText(manifestpath));

            XElement serial = manifest.XPathSelectElement("//InstrumentManifest/serialNumber");

            return serial?.Value;
        }

        internal void CloseConnection()
        {
            // Closing leaves the connection object stored, so IsReady then depends on the state it
            // reports after Close.
            _connection?.Close();
        }

        private void OnProjectReady()
        {
            // The event is raised with null event arguments.
            ProjectReady?.Invoke(this, null);
        }

        public void Dispose()
        {
            _connection?.Dispose();
        }
    }

    #endregion
}
