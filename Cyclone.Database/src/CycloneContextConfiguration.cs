/*
 * Holds the process-wide database location for Cyclone and turns it into an Entity Framework
 * connection string. Setting PathToDatabaseFile fills in the configured template named
 * CycloneContextTemplate. If the file is absent, it also creates the file and loads the schema
 * script that is embedded in the assembly and read once when the instance is built. CycloneContext
 * reads the result through GetContextConfiguration, so until the path or ConnectionString is set,
 * GetContext falls back to the service locator.
 */
using System;
using System.Configuration;
using System.ComponentModel.Composition;
using System.Data.SQLite;
using System.IO;
using MIRONO.Infrastructure.Diagnostics;
using MIRONO.Infrastructure.Interfaces.Services.Cyclone;

namespace Cyclone.Database
{
    /// <summary>
    /// Configures a singleton-like class for Cyclone database connection
    /// </summary>
    [Export(typeof(IConfigureDatabase))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public sealed class CycloneContextConfiguration : IConfigureDatabase
    {
        private static readonly CycloneContextConfiguration _instance = new CycloneContextConfiguration();

        private static string CSTEMPLATE = "CycloneContextTemplate";
        /// <summary>
        /// Placeholder in the template that GenerateConnectionString replaces with the database
        /// file path.
        /// </summary>
        private static string TOKEN = @"${PathToDatabaseFile}";

        /// <summary>
        /// Full text of the embedded schema script, loaded in the constructor and run by
        /// CreateDatabase.
        /// </summary>
        private string _createsqlcmd;
        private string _dbpath;

        static CycloneContextConfiguration()
        {
            _instance = new CycloneContextConfiguration();
        }

        /// <summary>
        /// Path to the database file
        /// </summary>
        public string PathToDatabaseFile
        {
            get
            {
                return _dbpath;
            }
            set
            {
                // Stored first because CreateDatabase reads the path back through this property.
                _dbpath = value;
                // The connection string is updated before the existence check, so it points at the
                // new path even when CreateDatabase later gives up on a missing drive or
                // directory.
                ConnectionString = GenerateConnectionString(_dbpath);
                if (!File.Exists(_dbpath))
                {
                    TraceHelper.WriteWarning($"PathToDatabaseFile; Database file not found at {_dbpath}. Creating new database.");
                    CreateDatabase();
                }
            }
        }

        private string _connstr;

        /// <summary>
        /// Common connection string accessed by all the client-side query objects
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return _connstr;
            }
            set
            {
                // Every assignment is logged with the full string, including the file path.
                TraceHelper.WriteInfo($@"ConnectionString; Setting connection string to {value}");
                _connstr = value;
            }
        }

        /// <summary>
        /// Generates a connection string from the template in app/cfg
        /// </summary>
        /// <param name="filepath">Path to .cyclonedb</param>
        /// <returns>Connection String</returns>
        /// <exception cref="System.ApplicationException">Missing connection string template</exception>
        private static string GenerateConnectionString(string filepath)
        {
            // Looks up the template by name in the application's connectionStrings section, and a
            // missing entry yields null through the null-conditional.
            var cstemplate = ConfigurationManager.ConnectionStrings[CSTEMPLATE]?.ConnectionString;

            if (cstemplate == null)
            {
                throw new ApplicationException(@"FATAL ERROR: Missing connection string template in configuration.");
            }

            // Only adjacent backslash pairs are doubled, so \\host\share\a.db becomes
            // \\\\host\share\a.db while C:\data\a.db is inserted unchanged.
            return cstemplate.Replace(TOKEN, filepath.Replace(@"\\", @"\\\\"));
        }

        /// <summary>
        /// Initializes an instance from a connection string template
        /// </summary>
        private CycloneContextConfiguration()
        {
            // Reads the embedded schema script in full once per instance, so CreateDatabase can
            // run it later without reading it again.
            _createsqlcmd = new StreamReader(GetType().Assembly.GetManifestResourceStream("Cyclone.Database.create_schema.sql")).ReadToEnd();
        }

        /// <summary>
        /// Creates the Cyclone.cyclonedb database.
        /// </summary>
        public void CreateDatabase()
        {
            // GetFullPath resolves a relative path against the current directory first; D:\db\a.db
            // then gives D:\db, while D:\a.db gives D:\.
            var dir = Path.GetDirectoryName(Path.GetFullPath(PathToDatabaseFile));
            // A trailing backslash means the folder is a drive root, which cannot be created, so a
            // missing root only logs a warning and returns without making the file.
            if (dir[dir.Length - 1] == '\\')
            {
                if (!Directory.Exists(dir))
                {
                    TraceHelper.WriteWarning($@"CreateDatabase; Drive does not exist for DB {dir}");
                    return;
                }
            }
            else if (!Directory.Exists(dir))
            {
                // CreateDirectory also creates missing parent folders, and an unknown drive
                // surfaces as DirectoryNotFoundException, which ends the method after a warning.
                try
                {
                    Directory.CreateDirectory(dir);
                }
                // Throws when user selects invalid drive.
                catch (DirectoryNotFoundException)
                {
                    TraceHelper.WriteWarning($@"CreateDatabase; Directory or Drive does not exist for DB {dir}");
                    return;
                }
            }

            // This connection is never opened, so this block only logs, and the file itself
            // appears when the next connection is opened.
            using (var conn = new SQLiteConnection(@"data source=" + PathToDatabaseFile.Replace(@"\\", @"\\\\") + @";datetimeformat=Ticks;foreign keys=true;"))
            {
                TraceHelper.WriteInfo($@"CreateDatabase; Creating database file at {PathToDatabaseFile}");
            }

            // Create schema.
            using (var conn = new SQLiteConnection(@"data source=" + PathToDatabaseFile.Replace(@"\\", @"\\\\") + @";datetimeformat=Ticks;foreign keys=true;"))
			{
				// Opening creates the database file if it is absent, and the options store
				// DateTime values as ticks and turn on foreign key enforcement for this
				// connection.
				conn.Open();
				TraceHelper.WriteInfo($@"CreateDatabase; Loading schema into {PathToDatabaseFile}");
                using (var cmd = conn.CreateCommand())
				{
					// The whole schema script is sent as a single command text.
					cmd.CommandText = _createsqlcmd;
					cmd.ExecuteNonQuery();
				}
				conn.Close();
			}
        }

        /// <summary>
        /// Singleton-like instance of configured connection 
        /// </summary>
        /// <returns></returns>
        public static CycloneContextConfiguration GetContextConfiguration()
        {
            // Every caller gets the same static instance, so a path set through it is seen by
            // CycloneContext.
            return _instance;
        }
    }
}
