/*
 * Base view model: a name, a dirty flag, initialization, and a command refresh.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public interface IViewModel
    {
        string Name { get; }

        bool IsDirty { get; }

        void Initialize();

        void UpdateCommands();        
    }
}
