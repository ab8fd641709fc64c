/*
 * Widget contract with only a read-only name.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public interface IWidget
    {
        string Name { get; }
    }
}
