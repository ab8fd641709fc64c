/*
 * Holds a Task together with a drive name as two public fields.
 */
using System.Threading.Tasks;

namespace Xfe.Services.File
{
    public class TaskManager
    {
		
        public Task Task;
		public string DriveName;

        public TaskManager() { }
    }
}
