// Stand-in for the shared services instrument registry: it holds no drivers, controllers or instruments, and registers none.
using System.Collections.Generic;
using System.Linq;

namespace Agilent.OpenLab.SharedServices
{
    public class DriverCollection
    {
        public IEnumerable<InstrumentDriver> GetAllDrivers()
        {
            return Enumerable.Empty<InstrumentDriver>();
        }
    }

    public class ControllerCollection
    {
        public IEnumerable<InstrumentController> GetAllControllers()
        {
            return Enumerable.Empty<InstrumentController>();
        }
    }

    public class InstrumentCollection
    {
        public InstrumentLocationCollection GetLocation(int id)
        {
            throw Server.Unavailable();
        }

        public IEnumerable<InstrumentInfo> GetAllInstrumentsInfo()
        {
            return Enumerable.Empty<InstrumentInfo>();
        }

        public Instrument GetInstrument(string id)
        {
            throw Server.Unavailable();
        }

        public IEnumerable<Instrument> FindByDriver(InstrumentDriver driver)
        {
            return Enumerable.Empty<Instrument>();
        }
    }

    public class InstrumentLocationCollection
    {
    }

    public class InstrumentInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class InstrumentDriver
    {
        public InstrumentDriver(Application application, string uniqueKey, string name)
        {
            UniqueKey = uniqueKey;
            Name = name;
        }

        public string UniqueKey { get; }
        public string Name { get; }

        public void Create(Connection connection) { throw Server.Unavailable(); }
        public void Update() { throw Server.Unavailable(); }
        public void Delete() { throw Server.Unavailable(); }
    }

    public class NetworkLocation
    {
        public NetworkLocation(string machineName)
        {
            MachineName = machineName;
        }

        public string MachineName { get; }
        public int Port { get; set; }
    }

    public class InstrumentController
    {
        public string Name { get; set; }
        public NetworkLocation NetworkLocation { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public string Comment { get; set; }
        public bool CanBeControlledRemotely { get; set; }
        public IList<Application> InstalledApplications { get; } = new List<Application>();

        public void Create(Connection connection) { throw Server.Unavailable(); }
        public void Update() { throw Server.Unavailable(); }
        public void Delete() { throw Server.Unavailable(); }
    }

    public class Instrument
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Application Application { get; set; }
        public InstrumentController Controller { get; set; }
        public InstrumentDriver Driver { get; set; }
        public InstrumentAttributes Attributes { get; } = new InstrumentAttributes();

        public void Create(Connection connection, InstrumentLocationCollection location) { throw Server.Unavailable(); }
        public void Update() { throw Server.Unavailable(); }
    }

    /// <summary>Named values kept with an instrument object.</summary>
    public class InstrumentAttributes
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void Set<T>(string name, T value)
        {
            _values[name] = value;
        }

        public T Get<T>(string name)
        {
            return _values.TryGetValue(name, out object value) ? (T)value : default(T);
        }
    }
}
