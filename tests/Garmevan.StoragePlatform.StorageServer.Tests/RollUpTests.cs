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
            var client = Gen3Client.Create("rollup key", new Dictionary<string, string> { { "RetentionEnabled", "True" }, { "DailyBackupCount", "2" }, { "RetentionTimeZone", "UTC" } });
            var shared = Gen3BackupTests.Files(3)["large.bin"];
            var own = new List<byte[]>();
            for (int day = 0; day < 3; day++)
            {
                byte[] content = new byte[50000];
                new Random(10 + day).NextBytes(content);
                own.Add(content);
                client.Backup(Gen3BackupTests.Date.AddDays(day), new Dictionary<string, byte[]> { { "shared.bin", shared }, { "own.bin", content } });
            }

            // Each finalisation queues the account's roll-up; the one after the third backup removes the first.
            string ownData = Path.Combine(client.AccountDir, "Data", Gen3Client.ThumbprintOf(own[0]).GetFileName());
            ServerFixture.RunQueueUntil(() => !File.Exists(ownData));

            var kept = BackupInfo.GetBackups(Path.Combine(client.AccountDir, "Backups")).Select(b => b.Date).OrderBy(d => d);
            Assert.Equal(new[] { Gen3BackupTests.Date.AddDays(1), Gen3BackupTests.Date.AddDays(2) }, kept);
            Assert.True(File.Exists(Path.Combine(client.AccountDir, "Data", Gen3Client.ThumbprintOf(own[1]).GetFileName())));
            Assert.True(File.Exists(Path.Combine(client.AccountDir, "Data", Gen3Client.ThumbprintOf(shared).GetFileName())));
        }
    }
}
