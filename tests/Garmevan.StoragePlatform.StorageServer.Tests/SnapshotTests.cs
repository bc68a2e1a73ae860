/*
 * Exports backups as snapshots through the queued snapshot task, lets a roll-up remove them, then
 * imports the snapshot folder back into the account. The first test checks that the rolled-up
 * backup and its files' data are present again after the import. The second imports two snapshots
 * in one run and checks the protected size saved in the account's local settings. Each step waits
 * for its queued task to reach Completed before the next one starts.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Renvinex.Utilities.Strings;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class SnapshotTests
    {
        [Fact]
        public void AnExportedSnapshotImportsTheBackupBackAfterItWasRolledUp()
        {
            // A roll-up window of one to two backups with monthly roll-up off, so the third backup
            // below pushes the older ones out.
            var client = Gen3Client.Create("snapshot key", new Dictionary<string, string> { { "RollupMonthly", "False" }, { "RollupWindowMax", "2" }, { "RollupWindowMin", "1" } });
            var files = Gen3BackupTests.Files(9);
            client.Backup(Gen3BackupTests.Date, files);
            client.Backup(Gen3BackupTests.Date.AddDays(1), Gen3BackupTests.Files(10));
            string snapshots = Path.Combine(ServerFixture.Root, "Snapshots-" + client.AccountGuid);

            // BackupDate names the backup by the file-name form of its date, and the snapshot goes
            // to a folder unique to the account.
            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.BackupSnapshotRestore, client.AccountGuid,
                new Dictionary<string, string> { { "BackupDate", Gen3BackupTests.Date.ToFileName() }, { "SnapshotDir", snapshots } }));
            // A third backup takes the account past its roll-up window: only the newest stays.
            client.Backup(Gen3BackupTests.Date.AddDays(2), Gen3BackupTests.Files(11));
            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.RollUp, client.AccountGuid, new Dictionary<string, string>()));
            Assert.Single(BackupInfo.GetBackups(Path.Combine(client.AccountDir, "Backups")));

            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.BackupSnapshotImport, client.AccountGuid,
                new Dictionary<string, string> { { "SnapshotDir", snapshots } }));

            Assert.Contains(Gen3BackupTests.Date, BackupInfo.GetBackups(Path.Combine(client.AccountDir, "Backups")).Select(b => b.Date));
            // The data index, opened with the account's data key, shows whether each file's data
            // is stored again. A missing entry yields null, which fails Assert.True.
            using (var dataIndex = DataIndex.GetIndex(client.AccountDir, client.DataKey))
            {
                foreach (var content in files.Values)
                    Assert.True(dataIndex.GetEntry(Gen3Client.ThumbprintOf(content))?.PresentOnDisk);
            }
        }

        [Fact]
        public void TwoSnapshotsImportedInOneRunEachSaveTheirOwnProtectedSize()
        {
            var client = Gen3Client.Create("two snapshots key", new Dictionary<string, string> { { "RollupMonthly", "False" }, { "RollupWindowMax", "2" }, { "RollupWindowMin", "1" } });
            string snapshots = Path.Combine(ServerFixture.Root, "Snapshots-" + client.AccountGuid);
            // Each day's backup is exported to its own subfolder, day0 or day1, of one snapshot
            // folder.
            for (int day = 0; day < 2; day++)
            {
                client.Backup(Gen3BackupTests.Date.AddDays(day), Gen3BackupTests.Files(20 + day));
                Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.BackupSnapshotRestore, client.AccountGuid,
                    new Dictionary<string, string> { { "BackupDate", Gen3BackupTests.Date.AddDays(day).ToFileName() }, { "SnapshotDir", Path.Combine(snapshots, "day" + day) } }));
            }
            client.Backup(Gen3BackupTests.Date.AddDays(2), Gen3BackupTests.Files(22));
            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.RollUp, client.AccountGuid, new Dictionary<string, string>()));

            // The import is given the parent folder, so both snapshots come back in this single
            // run.
            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.BackupSnapshotImport, client.AccountGuid,
                new Dictionary<string, string> { { "SnapshotDir", snapshots } }));

            // Three backups: the day-2 backup that survived the roll-up and the two imported ones.
            Assert.Equal(3, BackupInfo.GetBackups(Path.Combine(client.AccountDir, "Backups")).Count());
            // The last snapshot imported protects its own two files, not those of the one before it too.
            var settings = LocalSettings.GetOrCreate(Path.Combine(client.AccountDir, "LocalSettings.txt"), client.AccountGuid);
            // Files(21) are the files of the day-1 backup, whose snapshot was imported last.
            Assert.Equal(Gen3BackupTests.Files(21).Values.Sum(content => (long)content.Length), settings.ProtectedSizeLB);
        }
    }
}
