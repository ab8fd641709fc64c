/*
 * Shared base of every Cyclone ...DB interface in this set, giving each one an untyped DataContext
 * with Commit and Rollback.
 */
namespace MIRONO.Infrastructure.Interfaces.Services.Cyclone
{
    public interface IQueryContexts
    {
        /// <summary>
        /// Typed as object, so implementations cast it to whatever context they expect.
        /// </summary>
        object DataContext { get; set; }
        void Commit();
        void Rollback();
    }
}
