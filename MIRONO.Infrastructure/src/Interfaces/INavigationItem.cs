/*
 * Anything that carries a settable navigation path string.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public interface INavigationItem
    {
        string NavigationPath { get; set; }
    }
}
