/*
 * Imports a Generation 1 snapshot into a new account and restores it to a local folder. Both tests
 * write the snapshot with Gen1Snapshot under the same user key the account was created with. They
 * run BackupSnapshotImport on the folder that holds the date-named snapshot, then run Restore with
 * Path "*" into a per-account target. The first test checks that every file comes back byte for
 * byte. The second truncates one stored data file before restoring and checks that the restore
 * still completes, writes no copy of that file and restores the intact one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

            // Restore may nest files below the target, so each file is searched for in all
            // subfolders and the first match is compared.
            foreach (var file in files)
                Assert.Equal(file.Value, File.ReadAllBytes(Directory.GetFiles(target, file.Key, SearchOption.AllDirectories)[0]));
        }

        [Fact]
        public void RestoreLocalLeavesNoFileWhoseStoredDataEndsEarly()
        {
            var (accountGuid, _) = AccountTests.CreateAccount("gen1 short key", 1);
            var files = Gen3BackupTests.Files(13);
            string snapshots = Path.Combine(ServerFixture.Root, "Gen1Snapshots-" + accountGuid);
            Gen1Snapshot.Write(Path.Combine(snapshots, Gen3BackupTests.Date.ToFileName()), "gen1 short key", files);
            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.BackupSnapshotImport, accountGuid,
                new Dictionary<string, string> { { "SnapshotDir", snapshots } }));
            // The large file's data file (named by its thumbprint, which ends in its size) loses its second half.
            string dataDir = Path.Combine(SSFactory.Instance.CreateAccountManager().GetAccountDirectory(accountGuid), "Data");
            // For the 200000-byte large.bin the pattern is "*0000000000030d40", the size as 16
            // lower-case hex digits. Single fails if no data file, or more than one, matches.
            using (var data = new FileStream(Directory.GetFiles(dataDir, "*" + files["large.bin"].LongLength.ToString("x16"), SearchOption.AllDirectories).Single(), FileMode.Open))
                data.SetLength(data.Length / 2);

            string target = Path.Combine(ServerFixture.Root, "Gen1Restore-" + accountGuid);
            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.Restore, accountGuid,
                new Dictionary<string, string> { { "Key", "gen1 short key" }, { "Path", "*" }, { "Target", target } }));

            Assert.Empty(Directory.GetFiles(target, "large.bin", SearchOption.AllDirectories));
            Assert.Equal(files["small.txt"], File.ReadAllBytes(Directory.GetFiles(target, "small.txt", SearchOption.AllDirectories)[0]));
        }
    }
}
