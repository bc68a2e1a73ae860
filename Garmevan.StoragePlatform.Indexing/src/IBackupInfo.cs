using System;
using System.Collections.Generic;

namespace Garmevan.StoragePlatform.Indexing
{
    /// <summary>
    /// A backup as <see cref="BackupInfoRemote"/> copies it.
    /// </summary>
    public interface IBackupInfo
    {
        Guid BackupSet { get; }
        DateTime Date { get; }
        string Detail { get; }
        string Extension { get; }
        bool IsDefaultBackupSet { get; }
        bool IsOnline { get; }
        bool IsGen3 { get; }
        bool IsHsm { get; }
        bool IsRollup { get; }
        bool IsTransferPending { get; }
        Dictionary<Guid, Dictionary<string, string>> MountPointStats { get; }
        bool IsFinalizePending { get; }
    }

    /// <summary>
    /// An entity (backup or archive) stored in a folder of its own.
    /// </summary>
    public interface IEntityInfo
    {
    }

    /// <summary>
    /// The base of the stored entities.
    /// </summary>
    public interface IEntityBaseInfo
    {
    }
}
