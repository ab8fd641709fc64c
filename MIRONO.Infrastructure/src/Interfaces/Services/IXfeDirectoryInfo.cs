/*
 * Describes a directory entry: name and path, lock and availability flags, DirectoryType,
 * System.IO DriveType, network connection state and date added.
 */
using System;
using System.IO;

namespace MIRONO.Infrastructure.Interfaces.Services
{
    public interface IXfeDirectoryInfo
    {
        string Name { get; set; }

        string Directory { get; set; }

        string DirectoryName { get; }

        bool IsLocked { get; }

        bool IsAvailable { get; set; }

        DirectoryType Type { get; set; }

        DriveType DriveType { get; set; }

        bool IsNetworkConnected { get; set; }

        DateTime DateAdded { get; set; }
    }
}
