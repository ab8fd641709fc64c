/*
 * Adds a single Tag string to the shared library fields.
 */
namespace MIRONO.Client.Domain.Library
{
   public  class Keyword:BaseDataModel
   {
        public string Tag { get; set; }
    }
}
