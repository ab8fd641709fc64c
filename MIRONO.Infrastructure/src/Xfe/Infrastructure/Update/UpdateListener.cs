/*
 * Serves as the base for update listeners. It keeps an update service and a list of products, and
 * it raises FoundUpdate and SavedUpdate through the virtual On methods that subclasses call.
 * Saving, starting, stopping and the Busy flag are left abstract, so each subclass decides when to
 * report a found or saved update.
 */
using System;
using System.Collections.Generic;
using MIRONO.Infrastructure.Events;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;

namespace Xfe.Infrastructure.Update
{
   public abstract class UpdateListener : IListenForUpdates
   {
       /// <summary>
       /// The setter is private, but the list itself is exposed. AddProduct is the path that avoids
       /// duplicates.
       /// </summary>
       public IList<IUpdateProduct> MyProducts { get; private set; }

      public UpdateListener(IXfeUpdateService us)
      {
         UpdateService = us;
         MyProducts = new List<IUpdateProduct>();
      }

      #region events

      public virtual void OnFoundUpdate(Version targetVer, string path, Exception ex = null, bool notify = false, IUpdateProduct product = null)
      {
         // Copying the delegate to a local before the null check means a handler removed between
         // the check and the call cannot cause a NullReferenceException.
         EventHandler<UpdateEventArgs> handler = FoundUpdate;
         // Error stays null unless a caller passes an exception, so handlers can tell failure
         // reports from normal ones.
         if (handler != null) handler(this, new UpdateEventArgs { UpdateVersion = targetVer, Path = path, Notify = notify, Error = ex, Product = product });
      }

      public event EventHandler<UpdateEventArgs> FoundUpdate;

      /// <summary>
      /// Follows the same pattern as OnFoundUpdate, but raises SavedUpdate.
      /// </summary>
      public virtual void OnSavedUpdate(Version targetVer, string path, Exception ex = null, bool notify = false, IUpdateProduct product = null)
      {
         EventHandler<UpdateEventArgs> handler = SavedUpdate;
         if (handler != null) handler(this, new UpdateEventArgs { UpdateVersion = targetVer, Path = path, Notify = notify, Error = ex, Product = product });
      }

      public event EventHandler<UpdateEventArgs> SavedUpdate;

      #endregion


      public IXfeUpdateService UpdateService { get; set; }

      #region IListenForUpdates

      /// <summary>
      /// Saves update files locally to the specified target path.
      /// </summary>
      /// <param name="targetPath">Target path</param>
      public abstract void SaveUpdate(string targetPath);

      /// <summary>
      /// Starts listening for updates
      /// </summary>
      public abstract void StartListening();

      /// <summary>
      /// Stops listening for updates
      /// </summary>
      public abstract void StopListening();

      /// <summary>
      /// Is this <see cref="IListenForUpdates"/> listener busy trying to save a file?
      /// </summary>
      public abstract bool Busy { get; }

        public void AddProduct(IUpdateProduct up)
        {
            // List.Contains uses Equals. UpdateProduct does not override it, so two separate
            // UpdateProduct instances with the same name are both added, while the same instance
            // passed twice is added once.
            if(!MyProducts.Contains(up))
                MyProducts.Add(up);
        }

        #endregion IListenForUpdates
    }
}
