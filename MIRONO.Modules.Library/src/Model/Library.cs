/*
 * Declares an empty model class holding no state, with a parameterless constructor.
 */
namespace MIRONO.Modules.Library.Model
{
    public class Library
    {
        public Library()
        {
        }
    }
}
