using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3
{
    /// <summary>The integrity check of a Generation 3 account: a layout and an index per mount point for each backup, Gen3 data files.</summary>
    public class IntegrityCheck : IntegrityCheckBase
    {
        public IntegrityCheck(FileStream taskFile) : base(taskFile)
        {
        }

        public IntegrityCheck(Dictionary<string, string> taskParams) : base(taskParams)
        {
        }

        protected override IEnumerable<LogicalFileEntry> GetFileEntries(BackupInfo backup) => ReadFileEntries(backup, dataKey);

        /// <summary>The file entries of a Generation 3 backup: the index of each of its mount points.</summary>
        internal static IEnumerable<LogicalFileEntry> ReadFileEntries(BackupInfo backup, byte[] dataKey)
        {
            backup.DataKey = dataKey;
            BackupLayout layout = backup.Layout;
            return backup.GetMountPointIndexes().SelectMany(index =>
                Index.GetEntriesFromClientIndex(index.FullPath, layout, false)
                    .Select(metaEntry => metaEntry.Entry)
                    .OfType<LogicalFileEntry>());
        }

        protected override void SyncWithFileOnDisk(DataIndex dataIndex, InstanceEntry entry, string globalDir) =>
            dataIndex.SyncEntryAndFileGen3(entry, CancellationTokenSource.Token, globalDir);
    }
}
