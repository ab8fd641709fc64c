/*
 * Update listener with explicit start and stop, products registered through AddProduct, and
 * FoundUpdate and SavedUpdate events, the latter paired with SaveUpdate's target path.
 */
using MIRONO.Infrastructure.Events;
using System;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IListenForUpdates
    {
        bool Busy
        {
            get;
        }

        void SaveUpdate(string targetPath);

        void StartListening();
        void StopListening();

        event EventHandler<UpdateEventArgs> FoundUpdate;

        event EventHandler<UpdateEventArgs> SavedUpdate;

        void AddProduct(IUpdateProduct up);
    }
}
