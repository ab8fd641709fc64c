/*
 * Runs an update, given a target path string.
 */
namespace MIRONO.Infrastructure.Interfaces
{
    public interface IRunUpdates
    {
        void RunUpdate(string targetpath);
    }
}
