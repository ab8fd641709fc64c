/*
 * Keeps XfeAssayFileInfo entries keyed by string in a serializable dictionary that starts empty.
 */
using MIRONO.Client.Domain.FileCache;
using MIRONO.Infrastructure.Helpers;

namespace XfeFileManager.FileCache
{
	public class FileCache
	{
		public FileCache()
		{
			// create cache instance
			List = new SerializableDictionary<string, XfeAssayFileInfo>();

		}

		/// <summary>
		/// The public setter lets callers replace the dictionary, including with null.
		/// </summary>
		public SerializableDictionary<string, XfeAssayFileInfo> List { get; set; }
		
	}
}
