/*
 * Backs up one account, then backs up a second account with the same user key a day later. It
 * merges the first account into the second and checks three things: the target lists both backup
 * dates, it can read the merged backup with its own data key, and it holds the merged file's data
 * under its Data folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing;
using Xunit;
using Index = Garmevan.StoragePlatform.Indexing.Index;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class MergeAccountTests
    {
        [Fact]
        public void MergeBringsTheSourceBackupsAndTheirDataIntoTheTargetAccount()
        {
            var source = Gen3Client.Create("merge key");
            var target = Gen3Client.Create("merge key");
            // The test relies on both accounts sharing a parent directory and stops here if they
            // do not.
            Assert.Equal(Path.GetDirectoryName(source.AccountDir), Path.GetDirectoryName(target.AccountDir));
            var sourceFiles = Gen3BackupTests.Files(6);
            source.Backup(Gen3BackupTests.Date, sourceFiles);
            target.Backup(Gen3BackupTests.Date.AddDays(1), Gen3BackupTests.Files(7));

            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.MergeAccount, source.AccountGuid,
                new Dictionary<string, string> { { "TargetAccountGuid", target.AccountGuid } }));

            // Ordered by date, the first backup is the merged one, dated a day before the target's
            // own backup.
            var targetBackups = BackupInfo.GetBackups(Path.Combine(target.AccountDir, "Backups")).OrderBy(b => b.Date).ToList();
            Assert.Equal(new[] { Gen3BackupTests.Date, Gen3BackupTests.Date.AddDays(1) }, targetBackups.Select(b => b.Date));
            // The merged backup opens with the target account's own key and its data is in the target account.
            var merged = Index.GetEntriesFromClientIndex(targetBackups[0].FullPath, target.DataKey).Select(e => e.Entry).OfType<LogicalFileEntry>().Select(f => f.Thumbprint);
            Assert.Contains(Gen3Client.ThumbprintOf(sourceFiles["large.bin"]), merged);
            Assert.True(File.Exists(Path.Combine(target.AccountDir, "Data", Gen3Client.ThumbprintOf(sourceFiles["large.bin"]).GetFileName())));
        }
    }
}
