using System;

namespace MIRONO.Presentation.Abstraction
{
    /// <summary>
    /// A class responsible for managing resource dictionaries within an aggregating
    /// resource dictionary.
    /// </summary>
    public interface IResourceDictionaryManager
    {
        /// <summary>
        /// Takes a pack URI identifying the dictionary to add.
        /// </summary>
        void AddDictionary(Uri packUri);
    }
}
