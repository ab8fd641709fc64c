/*
 * View contract whose only member is a read-only title string.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public interface IFirstUsageView
    {
        string ViewTitle { get; }      
    }
}
