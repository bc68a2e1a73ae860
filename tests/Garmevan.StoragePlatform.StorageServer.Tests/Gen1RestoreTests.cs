using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Common.Enums;
using Renvinex.Utilities;
using Renvinex.Utilities.Strings;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class Gen1RestoreTests
    {
        [Fact]
        public void RestoreLocalWritesTheBackedUpBytesOfAnImportedGen1Backup()
        {
            var (accountGuid, _) = AccountTests.CreateAccount("gen1 key", 1);
            var files = Gen3BackupTests.Files(12);
            string snapshots = Path.Combine(ServerFixture.Root, "Gen1Snapshots-" + accountGuid);
            Gen1Snapshot.Write(Path.Combine(snapshots, Gen3BackupTests.Date.ToFileName()), "gen1 key", files);
            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.BackupSnapshotImport, accountGuid,
                new Dictionary<string, string> { { "SnapshotDir", snapshots } }));

            string target = Path.Combine(ServerFixture.Root, "Gen1Restore-" + accountGuid);
            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.Restore, accountGuid,
                new Dictionary<string, string> { { "Key", "gen1 key" }, { "Path", "*" }, { "Target", target } }));

            foreach (var file in files)
                Assert.Equal(file.Value, File.ReadAllBytes(Directory.GetFiles(target, file.Key, SearchOption.AllDirectories)[0]));
        }
    }
}
