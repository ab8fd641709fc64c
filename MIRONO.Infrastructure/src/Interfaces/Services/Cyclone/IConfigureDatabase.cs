/*
 * Holds the path to the database file and the connection string, both as settable properties.
 */
namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    public interface IConfigureDatabase
    {
        string PathToDatabaseFile { get; set; }
        string ConnectionString { get; set; }
    }
}
