// Stand-in for the shared services connection: no one can be signed in, so a connection never opens and the server holds nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.OpenLab.Storage;

namespace Agilent.OpenLab.SharedServices
{
    public enum ConnectionState { Closed, Open }

    public enum EventLevel { Information }

    /// <summary>
    /// A connection to the shared services. The stand-in has no server to sign in to, so every
    /// connection is refused: it stays closed, has no current user, and its collections are empty.
    /// </summary>
    public class Connection : IDisposable
    {
        public Connection(string address, string userName, string domain, string password)
        {
            State = ConnectionState.Closed;
        }

        public ConnectionState State { get; private set; }

        /// <summary>Null: no user is signed in.</summary>
        public User CurrentUser { get; private set; }

        public ApplicationCollection Applications { get; } = new ApplicationCollection();

        public StorageInfo Storage { get; } = new StorageInfo();

        public ProjectCollection Projects { get; } = new ProjectCollection();

        public DriverCollection Drivers { get; } = new DriverCollection();

        public ControllerCollection Controllers { get; } = new ControllerCollection();

        public InstrumentCollection Instruments { get; } = new InstrumentCollection();

        /// <summary>Announces the application to the server; there is none.</summary>
        public static void Hello(Application application)
        {
            throw Server.Unavailable();
        }

        public void Close()
        {
            State = ConnectionState.Closed;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class User
    {
        public string UserName { get; set; }
    }

    public class StorageInfo
    {
        public StorageConnectionParameters ConnectionParameters { get; } = new StorageConnectionParameters();
    }

    public class ApplicationCollection
    {
        /// <summary>No application is registered, so nothing is found.</summary>
        public Application Find(string uniqueKey)
        {
            return null;
        }
    }

    public class Application
    {
        public Application(string uniqueKey)
        {
            UniqueKey = uniqueKey;
        }

        public string UniqueKey { get; }
        public string Name { get; set; }
        public bool AreProjectsSupported { get; set; }
        public bool Controlling { get; set; }

        public void Create(Connection connection)
        {
            throw Server.Unavailable();
        }

        public void LogMessage(EventLevel level, string message, string details)
        {
            throw Server.Unavailable();
        }
    }

    /// <summary>What every call that needs the server throws: the stand-in has none.</summary>
    internal static class Server
    {
        internal static InvalidOperationException Unavailable()
        {
            return new InvalidOperationException("The shared services are not available: no one is signed in and nothing is stored.");
        }
    }
}
