/*
 * Disposable update source with start and stop listening, a Busy flag, SaveUpdate to a target
 * path, and found and saved events. It has the same members as IListenForUpdates except
 * AddProduct.
 */
using MIRONO.Infrastructure.Events;
using System;
using System.Windows;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IUpdateWave : IDisposable
    {
        bool Busy
        {
            get;
        }

        void SaveUpdate(string targetPath);

        event EventHandler<UpdateEventArgs> FoundUpdate;

        event EventHandler<UpdateEventArgs> SavedUpdate;

        void StartListening();
        void StopListening();
    }
}
