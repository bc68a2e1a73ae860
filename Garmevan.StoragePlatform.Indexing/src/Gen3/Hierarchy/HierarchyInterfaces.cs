using System;
using System.Collections.Generic;
using System.IO;

namespace Garmevan.StoragePlatform.Indexing.Gen3.Hierarchy
{
    /// <summary>
    /// The backup a listing belongs to, kept in its Context.
    /// </summary>
    public interface IBackupSummaryInfo
    {
        DateTime Date { get; }
        string Detail { get; }
        long TotalSize { get; }
        long TotalFiles { get; }
    }

    /// <summary>
    /// Gives the layout of a backup by its date.
    /// </summary>
    public interface IBackupLayoutProvider
    {
        BackupLayout GetBackupLayout(DateTime backupDate);

        byte[] GetKeyFromBackupLayout(DateTime backupDate);
    }

    /// <summary>
    /// Gives the (decrypted) index stream of a mount point of a backup.
    /// </summary>
    public interface IIndexStreamProvider
    {
        IBackupLayoutProvider BackupLayoutProvider { get; }

        Stream GetBackupIndexStream(IBackupSummaryInfo backupInfo, string mountPoint);

        IEnumerable<IndexMetaEntry> GetEntriesFromClientStreamByOffSetRecursive(Stream stream, BackupLayout layout, string mountPoint, long nodeListingStartOffset, bool needPathData, bool needExtraData);

        IEnumerable<IndexMetaEntry> GetEntriesFromClientStream(Stream stream, BackupLayout layout, string mountPoint, bool needPathData, bool needExtraData);
    }

    /// <summary>
    /// Fills <see cref="DirectoryListing"/> trees from backups.
    /// </summary>
    public interface IDirectoryListingLoader
    {
    }

    /// <summary>
    /// A folder chosen for restore.
    /// </summary>
    public interface IDirectorySelection
    {
        Dictionary<string, IDirectorySelection> Directories { get; }

        Action OnCompleted { get; set; }
    }
}
