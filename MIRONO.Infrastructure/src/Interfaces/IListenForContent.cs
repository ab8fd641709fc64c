/*
 * Content listener that is started and stopped explicitly, raises FoundContent and DeployedContent
 * events, deploys packages through DeployContent, and exposes Busy.
 */
using MIRONO.Infrastructure.Events;
using System;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IListenForContent
    {
        bool Busy
        {
            get;
        }

        void DeployContent(IPackageContent pkg);

        void StartListening();
        void StopListening();

        event EventHandler<ContentEventArgs> FoundContent;

        event EventHandler<ContentEventArgs> DeployedContent;
    }
}
