/*
 * Builds a generation 1 account holding one imported snapshot of 13 files, then converts it.
 * ConvertData runs with the user key. After it, the account's Settings.txt must show generation 3.
 * The backup index must open with the account's data key, and its thumbprints must match the file
 * sizes and not be in the legacy format.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing;
using Renvinex.Utilities.Strings;
using Xunit;
using Index = Garmevan.StoragePlatform.Indexing.Index;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class ConvertDataTests
    {
        [Fact]
        public void ConversionOfAGen1AccountWithDataRebuildsItsIndexAndMakesItGeneration3()
        {
            var (accountGuid, dataKey) = AccountTests.CreateAccount("convert key", 1);
            // The snapshot folder is named after the account, so each run imports only its own
            // snapshot.
            string snapshots = Path.Combine(ServerFixture.Root, "ConvertSnapshots-" + accountGuid);
            var files = Gen3BackupTests.Files(13);
            // The snapshot's file name comes from the same date that the converted backup is later
            // opened by.
            Gen1Snapshot.Write(Path.Combine(snapshots, Gen3BackupTests.Date.ToFileName()), "convert key", files);
            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.BackupSnapshotImport, accountGuid,
                new Dictionary<string, string> { { "SnapshotDir", snapshots } }));

            // The user key given here is the same text CreateAccount used to wrap the data key.
            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.ConvertData, accountGuid, new Dictionary<string, string> { { "Key", "convert key" } }));

            string accountDir = SSFactory.Instance.CreateAccountManager().GetAccountDirectory(accountGuid);
            Assert.Equal(3, new AccountSettings(Path.Combine(accountDir, "Settings.txt")).Generation);
            // The converted backup opens with the account's key and lists the files (with thumbprints of the new format).
            var converted = Index.GetEntriesFromClientIndex(Path.Combine(accountDir, "Backups", Gen3BackupTests.Date.ToFileName()), dataKey)
                .Select(e => e.Entry).OfType<LogicalFileEntry>().Select(f => f.Thumbprint).ToList();
            // Both size lists are sorted before comparing, so entry order does not matter but each
            // file's length must appear exactly once.
            Assert.Equal(files.Values.Select(f => (long)f.Length).OrderBy(l => l), converted.Select(t => t.Size).OrderBy(l => l));
            Assert.All(converted, t => Assert.False(t.IsLegacyFormat));
        }
    }
}
