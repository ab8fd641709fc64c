using System;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace MIRONO.Infrastructure.Update
{
    /// <summary>
    /// Base of the content listeners: a subclass finds packages (on a USB drive, on the web) and
    /// reports each through FoundContent; DeployContent hands a package to the listener's deployer and
    /// reports the outcome through DeployedContent. A failed deployment is reported and rethrown.
    /// </summary>
    public abstract class ContentListener : IListenForContent
    {
        protected ContentListener(IXfeContentService parentService)
        {
            ContentService = parentService;
        }

        public IXfeContentService ContentService { get; private set; }

        /// <summary>What puts a found package in place.</summary>
        public IDeployContent Deployer { get; set; }

        public bool Busy { get; protected set; }

        public event EventHandler<ContentEventArgs> FoundContent;

        public event EventHandler<ContentEventArgs> DeployedContent;

        /// <summary>Starts looking for content; a listener that only deploys what it is handed has nothing to start.</summary>
        public virtual void StartListening()
        {
        }

        public virtual void StopListening()
        {
        }

        public virtual void DeployContent(IPackageContent pkg)
        {
            Busy = true;
            try
            {
                Deployer.DeployContent(pkg);
                OnDeployedContent(pkg, null);
            }
            catch (Exception e)
            {
                OnDeployedContent(pkg, e);
                throw;
            }
            finally
            {
                Busy = false;
            }
        }

        /// <summary>Called when the user agrees to deploy the package that a found-content prompt showed.</summary>
        public virtual void DeployContentCallback(object obj)
        {
            IPackageContent pkg = obj as IPackageContent;
            if (pkg != null)
            {
                DeployContent(pkg);
            }
        }

        /// <summary>Called when the user declines the package; nothing is deployed.</summary>
        public virtual void CancelDeployCallback(object obj)
        {
            Diagnostics.TraceHelper.WriteInfo("CancelDeployCallback; {0} declined {1}", GetType().Name, (obj as IPackageContent)?.Name);
        }

        protected virtual void OnFoundContent(IPackageContent pkg, Exception error)
        {
            FoundContent?.Invoke(this, new ContentEventArgs { ContentPackage = pkg, Error = error });
        }

        protected virtual void OnDeployedContent(IPackageContent pkg, Exception error)
        {
            DeployedContent?.Invoke(this, new ContentEventArgs { ContentPackage = pkg, Error = error });
        }
    }
}
