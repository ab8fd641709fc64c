/*
 * Describes one updatable product. The name, upgrade code, updater file name and runner are fixed
 * at construction and exposed read-only.
 */
using System;
using MIRONO.Infrastructure.Interfaces;

namespace Xfe.Infrastructure.Update
{
   public class UpdateProduct : IUpdateProduct
   {
      private readonly string _name;
      private readonly string _upgradeCode;
      private readonly string _updaterfilename;
      private readonly IRunUpdates _updateRunner;

      public string UpdaterFilename
      {
         get { return _updaterfilename; }
      }

      /// <summary>
      /// This is the only member that can change after construction.
      /// </summary>
      public Version CurrentVersion { get; set; }

      public string UpgradeCode
      {
         get { return _upgradeCode; }
      }

      public string Name
      {
         get { return _name; }
      }

      public IRunUpdates UpdateRunner
      {
         get { return _updateRunner; }
      }


      /// <summary>
      /// Every parameter defaults to null, so new UpdateProduct() yields a product with all values
      /// null. Nothing here checks or validates them.
      /// </summary>
      public UpdateProduct(string name = null, string upgradeCode = null, string updaterfilename = null, IRunUpdates updaterunner = null, Version currentversion = null)
      {
         _name = name;
         _upgradeCode = upgradeCode;
         _updaterfilename = updaterfilename;
         _updateRunner = updaterunner;
         CurrentVersion = currentversion;
      }
   }
}
