/*
 * Generic catalog access over ILibraryElement types: check, fetch, save and delete elements, and
 * export or import the whole catalog by path.
 */
using System;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface ICatalogDataService
    {
        bool CanModify<T>(ILibraryElement contentElement) where T : ILibraryElement;
        bool Exist<T>(ILibraryElement contentElement) where T : ILibraryElement;
        /// <summary>
        /// Get returns nothing directly; the element is handed to the callback instead.
        /// </summary>
        void Get<T>(Action<T> callback) where T : ILibraryElement;
        void Get<T>(ILibraryElement contentElement, Action<T> callback) where T : ILibraryElement;
        /// <summary>
        /// RaiseEvent is optional and defaults to false.
        /// </summary>
        void Save<T>(ILibraryElement contentElement, bool RaiseEvent = false) where T : ILibraryElement;
        void Delete<T>(string name) where T : ILibraryElement;
        void ExportContentCatalog(string fullOutputPath);
        void ImportContentCatalog(string fullContentPath);
    }
}
