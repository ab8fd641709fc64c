/*
 * Updatable product: updater file name, current version, upgrade code, name, and the runner that
 * applies its updates.
 */
using System;

namespace MIRONO.Infrastructure.Interfaces
{
    public interface IUpdateProduct
    {
        string UpdaterFilename { get; }
        Version CurrentVersion { get; set; }
        string UpgradeCode { get; }
        string Name { get; }

        IRunUpdates UpdateRunner { get; }
    }
}
