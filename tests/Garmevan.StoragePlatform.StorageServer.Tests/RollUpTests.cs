/*
 * Makes Gen3 backups on consecutive days, runs the queued roll-up task and checks what remains. It
 * checks which backups are left in the account's Backups folder and which data files are left in
 * its Data folder, named by content thumbprint. Data that a remaining backup still refers to must
 * survive even when a removed backup first sent it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing;
using Xunit;

namespace Garmevan.StoragePlatform.StorageServer.Tests
{
    public class RollUpTests
    {
        [Fact]
        public void RollUpRemovesTheBackupsPastTheRetentionPolicyAndTheDataOnlyTheyReferenced()
        {
            // Keeping two daily backups in UTC puts the oldest of the three days past the policy.
            var client = Gen3Client.Create("rollup key", new Dictionary<string, string> { { "RetentionEnabled", "True" }, { "DailyBackupCount", "2" }, { "RetentionTimeZone", "UTC" } });
            var shared = Gen3BackupTests.Files(3)["large.bin"];
            var own = new List<byte[]>();
            // Each day's backup holds the same shared content plus a new own.bin seeded with 10
            // plus the day, so the three own files differ.
            for (int day = 0; day < 3; day++)
            {
                byte[] content = new byte[50000];
                new Random(10 + day).NextBytes(content);
                own.Add(content);
                client.Backup(Gen3BackupTests.Date.AddDays(day), new Dictionary<string, byte[]> { { "shared.bin", shared }, { "own.bin", content } });
            }

            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.RollUp, client.AccountGuid, new Dictionary<string, string>()));

            var kept = BackupInfo.GetBackups(Path.Combine(client.AccountDir, "Backups")).Select(b => b.Date).OrderBy(d => d);
            Assert.Equal(new[] { Gen3BackupTests.Date.AddDays(1), Gen3BackupTests.Date.AddDays(2) }, kept);
            // Only the day-0 backup referenced own[0], so its data file goes. own[1] stays with
            // the day-1 backup, and the shared data stays because the remaining backups still list
            // it.
            Assert.False(File.Exists(Path.Combine(client.AccountDir, "Data", Gen3Client.ThumbprintOf(own[0]).GetFileName())));
            Assert.True(File.Exists(Path.Combine(client.AccountDir, "Data", Gen3Client.ThumbprintOf(own[1]).GetFileName())));
            Assert.True(File.Exists(Path.Combine(client.AccountDir, "Data", Gen3Client.ThumbprintOf(shared).GetFileName())));
        }

        [Fact]
        public void DataThatALaterBackupListsAsUnchangedStaysWhenTheBackupThatSentItIsRolledUp()
        {
            // A roll-up window of exactly one backup, with monthly roll-up switched off.
            var client = Gen3Client.Create("rollup window key", new Dictionary<string, string> { { "RollupMonthly", "False" }, { "RollupWindowMax", "1" }, { "RollupWindowMin", "1" } });
            var first = Gen3BackupTests.Files(14);
            var added = Gen3BackupTests.Files(15)["large.bin"];
            client.Backup(Gen3BackupTests.Date, first);
            // The next backup sends a new file and lists the first backup's large file as unchanged.
            client.Backup(Gen3BackupTests.Date.AddDays(1), new Dictionary<string, byte[]> { { "added.bin", added } },
                new Dictionary<string, byte[]> { { "large.bin", first["large.bin"] } });

            Assert.Equal(TaskStatus.Completed, ServerFixture.RunQueuedTask(StorageServerTasks.RollUp, client.AccountGuid, new Dictionary<string, string>()));

            Assert.Equal(new[] { Gen3BackupTests.Date.AddDays(1) }, BackupInfo.GetBackups(Path.Combine(client.AccountDir, "Backups")).Select(b => b.Date));
            // The day-0 backup is gone, yet its large file's data stays because the day-1 backup
            // refers to it as unchanged.
            Assert.True(File.Exists(Path.Combine(client.AccountDir, "Data", Gen3Client.ThumbprintOf(first["large.bin"]).GetFileName())));
            Assert.True(File.Exists(Path.Combine(client.AccountDir, "Data", Gen3Client.ThumbprintOf(added).GetFileName())));
        }
    }
}
