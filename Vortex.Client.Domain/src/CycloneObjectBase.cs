/*
 * Gives each derived domain object a long ID, which the constructor sets to -1.
 */
namespace Vortex.Client.Domain
{
    public abstract class CycloneObjectBase
    {
        public long ID { get; set; }
        protected CycloneObjectBase()
        {
            ID = -1;
        }
    }
}
