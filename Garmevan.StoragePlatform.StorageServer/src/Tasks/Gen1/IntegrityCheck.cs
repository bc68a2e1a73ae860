using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen1
{
    /// <summary>The integrity check of a Generation 1 account: one index file per backup, Gen1 data files.</summary>
    public class IntegrityCheck : IntegrityCheckBase
    {
        public IntegrityCheck(FileStream taskFile) : base(taskFile)
        {
        }

        public IntegrityCheck(Dictionary<string, string> taskParams) : base(taskParams)
        {
        }

        protected override IEnumerable<LogicalFileEntry> GetFileEntries(BackupInfo backup) => ReadFileEntries(BackupDir, backup, dataKey);

        /// <summary>The file entries of a Generation 1 backup: its index file in the Backups folder.</summary>
        internal static IEnumerable<LogicalFileEntry> ReadFileEntries(string backupDir, BackupInfo backup, byte[] dataKey) =>
            Index.GetEntriesFromClientIndex(backupDir.CombinePath(backup.FileName), dataKey, false)
                .Select(metaEntry => metaEntry.Entry)
                .OfType<LogicalFileEntry>();

        protected override void SyncWithFileOnDisk(DataIndex dataIndex, InstanceEntry entry, string globalDir)
        {
            dataIndex.SyncEntryAndFileGen1(entry, CancellationTokenSource.Token, globalDir);
            // The sync leaves files of legacy (MD5) thumbprints alone; they have no header, so
            // their presence is the file under their bucket name.
            if (entry.Thumbprint.IsLegacyFormat && !entry.IsSmallFile)
            {
                entry.PresentOnDisk = File.Exists(DataDir.CombinePath(entry.Thumbprint.GetFileName()));
            }
        }
    }
}
